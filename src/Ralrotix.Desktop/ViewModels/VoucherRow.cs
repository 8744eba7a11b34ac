/*
 * Presents one VoucherSummary as display strings for a voucher list row, formatting date,
 * direction, method and amounts through Display.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed record VoucherRow(VoucherSummary Data)
{
    public string Number => Data.Number;
    public string Date => Display.Date(Data.Date);
    public string Type => Display.Of(Data.Direction);
    public string Method => Display.Of(Data.Method);
    public string Counterparty => Data.Counterparty;
    public string Amount => Display.Money(Data.Amount);
    /// <summary>
    /// Zero VAT shows empty text rather than a zero amount.
    /// </summary>
    public string Vat => Data.VatAmount == 0 ? "" : Display.Money(Data.VatAmount);
    public string Description => Data.Description;
}
