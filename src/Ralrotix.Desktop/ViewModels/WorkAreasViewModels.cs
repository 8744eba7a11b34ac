/*
 * Two page view models for a grocery work area. GroceryItemsViewModel lets a user pick a stock
 * product, list and edit its packaging units, and save its expiry-tracking settings. Picking a
 * product starts a background load whose results are dropped if the user picks another product
 * before it finishes. GroceryReportsViewModel fills one observable collection per report for a
 * date range and builds a gross-profit summary line. Both reach the services through AppHost.Run,
 * and the item search works only after LoadAsync has cached the product list.
 */
using System.Collections;
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// Editor for the packaging units of one product. The Selected setter copies a packaging into the
/// text fields, and SaveAsync parses them back into a PackagingInput.
/// </summary>
public sealed class GroceryItemsViewModel : PageViewModel
{
    private ProductOption? _product;

    public ObservableCollection<ProductOption> Products { get; } = new();

    public ObservableCollection<PackagingView> Packagings { get; } = new();

    public ObservableCollection<LookupItem> Units { get; } = new();

    public GroceryItemsViewModel(INavigator navigator) : base(navigator)
    {
        // Clearing the selection runs the Selected setter, which resets every field to the
        // new-packaging defaults.
        NewCommand = new RelayCommand(() => Selected = null, () => _product is not null);
        SaveCommand = new AsyncCommand(SaveAsync, () => _product is not null && CanManage);
        SaveExpiryCommand = new AsyncCommand(SaveExpiryAsync, () => _product is not null && CanManage);
    }

    public override string Title => "وحدات التعبئة والصلاحية";

    /// <summary>
    /// Checked each time the save commands query CanExecute, so both commands depend on the session
    /// permission.
    /// </summary>
    private bool CanManage => Session.Can("products.manage");

    private string _search = "";

    /// <summary>
    /// Stock-only product list cached by LoadAsync; the search filters this list instead of calling
    /// the service again.
    /// </summary>
    private List<ProductOption> _allProducts = new();

    public string Search
    {
        get => _search;
        set
        {
            // Set returns false when the text is unchanged, so the list is left alone; a null
            // value is stored as an empty string.
            if (!Set(ref _search, value ?? "", nameof(Search))) { return; }
            Products.Clear();
            // At most 200 matches are shown, each wrapped in a new ProductOption.
            foreach (var option in ProductSearch.Search(_allProducts.Select(o => o.View), _search, 200)
                         .Select(v => new ProductOption(v)))
            {
                Products.Add(option);
            }

            // An empty query also appends the whole cached list, so clearing the box shows all
            // stock products again.
            if (_search.Length == 0)
            {
                foreach (var option in _allProducts)
                {
                    Products.Add(option);
                }
            }
        }
    }

    public ProductOption? Product
    {
        get => _product;
        // The load is started without awaiting; LoadProductAsync shows its own errors.
        set { if (Set(ref _product, value)) { _ = LoadProductAsync(); } }
    }

    private PackagingView? _selected;

    public PackagingView? Selected
    {
        get => _selected;
        set
        {
            // The fields below are reset even when Set reports no change. With null, the unit
            // falls back to the one coded "CT" if it exists, the text fields go blank and IsActive
            // becomes true.
            Set(ref _selected, value);
            Unit = value is null
                ? Units.FirstOrDefault(u => u.Code == "CT")
                : Units.FirstOrDefault(u => u.Id == value.UnitId);
            // Invariant culture keeps a dot as the decimal separator: a factor of 2.5 shows as
            // "2.5" and 12 as "12"; a price of 3.5 shows as "3.50" and 3.125 as "3.125".
            FactorText = value?.Factor.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            Barcode = value?.Barcode ?? "";
            PriceText = value?.SalePrice.ToString("0.00##", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            IsActive = value?.IsActive ?? true;
            // EditTitle is computed from _selected, so its change must be raised by hand.
            OnPropertyChanged(nameof(EditTitle));
        }
    }

    public string EditTitle => _selected is null ? "وحدة تعبئة جديدة" : $"تعديل «{_selected.Label}»";

    private LookupItem? _unit;

    public LookupItem? Unit { get => _unit; set => Set(ref _unit, value); }

    private string _factor = "";

    public string FactorText { get => _factor; set => Set(ref _factor, value); }

    private string _barcode = "";

    public string Barcode { get => _barcode; set => Set(ref _barcode, value); }

    private string _price = "";

    public string PriceText { get => _price; set => Set(ref _price, value); }

    private bool _active = true;

    public bool IsActive { get => _active; set => Set(ref _active, value); }

    private bool _tracksExpiry;

    public bool TracksExpiry { get => _tracksExpiry; set => Set(ref _tracksExpiry, value); }

    /// <summary>
    /// Same 30-day default that LoadProductAsync uses when the product has no saved settings.
    /// </summary>
    private string _alertDays = "30";

    public string AlertDaysText { get => _alertDays; set => Set(ref _alertDays, value); }

    /// <summary>
    /// Computed on each read; LoadProductAsync raises its change when the product switches.
    /// </summary>
    public string ProductInfo
    {
        get
        {
            var p = _product;
            return p is null
                ? "اختر صنفاً."
                : $"{p.View.Code} — {p.View.NameAr} · الوحدة الأساسية: {p.View.UnitName} · " +
                  $"السعر {Display.Money(p.View.SalePrice)} · المتوفر {p.View.QuantityOnHand:0.###}";
        }
    }

    public RelayCommand NewCommand { get; }

    public AsyncCommand SaveCommand { get; }

    public AsyncCommand SaveExpiryCommand { get; }

    /// <summary>
    /// Reloads units and products. The current product id is kept so that the same product stays
    /// selected after the reload.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        var keep = _product?.Id;
        Units.Clear();
        foreach (var u in await AppHost.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))
        {
            Units.Add(u);
        }

        var products = await AppHost.Run<CatalogService, IReadOnlyList<ProductView>>(
            s => s.ListProductsAsync(false));
        _allProducts = products.Where(p => p.IsStock).Select(p => new ProductOption(p)).ToList();
        Products.Clear();
        foreach (var option in _allProducts)
        {
            Products.Add(option);
        }

        if (keep is { } k)
        {
            // Assigns the field instead of the property so that the setter does not start a second
            // load. If the id is gone from the new list, _product becomes null and the load below
            // clears the packagings.
            _product = Products.FirstOrDefault(p => p.Id == k);
            OnPropertyChanged(nameof(Product));
            await LoadProductAsync();
        }
    }, false);

    /// <summary>
    /// Refreshes the packaging list and expiry settings for the current product, then resets the
    /// editor.
    /// </summary>
    private async Task LoadProductAsync()
    {
        OnPropertyChanged(nameof(ProductInfo));
        Packagings.Clear();
        // Captured before the awaits; the reference checks after each await return early if the
        // user chose another product meanwhile.
        var product = _product;
        if (product is null)
        {
            return;
        }

        var id = product.Id;
        try
        {
            var packagings = await AppHost.Run<CatalogService, IReadOnlyList<PackagingView>>(
                s => s.ListPackagingsAsync(id));
            if (!ReferenceEquals(_product, product))
            {
                return;
            }

            foreach (var p in packagings)
            {
                Packagings.Add(p);
            }

            // Fetches the settings of every item and keeps the one for this product. With no
            // match, tracking is off and the alert days are 30.
            var settings = (await AppHost.Run<Ralrotix.Application.Grocery.GroceryService,
                    IReadOnlyList<Ralrotix.Application.Grocery.GroceryItemSettingsView>>(s => s.ListItemSettingsAsync()))
                .FirstOrDefault(x => x.ProductId == id);
            if (!ReferenceEquals(_product, product))
            {
                return;
            }

            TracksExpiry = settings?.TracksExpiry ?? false;
            AlertDaysText = (settings?.ExpiryAlertDays ?? 30).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            ErrorPresenter.Show(ex);
        }

        // Runs after every completed load, including the reload after a save, so the editor
        // returns to a blank new packaging.
        Selected = null;
    }

    /// <summary>
    /// Validates in order: unit, factor, price. The first failure shows a warning and stops the
    /// save.
    /// </summary>
    private async Task SaveAsync()
    {
        var product = _product;
        if (product is null)
        {
            return;
        }

        if (Unit is null)
        {
            ErrorPresenter.Warn("اختر الوحدة (مثل كرتون).", "تنبيه");
            return;
        }

        // The factor may have up to four decimals and must be greater than 1: "12" and "1.5" pass,
        // while "1", "0" and "abc" are rejected.
        if (!Amount.TryParseAny(FactorText, out var factor, maxScale: 4) || factor <= 1)
        {
            ErrorPresenter.Warn("عدد الحبات في الوحدة يجب أن يكون أكبر من 1.", "تنبيه");
            return;
        }

        // The price only has to parse; no range check is done here.
        if (!Amount.TryParseAny(PriceText, out var price, maxScale: 4))
        {
            ErrorPresenter.Warn("السعر غير صالح.", "تنبيه");
            return;
        }

        var input = new PackagingInput(
            Unit.Id,
            factor,
            string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim(),
            price,
            IsActive);
        var pid = product.Id;
        // Null when no packaging is selected; otherwise the selected packaging's id goes to the
        // service with the input.
        var id = _selected?.Id;

        // RunAsync returns false when the call failed, and then the list is not reloaded and no
        // success message is shown.
        if (!await RunAsync(async () =>
                await AppHost.Run<CatalogService, Guid>(s => s.SavePackagingAsync(pid, id, input)), false))
        {
            return;
        }

        await LoadProductAsync();
        ErrorPresenter.Info("حُفظت وحدة التعبئة.", "دفتر الحسابات");
    }

    private async Task SaveExpiryAsync()
    {
        var product = _product;
        if (product is null)
        {
            return;
        }

        // Accepts non-negative whole numbers in invariant format: "0" and "45" pass, while "-1"
        // and "7.5" are rejected.
        if (!int.TryParse(AlertDaysText, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var days) || days < 0)
        {
            ErrorPresenter.Warn("مهلة التنبيه بالأيام غير صالحة.", "تنبيه");
            return;
        }

        var pid = product.Id;
        var input = new Ralrotix.Application.Grocery.GroceryItemSettingsInput(TracksExpiry, days);
        // The message afterwards depends on the TracksExpiry value that was just saved.
        if (!await RunAsync(async () => await AppHost.Run<Ralrotix.Application.Grocery.GroceryService>(
                s => s.SaveItemSettingsAsync(pid, input)), false))
        {
            return;
        }

        ErrorPresenter.Info(TracksExpiry ? "سيُطلب تاريخ الانتهاء عند استلام هذا الصنف." : "أُوقف تتبع الصلاحية لهذا الصنف.", "دفتر الحسابات");
    }
}

/// <summary>
/// Report page that loads every grocery report for the chosen From–To range in one pass.
/// </summary>
public sealed class GroceryReportsViewModel : PageViewModel
{
    public ObservableCollection<Ralrotix.Application.Grocery.DailySalesRow> Daily { get; } = new();

    public ObservableCollection<Ralrotix.Application.Grocery.ItemSalesRow> Items { get; } = new();

    public ObservableCollection<Ralrotix.Application.Grocery.PaymentMethodRow> Payments { get; } = new();

    public ObservableCollection<Ralrotix.Application.Grocery.CashierRow> Cashiers { get; } = new();

    public ObservableCollection<Ralrotix.Application.Grocery.StockRow> Stock { get; } = new();

    public ObservableCollection<Ralrotix.Application.Grocery.DamagedRow> Damaged { get; } = new();

    public ObservableCollection<Ralrotix.Application.Grocery.SupplierBalanceRow> Suppliers { get; } = new();

    public GroceryReportsViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
    }

    public override string Title => "تقارير البقالة";

    /// <summary>
    /// Both bounds start at today, so the first load covers the current day only.
    /// </summary>
    private DateTime? _from = DateTime.Today;

    public DateTime? From { get => _from; set => Set(ref _from, value); }

    private DateTime? _to = DateTime.Today;

    public DateTime? To { get => _to; set => Set(ref _to, value); }

    private string _profit = "";

    public string ProfitText { get => _profit; private set => Set(ref _profit, value); }

    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Each Fill clears the target collection and then adds the new rows. The service calls run one
    /// after another, and the stock and supplier-balance reports ignore the date range.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows)
        {
            target.Clear();
            foreach (var row in rows)
            {
                target.Add(row);
            }
        }

        Fill(Daily, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.DailySalesRow>>(s => s.DailySalesAsync(from, to)));
        Fill(Items, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.ItemSalesRow>>(s => s.SalesByItemAsync(from, to)));
        Fill(Payments, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.PaymentMethodRow>>(s => s.SalesByPaymentAsync(from, to)));
        Fill(Cashiers, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.CashierRow>>(s => s.SalesByCashierAsync(from, to)));
        Fill(Stock, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.StockRow>>(s => s.StockAsync()));
        Fill(Damaged, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.DamagedRow>>(s => s.DamagedAsync(from, to)));
        Fill(Suppliers, await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            IReadOnlyList<Ralrotix.Application.Grocery.SupplierBalanceRow>>(s => s.SupplierBalancesAsync()));

        var profit = await AppHost.Run<Ralrotix.Application.Grocery.GroceryReportService,
            Ralrotix.Application.Grocery.GrossProfitReport>(s => s.GrossProfitAsync(from, to));
        // Builds one summary line; the margin is printed with up to two decimals, so 12.345 shows
        // as 12.35%.
        ProfitText = $"صافي المبيعات {Display.Money(profit.NetSales)} · التكلفة {Display.Money(profit.NetCost)} · " +
                     $"الربح الإجمالي {Display.Money(profit.GrossProfit)} " +
                     $"({profit.Margin:0.##}%) · التالف {Display.Money(profit.Damaged)}";
    }, false);
}
