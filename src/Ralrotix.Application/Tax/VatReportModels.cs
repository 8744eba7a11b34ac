namespace Ralrotix.Application.Tax;

/// <summary>
/// One box of the VAT return, with its amount, adjustment and VAT.
/// A box can be a total line or a line entered by hand.
/// </summary>
public sealed record VatBox(int Number, string Name, decimal Amount, decimal Adjustment, decimal Vat, bool IsTotal = false, bool IsManual = false);

/// <summary>Drill-down of one box into the underlying documents.</summary>
public sealed record VatDetail(int Box, string DocumentType, string Number, DateOnly Date, string Party, string VatNumber, decimal Amount, decimal Vat, string TaxCode);

/// <summary>A correction entry with its output and input VAT.</summary>
public sealed record VatOtherEntry(string Number, DateOnly Date, string Description, decimal OutputVat, decimal InputVat);

/// <summary>Amounts that are entered by the user.</summary>
public sealed record VatManualInput(
    decimal ImportsCustomsAmount = 0,
    decimal ImportsCustomsVat = 0,
    decimal ReverseChargeAmount = 0,
    decimal ReverseChargeVat = 0,
    decimal PriorCorrections = 0,
    decimal CarriedForwardCredit = 0);
