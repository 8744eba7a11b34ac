using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>تسوية فاتورة نقاط البيع.</summary>
public sealed record PosPayment(SettlementType Settlement, decimal CardAmount, decimal Tendered, decimal Change);
