namespace Ralrotix.Domain.Accounting;

/// <summary>
/// Values are set explicitly, so reordering or inserting members never changes existing numbers.
/// </summary>
public enum AccountType { Asset = 1, Liability = 2, Equity = 3, Revenue = 4, Expense = 5 }

public enum NormalBalance { Debit = 1, Credit = 2 }

/// <summary>
/// An internal accounting role. Posting rules name roles rather than numeric account codes.
/// </summary>
public enum AccountRole
{
    Cash = 1,
    Bank = 2,
    AccountsReceivable = 3,
    AccountsPayable = 4,
    SalesRevenue = 5,
    ServiceRevenue = 6,
    SalesReturns = 7,
    SalesDiscounts = 8,
    OutputVat = 9,
    InputVat = 10,
    Inventory = 11,
    CostOfGoodsSold = 12,
    InventoryAdjustment = 13,
    PurchaseDiscounts = 14,
    FxGainLoss = 15,
    RoundingDifference = 16,
    RetainedEarnings = 17,
    OpeningBalanceEquity = 18,
    CustomerAdvances = 19,
    SupplierAdvances = 20,
    CashOverShort = 21,
    // تصنيف القيود اليدوية في بيان ضريبة القيمة المضافة
    PurchaseCost = 22,
    ZeroRatedSales = 23,
    ZeroRatedPurchase = 24,
    ExemptSales = 25,
    ExemptPurchase = 26,
    // مجموعات قائمتي الدخل والمركز المالي
    CurrentAsset = 27,
    CurrentLiability = 28,
    OtherIncome = 29,
    OtherExpense = 30
}
