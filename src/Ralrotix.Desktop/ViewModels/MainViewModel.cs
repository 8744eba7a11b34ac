/*
 * Builds the main window's state: a permission-filtered sidebar of navigation groups, a strip of
 * page tabs, and status-bar text for the license, backup, e-invoicing and connection. The
 * constructor wires every visible sidebar item to a command. Items ending in "-new" always open a
 * fresh page, and the other items reuse the tab that already has their key. It also subscribes to
 * background license, backup and e-invoicing notifications so the status properties refresh. Start
 * must run after construction: it opens the home tab, may redirect to the license, backup or
 * e-invoicing screen, and schedules the automatic backup. Pages call back through INavigator to
 * open or close tabs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Application.Licensing;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>يربط مساحة العمل بالشريط الجانبي والتبويبات.</summary>
public sealed class MainViewModel : ObservableObject, INavigator
{
    /// <summary>
    /// Soft cap on open tabs. When it is reached, AddTab evicts one tab first; if every tab is
    /// pinned, dirty or selected, nothing is evicted and the count grows past it.
    /// </summary>
    private const int MaxTabs = 14;
    private PageTab? _selected;
    /// <summary>
    /// The home item belongs to no sidebar group. Its key "home" is the one key AddTab treats as
    /// not closable.
    /// </summary>
    private readonly NavItem _home;
    /// <summary>
    /// The label names the theme a toggle would switch to, so it reads "light mode" while the dark
    /// theme is active.
    /// </summary>
    private string _themeLabel = ThemeManager.Current == "dark" ? "الوضع الفاتح" : "الوضع الداكن";
    /// <summary>
    /// Flat lookup list for NavigateTo. It holds home plus only the items the session may see, so
    /// keys the user lacks permission for cannot be reached by key.
    /// </summary>
    private readonly List<NavItem> _all = new();

    public ObservableCollection<NavGroup> Groups { get; } = new();
    public ObservableCollection<PageTab> Tabs { get; } = new();

    public MainViewModel()
    {
        // A null permission means the item is shown to every user.
        _home = new NavItem("home", "الرئيسية", "\uE80F", null, n => new HomeViewModel(n));

        // Array order is the sidebar order, both for the groups and for the items inside each
        // group.
        var groups = new (string title, string icon, NavItem[] items)[]
        {
            ("المبيعات", "\uE7BF", new[]
            {
                new NavItem("pos", "نقطة البيع (الكاشير)", "\uE7BF", "pos.sell", n => new PosViewModel(n)),
                new NavItem("shifts", "الورديات", "\uE823", "pos.sell", n => new ShiftsViewModel(n)),
                new NavItem("sales-new", "فاتورة مبيعات جديدة", "\uE710", "sales.create",
                    n => new InvoiceEditorViewModel(n, InvoiceMode.Sales)),
                new NavItem("sales", "فواتير المبيعات", "\uE8A5", "sales.view", n => new DocumentListViewModel(n, InvoiceMode.Sales)),
                new NavItem("quotation-new", "عرض سعر جديد", "\uE8C7", "sales.create",
                    n => new InvoiceEditorViewModel(n, InvoiceMode.Quotation)),
                new NavItem("quotations", "عروض الأسعار", "\uE8A5", "sales.view", n => new DocumentListViewModel(n, InvoiceMode.Quotation)),
                new NavItem("sales-order-new", "أمر بيع جديد", "\uE7C3", "sales.create",
                    n => new InvoiceEditorViewModel(n, InvoiceMode.SalesOrder)),
                new NavItem("sales-orders", "أوامر البيع", "\uE8A5", "sales.view", n => new DocumentListViewModel(n, InvoiceMode.SalesOrder)),
                new NavItem("sales-return-new", "مرتجع مبيعات", "\uE7A7", "sales.return",
                    n => new ReturnEditorViewModel(n, InvoiceMode.Sales)),
                new NavItem("sales-returns", "مرتجعات المبيعات", "\uE8A5", "sales.view", n => new DocumentListViewModel(n, InvoiceMode.SalesReturn)),
                new NavItem("customers", "العملاء", "\uE716", "parties.view", n => new PartiesViewModel(n, PartyKind.Customer)),
            }),
            ("المشتريات", "\uE7B8", new[]
            {
                new NavItem("purchases-new", "فاتورة مشتريات جديدة", "\uE710", "purchases.create",
                    n => new InvoiceEditorViewModel(n, InvoiceMode.Purchase)),
                new NavItem("purchases", "فواتير المشتريات", "\uE8A5", "purchases.view", n => new DocumentListViewModel(n, InvoiceMode.Purchase)),
                new NavItem("purchase-order-new", "أمر شراء جديد", "\uE7C3", "purchases.create",
                    n => new InvoiceEditorViewModel(n, InvoiceMode.PurchaseOrder)),
                new NavItem("purchase-orders", "أوامر الشراء", "\uE8A5", "purchases.view",
                    n => new DocumentListViewModel(n, InvoiceMode.PurchaseOrder)),
                new NavItem("purchase-return-new", "مرتجع مشتريات", "\uE7A7", "purchases.return",
                    n => new ReturnEditorViewModel(n, InvoiceMode.Purchase)),
                new NavItem("purchase-returns", "مرتجعات المشتريات", "\uE8A5", "purchases.view", n => new DocumentListViewModel(n, InvoiceMode.PurchaseReturn)),
                new NavItem("suppliers", "الموردون", "\uE779", "parties.view", n => new PartiesViewModel(n, PartyKind.Supplier)),
            }),
            ("المخزون", "\uE7B8", new[]
            {
                new NavItem("products", "الأصناف", "\uE8F1", "inventory.view", n => new ProductsViewModel(n)),
                new NavItem("stock", "أرصدة المخزون والتسويات", "\uE9F9", "inventory.view", n => new StockViewModel(n)),
                new NavItem("transfer-new", "تحويل بين المستودعات", "\uE8AB", "inventory.transfer", n => new StockTransferViewModel(n)),
                new NavItem("transfers", "سجل التحويلات", "\uE8A5", "inventory.view", n => new StockDocumentListViewModel(n, StockDocKind.Transfers)),
                new NavItem("count-new", "جرد المخزون", "\uE9D5", "inventory.adjust", n => new StockCountViewModel(n)),
                new NavItem("counts", "سجل الجرد", "\uE8A5", "inventory.view", n => new StockDocumentListViewModel(n, StockDocKind.Counts)),
                new NavItem("warehouses", "المستودعات", "\uE80F", "inventory.view", n => new WarehousesViewModel(n)),
                new NavItem("labels", "ملصقات الباركود", "\uE8EC", "inventory.view", n => new LabelsViewModel(n)),
                new NavItem("import", "استيراد من Excel", "\uE8B5", "products.manage", n => new ImportViewModel(n)),
            }),
            ("الخزينة", "\uE8C7", new[]
            {
                new NavItem("vouchers", "سندات القبض والصرف", "\uE8C7", "treasury.view", n => new VouchersViewModel(n, VoucherDirection.Receipt)),
                new NavItem("banks", "البنوك والتحويلات", "\uE825", "treasury.view", n => new BanksViewModel(n)),
                new NavItem("reconciliations", "مطابقة كشف البنك", "\uE73E", "treasury.view", n => new ReconciliationsViewModel(n)),
            }),
            ("المطعم", "\uE7BF", new[]
            {
                new NavItem("fs-cashier", "الكاشير", "\uE7BF", "fs.orders", n => new FsCashierViewModel(n)),
                new NavItem("fs-kitchen", "شاشة المطبخ", "\uE8C8", "fs.kitchen", n => new FsKitchenViewModel(n)),
                new NavItem("fs-pickup", "الطلبات الجاهزة", "\uE73E", "fs.kitchen", n => new FsPickupViewModel(n)),
                new NavItem("fs-preorders", "الطلبات المسبقة", "\uE787", "fs.preorders", n => new FsPreOrdersViewModel(n)),
                new NavItem("fs-production", "الإنتاج والهدر", "\uE9F9", "fs.production", n => new FsProductionViewModel(n)),
                new NavItem("fs-menu", "المنيو والوصفات", "\uE8FD", "fs.menu", n => new FsMenuViewModel(n)),
                new NavItem("fs-setup", "إعداد الفروع", "\uE713", "fs.menu", n => new FsSetupViewModel(n)),
                new NavItem("fs-reports", "تقارير المطعم", "\uE9D2", "reports.view", n => new FsReportsViewModel(n)),
            }),
            ("البقالة", "\uE7B8", new[]
            {
                new NavItem("grocery-receive", "استلام بضاعة من المورد", "\uE7B8", "purchases.create", n => new GroceryReceiveViewModel(n)),
                new NavItem("grocery-return", "مرتجع كاشير", "\uE7A7", "pos.refund", n => new GroceryReturnViewModel(n)),
                new NavItem("grocery-items", "وحدات التعبئة والصلاحية", "\uE8F1", "inventory.view", n => new GroceryItemsViewModel(n)),
                new NavItem("grocery-alerts", "الصلاحية والتنبيهات", "\uE7BA", "inventory.view", n => new GroceryAlertsViewModel(n)),
                new NavItem("grocery-reports", "تقارير البقالة", "\uE9D2", "reports.view", n => new GroceryReportsViewModel(n)),
            }),
            ("الورشة", "\uE90F", new[]
            {
                new NavItem("work-orders", "أوامر الشغل", "\uE90F", "workshop.view", n => new WorkOrdersViewModel(n)),
                new NavItem("vehicles", "السيارات وسجل الصيانة", "\uE804", "workshop.view", n => new VehiclesViewModel(n)),
            }),
            ("الرواتب", "\uE716", new[]
            {
                new NavItem("employees", "الموظفون", "\uE716", "payroll.view", n => new EmployeesViewModel(n)),
                new NavItem("payroll", "مسيرات الرواتب", "\uE8EF", "payroll.view", n => new PayrollRunsViewModel(n)),
            }),
            ("المحاسبة", "\uE8EF", new[]
            {
                new NavItem("accounts", "دليل الحسابات", "\uE8FD", "accounts.view", n => new AccountsViewModel(n)),
                new NavItem("journal", "القيود اليومية", "\uE8F4", "journal.view", n => new JournalListViewModel(n)),
                new NavItem("assets", "الأصول الثابتة", "\uE7EE", "assets.view", n => new AssetsViewModel(n)),
                new NavItem("depreciation", "دورات الإهلاك", "\uE9D9", "assets.view", n => new DepreciationViewModel(n)),
                new NavItem("opening", "الأرصدة الافتتاحية", "\uE8AB", "opening_balances.import", n => new OpeningBalancesViewModel(n)),
                new NavItem("fiscal", "الفترات المالية", "\uE787", "accounts.view", n => new FiscalViewModel(n)),
            }),
            ("التقارير", "\uE9D2", new[]
            {
                new NavItem("income", "قائمة الدخل", "\uE9D2", "reports.view", n => new FinancialStatementsViewModel(n, StatementKind.Income)),
                new NavItem("balance-sheet", "قائمة المركز المالي", "\uE8F1", "reports.view", n => new FinancialStatementsViewModel(n, StatementKind.Balance)),
                new NavItem("cash-flow", "قائمة التدفقات النقدية", "\uE8C7", "reports.view", n => new FinancialStatementsViewModel(n, StatementKind.CashFlow)),
                new NavItem("vat-return", "إقرار ضريبة القيمة المضافة", "\uE8EF", "reports.view", n => new VatReturnViewModel(n)),
                new NavItem("trial", "ميزان المراجعة", "\uE9D2", "reports.view", n => new TrialBalanceViewModel(n)),
                new NavItem("statement", "كشف حساب", "\uE8A5", "reports.view", n => new AccountStatementViewModel(n)),
                new NavItem("party-statement", "كشف عميل / مورد", "\uE77B", "reports.view", n => new PartyStatementViewModel(n, PartyKind.Customer)),
                new NavItem("aging", "أعمار الديون", "\uE916", "reports.view", n => new AgingViewModel(n)),
            }),
            ("الإدارة", "\uE713", new[]
            {
                new NavItem("license", "الترخيص", "\uE8D7", null, n => new LicenseViewModel(n)),
                new NavItem("print-templates", "قوالب الفاتورة والطباعة", "\uE749", "settings.manage", n => new PrintTemplatesViewModel(n)),
                new NavItem("backup", "النسخ الاحتياطي والاستعادة", "\uE8F7", "settings.manage", n => new BackupViewModel(n)),
                new NavItem("einvoicing", "الفوترة الإلكترونية (الربط مع الهيئة)", "\uE8D7", "einvoicing.view",
                    n => new EInvoicingSetupViewModel(n)),
                new NavItem("einvoices", "سجل الفواتير الإلكترونية", "\uE8A5", "einvoicing.view", n => new EInvoicesViewModel(n)),
                new NavItem("approvals", "طلبات الاعتماد", "\uE8FB", "approvals.decide", n => new ApprovalsViewModel(n)),
                new NavItem("users", "المستخدمون والصلاحيات", "\uE716", "users.view", n => new UsersViewModel(n)),
                new NavItem("workstations", "الأجهزة والاتصال", "\uE7F4", "users.view", n => new WorkstationsViewModel(n)),
                new NavItem("audit", "سجل التدقيق", "\uE9F9", "audit.view", n => new AuditViewModel(n)),
            }),
        };

        // Home is added first so NavigateTo("home") works even though home is never shown in a
        // group.
        _all.Add(_home);
        foreach (var (title, icon, items) in groups)
        {
            // Permissions are checked once, here; later changes to the session's rights do not
            // change the sidebar.
            var visible = items.Where(i => i.Permission is null || AppHost.Session.Can(i.Permission)).ToList();
            // A group with no permitted items is left out of the sidebar entirely.
            if (visible.Count == 0) continue;
            foreach (var item in visible)
            {
                item.Command = new RelayCommand(() =>
                {
                    // For example, clicking "sales-new" twice opens two editor tabs, while
                    // clicking "sales" twice only reselects the one list tab. Editor tabs get an
                    // empty key, so Open never finds them again.
                    if (item.Key.EndsWith("-new", StringComparison.Ordinal))
                        Navigate(item.Factory(this));
                    else
                        Open(item);
                });
            }
            Groups.Add(new NavGroup(title, icon, visible));
            _all.AddRange(visible);
        }

        HomeCommand = new RelayCommand(() => Open(_home));
        // الفوترة الإلكترونية في الخلفية + شريط حالة.
        EInvoicingBackground.StatusChanged += () => OnPropertyChanged(nameof(EInvoicingStatus));
        EInvoicingBackground.Start();
        // دورة الترخيص.
        LicenseManager.Instance.Changed += () => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(LicenseStatus));
            OnPropertyChanged(nameof(LicenseOk));
        });
        // The handler is attached before the background cycle starts, so the first status change
        // it reports is not missed.
        LicenseManager.Instance.StartBackground();
        // Backup changes refresh both the status text and the OK flag on the UI thread, like the
        // license handler.
        BackupManager.Changed += () => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(BackupStatus));
            OnPropertyChanged(nameof(BackupOk));
        });
        CloseCurrentCommand = new RelayCommand(() =>
        {
            // Goes through CloseTab, so the home tab is ignored and unsaved changes still ask for
            // confirmation.
            if (SelectedTab is { IsClosable: true } t) CloseTab(t);
        });
        ToggleThemeCommand = new RelayCommand(() =>
        {
            // Toggle switches the live theme and returns its name, which is saved to settings
            // before the label is recomputed.
            App.Settings.Theme = ThemeManager.Toggle();
            App.Settings.Save();
            ThemeLabel = ThemeManager.Current == "dark" ? "الوضع الفاتح" : "الوضع الداكن";
        });
    }

    public RelayCommand HomeCommand { get; }
    public RelayCommand CloseCurrentCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public string UserDisplay => AppHost.Session.DisplayName;
    /// <summary>
    /// Role names are mapped through Display.Role and joined with the Arabic comma.
    /// </summary>
    public string RolesDisplay => string.Join("، ", AppHost.Session.Roles.Select(Display.Role));
    public string TenantName => AppHost.Session.TenantName;
    public string WindowTitle => ProductEdition.Title(TenantName);
    public string ThemeLabel { get => _themeLabel; private set => Set(ref _themeLabel, value); }
    public string TodayText => Display.Date(DateOnly.FromDateTime(DateTime.Today));
    public string ConnectionStatus
    {
        get
        {
            var ws = AppHost.Workstation;
            // The workstation name is appended after a middle dot only when a workstation is
            // registered, for example "<connection> · <name>".
            return $"{ConnectionSettings.Current.Describe()}{(ws is not null ? " · " + ws.Name : "")}";
        }
    }
    public string LicenseStatus
    {
        get
        {
            var s = LicenseManager.Instance.Status;
            // Before the license manager has any status, the status bar shows nothing for the
            // license.
            if (s is null) return "";
            // Warning mode appends the detail text. Otherwise a license that cannot post appends a
            // read-only note, and a license that can post shows only its title.
            return $"الترخيص: {s.Title}{(s.Mode == LicenseMode.Warning ? " — " + s.Detail : s.CanPost ? "" : " (قراءة فقط)")}";
        }
    }
    public string EInvoicingStatus => EInvoicingBackground.Status;
    /// <summary>
    /// True only when a status exists, posting is allowed and the mode is not Warning, so a warning
    /// turns the indicator off even while posting still works.
    /// </summary>
    public bool LicenseOk { get { var l = LicenseManager.Instance.Status; return l is not null && l.CanPost && l.Mode != Ralrotix.Application.Licensing.LicenseMode.Warning; } }
    public string BackupStatus
    {
        get
        {
            var last = App.Settings.LastBackupAt;
            if (last is null) return "لا توجد نسخة احتياطية";
            var ts = last.Value;
            // A backup made today shows its time, for example "today 14:05"; an older one shows
            // only its date in yyyy/MM/dd form.
            return $"آخر نسخة احتياطية: {(ts.Date == DateTime.Today ? "اليوم " + ts.ToString("HH:mm") : ts.ToString("yyyy/MM/dd"))}";
        }
    }
    /// <summary>
    /// Healthy only if the last backup is under three days old and no backup error is recorded. A
    /// clean backup two days ago gives true; one four days ago gives false.
    /// </summary>
    public bool BackupOk { get { var last = App.Settings.LastBackupAt; return last is not null && DateTimeOffset.Now - last.Value < TimeSpan.FromDays(3) && App.Settings.LastBackupError is null; } }

    public PageTab? SelectedTab
    {
        get => _selected;
        set
        {
            // Set returns false when the same tab is chosen again, so reselecting it neither
            // raises CurrentPage nor re-activates the page.
            if (!Set(ref _selected, value)) return;
            OnPropertyChanged(nameof(CurrentPage));
            // A newly added tab is not yet loaded when AddTab selects it, so LoadAsync alone
            // prepares it the first time. Later reselections call OnActivatedAsync without
            // awaiting it; errors are reported inside ActivateAsync.
            if (value is not null && value.IsLoaded) _ = ActivateAsync(value.Page);
        }
    }

    public PageViewModel? CurrentPage => _selected?.Page;

    /// <summary>الشاشة الافتتاحية.</summary>
    public void Start()
    {
        // Home is opened first, so it is always the first tab, and it cannot be closed through
        // CloseTab.
        Open(_home);
        // ترخيص ينتهي وضع السماح: إن لم يكن صالحًا يوجَّه إلى شاشة الترخيص.
        if (LicenseManager.Instance.Enforced && !LicenseManager.Instance.Reevaluate().CanPost)
            NavigateTo("license");
        // قواعد العرض: التنبيه بمفتاح الاسترداد للمخوَّلين.
        else if (!App.Settings.RecoveryKeyConfirmed && AppHost.Session.Can("settings.manage"))
            NavigateTo("backup");
        // The automatic backup is scheduled on every start, whichever screen was opened.
        BackupManager.ScheduleAutoBackup();
        // The hold check runs off the UI thread. A held queue opens the e-invoicing screen through
        // the dispatcher, and failures are only logged, never shown. If the user cannot see that
        // screen, NavigateTo finds no item and does nothing.
        if (AppHost.Session.Can("einvoicing.manage"))
            _ = Task.Run(async () =>
            {
                try
                {
                    var hold = await AppHost.Run<EInvoiceRestoreService, EInvoiceHoldView>(s => s.GetHoldAsync(default));
                    if (hold.Held)
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => NavigateTo("einvoicing"));
                }
                catch (Exception ex) { FileLog.Error("E-invoicing hold check", ex); }
            });
    }

    /// <summary>يفتح شاشة بمفتاحها (مثل التنقل من لوحة المعلومات).</summary>
    public void NavigateTo(string key)
    {
        // An unknown or hidden key is ignored silently.
        var item = _all.FirstOrDefault(n => n.Key == key);
        if (item is not null) Open(item);
    }

    /// <summary>فتح تبويب مباشر (من لوحة العميل والمورد أو المركز).</summary>
    public void Navigate(PageViewModel page) => AddTab(page, null);

    /// <summary>
    /// Removes the tab directly, skipping the closability and unsaved-changes checks that CloseTab
    /// applies.
    /// </summary>
    public void Close(PageViewModel page)
    {
        var tab = Tabs.FirstOrDefault(t => t.Page == page);
        if (tab is not null) Remove(tab);
    }

    private void Open(NavItem item)
    {
        // At most one tab exists per sidebar key; opening that key again just selects it.
        var existing = Tabs.FirstOrDefault(t => t.Key == item.Key);
        if (existing is not null) { SelectedTab = existing; return; }
        AddTab(item.Factory(this), item.Key);
    }

    /// <summary>
    /// Async void, so callers continue as soon as the tab is added and selected, while loading goes
    /// on in the background.
    /// </summary>
    private async void AddTab(PageViewModel page, string? key)
    {
        if (Tabs.Count >= MaxTabs)
        {
            // Tabs keep insertion order, so the victim is the oldest closable, unchanged tab that
            // is not selected. For example, with home plus 13 pages open, the earliest clean page
            // is dropped.
            var victim = Tabs.FirstOrDefault(t => t.IsClosable && t.Page.UnsavedChangesWarning is null
                && t != SelectedTab);
            if (victim is not null) Tabs.Remove(victim);
        }
        // Only the "home" key is pinned; keyless pages opened through Navigate get "" and stay
        // closable. The tab gets CloseTab as its own close action, so its close button is also
        // confirmed.
        var tab = new PageTab(page, key ?? "", isClosable: key != "home", CloseTab);
        Tabs.Add(tab);
        SelectedTab = tab;
        // IsLoaded is set in finally, so a page whose load failed still gets OnActivatedAsync when
        // it is selected later.
        try { await page.LoadAsync(); }
        catch (Exception ex) { ErrorPresenter.Show(ex); }
        finally { tab.IsLoaded = true; }
    }

    private static async Task ActivateAsync(PageViewModel page)
    {
        // Exceptions are shown to the user here because SelectedTab starts this task without
        // awaiting it.
        try { await page.OnActivatedAsync(); }
        catch (Exception ex) { ErrorPresenter.Show(ex); }
    }

    private void CloseTab(PageTab tab)
    {
        if (!tab.IsClosable) return;
        var warning = tab.Page.UnsavedChangesWarning;
        // The page's warning text is shown with a question asking whether to close the tab and
        // lose the data; declining keeps the tab open.
        if (warning is not null && !ErrorPresenter.Confirm(warning + "\nإغلاق التبويب وفقدان البيانات؟", "تأكيد")) return;
        Remove(tab);
    }

    private void Remove(PageTab tab)
    {
        var index = Tabs.IndexOf(tab);
        // A tab already removed, for example one evicted by AddTab, is ignored.
        if (index < 0) return;
        var wasSelected = tab == SelectedTab;
        Tabs.RemoveAt(index);
        // The neighbour at the same index takes the selection. From [A, B, C], removing the
        // selected B selects C; removing the selected C selects B via Math.Min(2, 1). Removing the
        // last remaining tab leaves SelectedTab unchanged.
        if (wasSelected && Tabs.Count > 0)
            SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
    }

    /// <summary>كل الصفحات ذات التغييرات غير المحفوظة — لتأكيد الإغلاق في النافذة الرئيسية.</summary>
    public IReadOnlyList<string> PendingWarnings => Tabs
        .Select(t => t.Page.UnsavedChangesWarning is { } w ? $"{t.Title}: {w}" : null)
        .OfType<string>().ToList();
}
