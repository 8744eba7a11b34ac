namespace Ralrotix.Application.Grocery;

/// <summary>Sales totals for one calendar day.</summary>
public sealed record DailySalesRow(
    DateOnly Date, int Invoices, decimal Net, decimal Tax, decimal Total, int Returns, decimal ReturnsTotal)
{
    /// <summary>Sales total for the day, net of returns.</summary>
    public decimal NetTotal => Total - ReturnsTotal;
}
