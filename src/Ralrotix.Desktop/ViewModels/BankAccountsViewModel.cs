/*
 * Presents one bank account as display strings: a missing bank name or IBAN becomes empty text,
 * and the balance goes through Display.Money.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>صف حساب بنكي للعرض في القائمة.</summary>
public sealed record BankRow(BankAccountView Data)
{
    public string Name => Data.Name;
    public string Code => Data.AccountCode;
    public string Bank => Data.BankName ?? "";
    public string Iban => Data.Iban ?? "";
    public string Balance => Display.Money(Data.Balance);
    /// <summary>
    /// An inactive account shows the suspended label even when it is the default; an active default
    /// shows the default label, and any other account shows nothing.
    /// </summary>
    public string Status => Data.IsActive ? (Data.IsDefault ? "الافتراضي" : "") : "موقوف";
}
