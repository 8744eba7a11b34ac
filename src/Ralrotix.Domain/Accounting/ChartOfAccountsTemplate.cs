/*
 * Supplies a fixed default chart of accounts as flat template rows. Each row links to its parent
 * by code rather than by object. Every row with a ParentCode names a row listed earlier, its code
 * extends that parent's code, it shares the parent's type, and each parent is non-postable. These
 * are the same rules the Account constructor enforces, so building the rows in list order
 * satisfies them. Roots are "1" to "5", giving codes of length 1, 2, 4 and 6 at Levels 1 to 4.
 */
namespace Ralrotix.Domain.Accounting;

/// <summary>
/// Role is optional and defaults to null. It holds an AccountRole, the same type that
/// AccountMapping ties to an account. A null ParentCode marks a root row.
/// </summary>
public sealed record AccountTemplate(
    string Code, string NameAr, string NameEn, AccountType Type,
    string? ParentCode, bool IsPostable, AccountRole? Role = null);

/// <summary>شجرة الحسابات الافتراضية لمنشآت المملكة.</summary>
public static class ChartOfAccountsTemplate
{
    /// <summary>
    /// These are shorthand aliases for the AccountType values used in the Type column of each row.
    /// </summary>
    private const AccountType A = AccountType.Asset, L = AccountType.Liability, E = AccountType.Equity,
        R = AccountType.Revenue, X = AccountType.Expense;

    /// <summary>
    /// The property initializer builds the list once, and every access returns that same list.
    /// Every row that carries a Role is postable, and no Role appears on two rows. The accumulated
    /// depreciation rows are typed Asset, so SignedBalance treats them as debit-normal, and a
    /// credit balance there comes out negative. Sales Returns and Sales Discounts are typed
    /// Revenue, so they are treated as credit-normal. Row "50" is listed after "59" but still
    /// follows its parent "5".
    /// </summary>
    public static IReadOnlyList<AccountTemplate> SaudiDefault { get; } =
    [
        new("1", "الأصول", "Assets", A, null, false),
        new("11", "الأصول المتداولة", "Current Assets", A, "1", false),
        new("1101", "النقدية وما في حكمها", "Cash and Cash Equivalents", A, "11", false),
        new("110101", "الصندوق الرئيسي", "Main Cash Box", A, "1101", true, AccountRole.Cash),
        new("110102", "البنك", "Bank", A, "1101", true, AccountRole.Bank),
        new("1102", "الذمم المدينة", "Receivables", A, "11", false),
        new("110201", "العملاء", "Customers", A, "1102", true, AccountRole.AccountsReceivable),
        new("110202", "سلف وعهد الموظفين", "Employee Advances", A, "1102", true),
        new("1103", "المخزون", "Inventory", A, "11", false),
        new("110301", "مخزون البضاعة", "Merchandise Inventory", A, "1103", true, AccountRole.Inventory),
        new("1104", "ضريبة القيمة المضافة - المدخلات", "VAT Input", A, "11", true, AccountRole.InputVat),
        new("1105", "مصروفات مدفوعة مقدماً", "Prepaid Expenses", A, "11", true),
        new("1106", "دفعات مقدمة للموردين", "Advances to Suppliers", A, "11", true, AccountRole.SupplierAdvances),
        new("12", "الأصول غير المتداولة", "Non-current Assets", A, "1", false),
        new("1201", "الممتلكات والمعدات", "Property and Equipment", A, "12", false),
        new("120101", "الأثاث والتجهيزات", "Furniture and Fixtures", A, "1201", true),
        new("120102", "أجهزة الحاسب", "Computers", A, "1201", true),
        new("120103", "السيارات", "Vehicles", A, "1201", true),
        new("1202", "مجمع الإهلاك", "Accumulated Depreciation", A, "12", false),
        new("120201", "مجمع إهلاك الأثاث والتجهيزات", "Acc. Depreciation - Furniture", A, "1202", true),
        new("120202", "مجمع إهلاك أجهزة الحاسب", "Acc. Depreciation - Computers", A, "1202", true),
        new("120203", "مجمع إهلاك السيارات", "Acc. Depreciation - Vehicles", A, "1202", true),

        new("2", "الخصوم", "Liabilities", L, null, false),
        new("21", "الخصوم المتداولة", "Current Liabilities", L, "2", false),
        new("2101", "الموردون", "Suppliers", L, "21", true, AccountRole.AccountsPayable),
        new("2102", "ضريبة القيمة المضافة - المخرجات", "VAT Output", L, "21", true, AccountRole.OutputVat),
        new("2103", "مصروفات مستحقة", "Accrued Expenses", L, "21", true),
        new("2104", "دفعات مقدمة من العملاء", "Customer Advances", L, "21", true, AccountRole.CustomerAdvances),
        new("2105", "رواتب مستحقة", "Salaries Payable", L, "21", true),
        new("2106", "مخصص الزكاة", "Zakat Provision", L, "21", true),
        new("22", "الخصوم غير المتداولة", "Non-current Liabilities", L, "2", false),
        new("2201", "مخصص مكافأة نهاية الخدمة", "End of Service Provision", L, "22", true),
        new("2202", "قروض طويلة الأجل", "Long-term Loans", L, "22", true),

        new("3", "حقوق الملكية", "Equity", E, null, false),
        new("31", "رأس المال", "Capital", E, "3", true),
        new("32", "جاري المالك", "Owner Current Account", E, "3", true),
        new("33", "الاحتياطي النظامي", "Statutory Reserve", E, "3", true),
        new("34", "الأرباح المبقاة", "Retained Earnings", E, "3", true, AccountRole.RetainedEarnings),
        new("35", "أرصدة افتتاحية", "Opening Balance Equity", E, "3", true, AccountRole.OpeningBalanceEquity),

        new("4", "الإيرادات", "Revenue", R, null, false),
        new("41", "إيرادات المبيعات", "Sales Revenue", R, "4", true, AccountRole.SalesRevenue),
        new("42", "إيرادات الخدمات", "Service Revenue", R, "4", true, AccountRole.ServiceRevenue),
        new("43", "مردودات المبيعات", "Sales Returns", R, "4", true, AccountRole.SalesReturns),
        new("44", "الخصم المسموح به", "Sales Discounts", R, "4", true, AccountRole.SalesDiscounts),
        new("45", "إيرادات أخرى", "Other Income", R, "4", false),
        new("4501", "أرباح وخسائر فروق العملة", "FX Gains and Losses", R, "45", true, AccountRole.FxGainLoss),
        new("4502", "الخصم المكتسب", "Purchase Discounts", R, "45", true, AccountRole.PurchaseDiscounts),

        new("5", "المصروفات", "Expenses", X, null, false),
        new("51", "تكلفة البضاعة المباعة", "Cost of Goods Sold", X, "5", true, AccountRole.CostOfGoodsSold),
        new("52", "الرواتب والأجور", "Salaries and Wages", X, "5", true),
        new("53", "الإيجارات", "Rent", X, "5", true),
        new("54", "الكهرباء والمياه والاتصالات", "Utilities and Telecom", X, "5", true),
        new("55", "مصروف الإهلاك", "Depreciation Expense", X, "5", true),
        new("56", "مصروفات ورسوم بنكية", "Bank Charges", X, "5", true),
        new("57", "فروقات التقريب", "Rounding Differences", X, "5", true, AccountRole.RoundingDifference),
        new("58", "عجز وزيادة الصندوق", "Cash Over and Short", X, "5", true, AccountRole.CashOverShort),
        new("59", "تسويات المخزون", "Inventory Adjustments", X, "5", true, AccountRole.InventoryAdjustment),
        new("50", "الزكاة", "Zakat Expense", X, "5", true)
    ];
}
