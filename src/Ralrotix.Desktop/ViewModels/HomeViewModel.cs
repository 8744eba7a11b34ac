/*
 * Builds the home dashboard. The constructor fills `Sections` once, with tile groups filtered by
 * the session's permissions. `LoadAsync` runs on each activation and rebuilds the KPI cards, the
 * recent journal list and the notice from ledger, journal and inventory queries, all covering the
 * fiscal year to date. Tiles and recent entries open other pages through the shared `Navigator`.
 */
using System.Collections.ObjectModel;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Operations;

namespace Ralrotix.Desktop.ViewModels;

public sealed class HomeViewModel : PageViewModel
{
    /// <summary>
    /// Stays null unless `LoadAsync` finds low stock or an unbalanced trial balance.
    /// </summary>
    private string? _notice;
    private string _periodText = "";

    /// <summary>
    /// Filled only in the constructor. A section whose tiles are all hidden by permissions is never
    /// added.
    /// </summary>
    public ObservableCollection<TileSection> Sections { get; } = [];
    public ObservableCollection<KpiCard> Kpis { get; } = [];
    public ObservableCollection<RecentEntry> Recent { get; } = [];

    public HomeViewModel(INavigator navigator) : base(navigator)
    {
        // Each `Tile` call returns null when the session lacks its permission key, and `Add` drops
        // those nulls. Several tiles share a permission (`sales.create`, `inventory.adjust`) or a
        // route (`stock`), so they appear or disappear together.
        Add("مستند جديد",
            Tile("فاتورة مبيعات", "بيع نقدي أو آجل", "\uE7BF", "#0F8A4B", "sales.create", () => Navigator.Navigate(new InvoiceEditorViewModel(Navigator, InvoiceMode.Sales))),
            Tile("نقطة البيع", "الكاشير والورديات", "\uE7BF", "#D84315", "pos.sell", () => Navigator.NavigateTo("pos")),
            Tile("أمر بيع", "طلب عميل مؤكد", "\uE7C3", "#00897B", "sales.create", () => Navigator.Navigate(new InvoiceEditorViewModel(Navigator, InvoiceMode.SalesOrder))),
            Tile("أمر شراء", "طلب بضاعة من مورد", "\uE7C3", "#5E35B1", "purchases.create", () => Navigator.Navigate(new InvoiceEditorViewModel(Navigator, InvoiceMode.PurchaseOrder))),
            Tile("عرض سعر", "عرض لعميل قبل البيع", "\uE8C7", "#F9A825", "sales.create", () => Navigator.Navigate(new InvoiceEditorViewModel(Navigator, InvoiceMode.Quotation))),
            Tile("فاتورة مشتريات", "استلام بضاعة من مورد", "\uE7B8", "#1565C0", "purchases.create", () => Navigator.Navigate(new InvoiceEditorViewModel(Navigator, InvoiceMode.Purchase))),
            Tile("مرتجع مبيعات", "إشعار دائن لعميل", "\uE7A7", "#AD1457", "sales.return", () => Navigator.Navigate(new ReturnEditorViewModel(Navigator, InvoiceMode.Sales))),
            Tile("مرتجع مشتريات", "إرجاع بضاعة لمورد", "\uE7A7", "#6A1B9A", "purchases.return", () => Navigator.Navigate(new ReturnEditorViewModel(Navigator, InvoiceMode.Purchase))),
            Tile("سند قبض", "تحصيل من عميل أو إيراد", "\uE8C7", "#00897B", "treasury.receipt", () => Navigator.Navigate(new VouchersViewModel(Navigator, Ralrotix.Domain.Documents.VoucherDirection.Receipt))),
            Tile("سند صرف", "سداد لمورد أو مصروف", "\uE8C8", "#C62828", "treasury.payment", () => Navigator.Navigate(new VouchersViewModel(Navigator, Ralrotix.Domain.Documents.VoucherDirection.Payment))),
            Tile("قيد يومية", "قيد محاسبي يدوي", "\uE70B", "#2E7D32", "journal.create", () => Navigator.Navigate(new JournalEditorViewModel(Navigator))),
            Tile("تحويل مخزني", "بين المستودعات", "\uE8AB", "#5D4037", "inventory.transfer", () => Navigator.NavigateTo("transfer-new")),
            Tile("جرد", "مطابقة المعدود مع النظام", "\uE9D5", "#00695C", "inventory.adjust", () => Navigator.NavigateTo("count-new")),
            Tile("تسوية مخزون", "زيادة أو نقص أو تالف", "\uE8F1", "#EF6C00", "inventory.adjust", () => Navigator.NavigateTo("stock")));

        Add("البيانات الأساسية",
            Tile("الأصناف", "المنتجات والخدمات والباركود", "\uE7C3", "#37474F", "inventory.view", () => Navigator.NavigateTo("products")),
            Tile("العملاء", "البيانات والأرصدة", "\uE716", "#455A64", "parties.view", () => Navigator.NavigateTo("customers")),
            Tile("الموردون", "البيانات والأرصدة", "\uE779", "#546E7A", "parties.view", () => Navigator.NavigateTo("suppliers")),
            Tile("دليل الحسابات", "شجرة الحسابات", "\uE8EC", "#607D8B", "accounts.view", () => Navigator.NavigateTo("accounts")),
            Tile("البنوك", "التحويلات ومطابقة الكشف", "\uE825", "#1565C0", "treasury.view", () => Navigator.NavigateTo("banks")),
            Tile("إقرار الضريبة", "ضريبة القيمة المضافة للفترة", "\uE8EF", "#C62828", "reports.view", () => Navigator.NavigateTo("vat-return")),
            Tile("القوائم المالية", "الدخل والمركز المالي والتدفقات", "\uE9D2", "#5E35B1", "reports.view", () => Navigator.NavigateTo("income")),
            Tile("الرواتب", "الموظفون ومسير الشهر", "\uE716", "#00838F", "payroll.view", () => Navigator.NavigateTo("payroll")),
            Tile("الأصول الثابتة", "التسجيل والإهلاك والبيع", "\uE7EE", "#6D4C41", "assets.view", () => Navigator.NavigateTo("assets")),
            Tile("ملصقات الباركود", "طباعة ملصقات الأصناف", "\uE8EC", "#78909C", "inventory.view", () => Navigator.NavigateTo("labels")),
            Tile("استيراد من Excel", "أصناف وعملاء وموردون", "\uE8B5", "#2E7D32", "products.manage", () => Navigator.NavigateTo("import")));

        Add("التقارير",
            Tile("ميزان المراجعة", "الأرصدة والحركة", "\uE9D2", "#0B3D2A", "reports.view", () => Navigator.NavigateTo("trial")),
            Tile("أرصدة المخزون", "الكميات والقيم", "\uE8F1", "#0B3D2A", "inventory.view", () => Navigator.NavigateTo("stock")),
            Tile("كشف عميل / مورد", "الحركة والرصيد", "\uE77B", "#0B3D2A", "reports.view", () => Navigator.NavigateTo("party-statement")),
            Tile("أعمار الديون", "المستحقات حسب العمر", "\uE916", "#0B3D2A", "reports.view", () => Navigator.NavigateTo("aging")),
            Tile("كشف حساب", "حركة أي حساب", "\uE8A5", "#0B3D2A", "reports.view", () => Navigator.NavigateTo("statement")));
    }

    public override string Title => "الرئيسية";

    public string Greeting => "أهلاً " + Session.DisplayName;
    public string TodayText => Display.Date(DateOnly.FromDateTime(DateTime.Today));

    public string? Notice { get => _notice; private set => Set(ref _notice, value); }
    public string PeriodText { get => _periodText; private set => Set(ref _periodText, value); }
    /// <summary>
    /// Uses the same permission that `LoadAsync` checks before computing any KPI, so the cards are
    /// only shown when they were actually filled.
    /// </summary>
    public bool ShowKpis => Session.Can("reports.view");

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Without `reports.view`, nothing below runs, so the KPIs, recent entries and notice keep
        // whatever they held before.
        if (!Session.Can("reports.view")) return;

        var start = await Lookups.FiscalYearStartAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Keeps the range from being inverted. If the fiscal year starts after today, the period
        // collapses to start..start instead of querying an end date before its start.
        if (today < start) today = start;
        PeriodText = "المؤشرات من " + Display.Date(start) + " إلى " + Display.Date(today);

        // One trial balance for the period feeds every KPI and the balance check at the end.
        var tb = await AppHost.Run<LedgerQueryService, TrialBalance>(s => s.GetTrialBalanceAsync(start, today));

        // Gives a debit-normal closing balance: debit 700 and credit 200 give 500.
        decimal Clos(TrialBalanceRow r) => r.ClosingDebit - r.ClosingCredit;
        // Ordinal prefix matching on the account code also counts sub-accounts. For example, codes
        // 1101 and 110105 both add to cash, independent of the current culture.
        var cash = tb.Rows.Where(r => r.Code.StartsWith("1101", StringComparison.Ordinal)).Sum(Clos);
        var receivable = tb.Rows.Where(r => r.Code.StartsWith("1102", StringComparison.Ordinal)).Sum(Clos);
        var stockValue = tb.Rows.Where(r => r.Code.StartsWith("1103", StringComparison.Ordinal)).Sum(Clos);
        // Negated because payable accounts are credit-normal. Closing credit 5000 and debit 0 give
        // `Clos` = -5000, shown as 5000 owed.
        var payable = -tb.Rows.Where(r => r.Code.StartsWith("2101", StringComparison.Ordinal)).Sum(Clos);
        // Revenue and expense use the period movement rather than the closing balance, each signed
        // by its normal side. Revenue credit 9000 and expense debit 6000 give net 3000.
        var income = tb.Rows.Where(r => r.Type == Ralrotix.Domain.Accounting.AccountType.Revenue).Sum(r => r.PeriodCredit - r.PeriodDebit);
        var expense = tb.Rows.Where(r => r.Type == Ralrotix.Domain.Accounting.AccountType.Expense).Sum(r => r.PeriodDebit - r.PeriodCredit);
        var net = income - expense;

        Kpis.Clear();
        // The last argument is true only here for negative cash and on the profit card for a net
        // loss.
        Kpis.Add(new KpiCard("النقدية والبنوك", Display.Money(cash), "رصيد حسابات النقدية حتى اليوم", cash < 0));
        Kpis.Add(new KpiCard("ذمم العملاء", Display.Money(receivable), "المستحق على العملاء", false));
        Kpis.Add(new KpiCard("ذمم الموردين", Display.Money(payable), "المستحق للموردين", false));
        Kpis.Add(new KpiCard("قيمة المخزون", Display.Money(stockValue), "بالمتوسط المرجح", false));
        Kpis.Add(new KpiCard("صافي الإيرادات", Display.Money(income), "منذ بداية السنة المالية", false));
        Kpis.Add(new KpiCard("صافي الربح", Display.Money(net), net >= 0 ? "ربح" : "خسارة", net < 0));

        // Rebuilt on every load from the first eight summaries, in the order `ListAsync` returns
        // them for the same period.
        Recent.Clear();
        if (Session.Can("journal.view"))
            foreach (var g in (await AppHost.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(start, today))).Take(8))
                Recent.Add(new RecentEntry(g.Id, g.Number ?? "—", Display.Date(g.PostingDate), g.Description, Display.Money(g.TotalDebit), Display.Of(g.Status)));

        if (Session.Can("inventory.view"))
        {
            // Counts the balances the inventory service flags as low. The notice is cleared when
            // the count is zero.
            var low = (await AppHost.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync())).Count(b => b.IsLow);
            Notice = low > 0 ? $"تنبيه: {low} صنف وصل إلى حد إعادة الطلب أو أقل. راجع «أرصدة المخزون»." : null;
        }
        // Assigned after the low-stock notice, so an unbalanced trial balance replaces that
        // message.
        if (!tb.IsBalanced) Notice = "تنبيه: ميزان المراجعة غير متوازن. راجع الدعم الفني.";
    });

    /// <summary>
    /// Reloading on each activation refreshes figures after documents are posted elsewhere.
    /// </summary>
    public override Task OnActivatedAsync() => LoadAsync();

    /// <summary>
    /// A new command is created on each property read. Parameters that are not a `RecentEntry` are
    /// ignored.
    /// </summary>
    public RelayCommand OpenEntryCommand => new(p =>
    {
        // Opens the journal editor on the selected entry's id.
        if (p is RecentEntry e) Navigator.Navigate(new JournalEditorViewModel(Navigator, e.Id));
    });

    /// <summary>
    /// Returns null rather than a disabled tile when the permission is missing, which is what lets
    /// `Add` hide it.
    /// </summary>
    private HomeTile? Tile(string title, string sub, string icon, string color, string permission, Action open)
        => Session.Can(permission) ? new HomeTile(title, sub, icon, color, new RelayCommand(_ => open())) : null;

    /// <summary>
    /// Keeps the tiles in their given order after removing nulls.
    /// </summary>
    private void Add(string section, params HomeTile?[] tiles)
    {
        var visible = tiles.Where(t => t != null).Cast<HomeTile>().ToList();
        if (visible.Count > 0) Sections.Add(new TileSection(section, visible));
    }
}
