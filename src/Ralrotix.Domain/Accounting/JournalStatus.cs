/*
 * Enumerates journal entry states and the document sources an entry can come from. Draft is 0, so
 * a default-initialised JournalStatus reads as Draft.
 */
namespace Ralrotix.Domain.Accounting;

public enum JournalStatus { Draft = 0, Posted = 1, Reversed = 2 }

public enum JournalSource
{
    Manual = 0,
    OpeningBalance = 1,
    SalesInvoice = 2,
    SalesReturn = 3,
    PurchaseInvoice = 4,
    PurchaseReturn = 5,
    Receipt = 6,
    Payment = 7,
    Inventory = 8,
    Pos = 9,
    Depreciation = 10,
    Payroll = 11,
    Reversal = 12,
    YearEndClosing = 13,
    FxRevaluation = 14,
    CostOfSales = 15,
    SalesDebitNote = 16,
    ZakatTax = 17
}
