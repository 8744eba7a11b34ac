/*
 * Wraps stock balance records and item-card lines as read-only grid rows whose properties turn the
 * raw numbers, dates and types into display strings through Display.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// Rows for the detail grids.
public sealed record StockRow(StockBalanceView Data)
{
    public string Code => Data.Code;
    public string Name => Data.Name;
    public string Warehouse => Data.Warehouse;
    public string Quantity => Display.Qty(Data.Quantity);
    public string AverageCost => Display.Money(Data.AverageCost);
    public string Value => Display.Money(Data.TotalValue);
    /// <summary>
    /// Negative quantity takes precedence over IsLow, so a quantity of -3 that is also flagged low
    /// shows the first label; neither case gives an empty string.
    /// </summary>
    public string Status => Data.Quantity < 0 ? "سالب" : Data.IsLow ? "تحت حد الطلب" : "";
}

public sealed record ItemCardRow(ItemCardLine Data)
{
    public string Date => Display.Date(Data.Date);
    public string Type => Display.Of(Data.Type);
    public string Reference => Data.Reference ?? "";
    /// <summary>
    /// Zero movements render blank, so each card line shows a figure only on its moving side.
    /// </summary>
    public string In => Data.QuantityIn == 0 ? "" : Display.Qty(Data.QuantityIn);
    public string Out => Data.QuantityOut == 0 ? "" : Display.Qty(Data.QuantityOut);
    public string UnitCost => Display.Money(Data.UnitCost);
    public string Cost => Display.Money(Data.CostAmount);
    public string Balance => Display.Qty(Data.Balance);
}
