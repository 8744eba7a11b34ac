/*
 * Runs the point-of-sale page. It loads the warehouses, the current shift and the product
 * catalogue, then keeps a cart whose totals are recomputed through InvoiceTaxCalculator after
 * every change. Each command's can-execute predicate depends on shift state, cart contents and
 * _grand, the numeric grand total from the last recalculation. A sale sends a SalesInvoiceRequest
 * with the per-cart key _key, which is replaced only when the cart is reset, so a retried payment
 * on the same cart reuses it. After a sale the cart is cleared, the shift is refreshed and
 * products are reloaded. Held carts live only in memory and are cleared when the shift closes.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Pos;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>Point-of-sale screen: shift management, cash register, one-click sale, holds.</summary>
public sealed class PosViewModel : PageViewModel
{
    /// <summary>
    /// Shift as last returned by PosService; null when there is none or after closing, and HasShift
    /// also needs IsOpen to be true.
    /// </summary>
    private ShiftView? _shift;
    /// <summary>
    /// Numeric grand total behind the display strings; it is zero for an empty cart, an unparsable
    /// discount or a business error from the calculator, and CanPay requires it to be above zero.
    /// </summary>
    private decimal _grand;

    public PosViewModel(INavigator navigator) : base(navigator)
    {
        // OpenShiftAsync dereferences OpenWarehouse with !, relying on this predicate to require a
        // selected warehouse.
        OpenShiftCommand = new AsyncCommand(OpenShiftAsync, () => !HasShift && OpenWarehouse is not null);
        // Closing needs an empty cart, so unpaid lines are never dropped; held carts are confirmed
        // inside CloseShiftAsync.
        CloseShiftCommand = new AsyncCommand(CloseShiftAsync, () => HasShift && Cart.Count == 0);
        ReportCommand = new AsyncCommand(ReportAsync, () => HasShift);
        // A tile adds one unit with no packaging; Add merges it into an existing unpackaged line
        // for the same product.
        AddTileCommand = new RelayCommand(p => { if (p is PosTile t) Add(t.Product, 1); }, _ => HasShift);
        IncCommand = new RelayCommand(p => { if (p is CartLine l) { l.Quantity += 1; Recalculate(); } });
        // At quantity 1 the line is removed instead of decremented, so every line keeps a positive
        // quantity.
        DecCommand = new RelayCommand(p =>
        {
            if (p is not CartLine l) return;
            if (l.Quantity <= 1)
                Cart.Remove(l);
            else
                l.Quantity -= 1;
            Recalculate();
        });
        RemoveCommand = new RelayCommand(p => { if (p is CartLine l) { Cart.Remove(l); Recalculate(); } });
        // A line passed as parameter wins; otherwise the selected line is edited.
        QtyCommand = new RelayCommand(p => EditQuantity(p as CartLine ?? SelectedLine), _ => Cart.Count > 0);
        ClearCommand = new RelayCommand(() =>
        {
            if (Cart.Count > 0 && ErrorPresenter.Confirm("تفريغ السلة؟", "تأكيد"))
                ResetCart();
        }, () => Cart.Count > 0);
        HoldCommand = new RelayCommand(Hold, () => Cart.Count > 0);
        ResumeCommand = new RelayCommand(p => { if (p is HeldCart h) Resume(h); });
        // The three payment commands share PayAsync and differ only in the settlement type offered
        // to the payment dialog.
        PayCashCommand = new AsyncCommand(() => PayAsync(SettlementType.Cash), CanPay);
        PayCardCommand = new AsyncCommand(() => PayAsync(SettlementType.Card), CanPay);
        PayMixedCommand = new AsyncCommand(() => PayAsync(SettlementType.Mixed), CanPay);
        CashInCommand = new AsyncCommand(() => CashMoveAsync(CashMovementDirection.In), () => HasShift);
        CashOutCommand = new AsyncCommand(() => CashMoveAsync(CashMovementDirection.Out), () => HasShift);
        // CartCount and IsCartEmpty are computed from Cart, so they must be re-announced on every
        // add, remove or clear.
        Cart.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CartCount));
            OnPropertyChanged(nameof(IsCartEmpty));
        };
    }

    public override string Title => "نقطة البيع";
    public ObservableCollection<PosTile> Tiles { get; } = [];
    public ObservableCollection<CartLine> Cart { get; } = [];
    public ObservableCollection<CategoryFilter> Categories { get; } = [];
    public ObservableCollection<HeldCart> Held { get; } = [];
    public ObservableCollection<WarehouseView> Warehouses { get; } = [];

    public AsyncCommand OpenShiftCommand { get; }
    public AsyncCommand CloseShiftCommand { get; }
    public AsyncCommand ReportCommand { get; }
    public RelayCommand AddTileCommand { get; }
    public RelayCommand IncCommand { get; }
    public RelayCommand DecCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand QtyCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand HoldCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public AsyncCommand PayCashCommand { get; }
    public AsyncCommand PayCardCommand { get; }
    public AsyncCommand PayMixedCommand { get; }
    public AsyncCommand CashInCommand { get; }
    public AsyncCommand CashOutCommand { get; }

    /// <summary>
    /// A shift object that is no longer open still counts as no shift.
    /// </summary>
    public bool HasShift => _shift is { IsOpen: true };
    public bool NoShift => !HasShift;
    public string ShiftInfo => _shift is null ? ""
        : $"الوردية {_shift.Number} · {_shift.UserName} · منذ {_shift.OpenedAt.ToLocalTime():HH:mm} · العهدة {Display.Money(_shift.OpeningFloat)}";
    /// <summary>
    /// Read at call time; PayAsync checks it again before posting a discount.
    /// </summary>
    public bool CanDiscount => Session.Can("sales.discount");

    /// <summary>True = automatically preview the receipt after every completed sale.</summary>
    public bool AutoPrint
    {
        // Each assignment is written to settings and saved at once.
        get => App.Settings.PosAutoPrint;
        set { App.Settings.PosAutoPrint = value; App.Settings.Save(); OnPropertyChanged(nameof(AutoPrint)); }
    }
    public int CartCount => Cart.Count;
    public bool IsCartEmpty => Cart.Count == 0;
    public bool HasHeld => Held.Count > 0;
    public string HeldText => $"المعلّقة ({Held.Count})";

    // ---- Shift launcher fields ----
    private WarehouseView? _openWarehouse;
    public WarehouseView? OpenWarehouse { get => _openWarehouse; set => Set(ref _openWarehouse, value); }
    private string _openingFloat = "0";
    public string OpeningFloat { get => _openingFloat; set => Set(ref _openingFloat, value); }

    // ---- Search & cart ----
    private List<ProductView> _all = [];
    /// <summary>
    /// Tiles keyed by product id; kept across reloads so already-fetched images survive, while
    /// Tiles holds the filtered subset shown.
    /// </summary>
    private readonly Dictionary<Guid, PosTile> _tiles = [];
    private string _scan = "";
    public string Scan
    {
        get => _scan;
        // Each edit of the scan text refilters the tiles live.
        set { if (Set(ref _scan, value)) { FilterTiles(); OnPropertyChanged(nameof(IsScanEmpty)); } }
    }
    public bool IsScanEmpty => _scan.Length == 0;
    public bool IsCustomerEmpty => _customer.Length == 0;
    private string _discount = "";
    /// <summary>
    /// Kept as raw text; Recalculate parses it, and unparsable text zeroes all totals.
    /// </summary>
    public string Discount { get => _discount; set { if (Set(ref _discount, value)) Recalculate(); } }
    private string _customer = "";
    public string Customer { get => _customer; set { if (Set(ref _customer, value)) OnPropertyChanged(nameof(IsCustomerEmpty)); } }
    private string _subtotal = "0.00";
    public string Subtotal { get => _subtotal; private set => Set(ref _subtotal, value); }
    private string _discountTotal = "0.00";
    public string DiscountTotal { get => _discountTotal; private set => Set(ref _discountTotal, value); }
    private string _tax = "0.00";
    public string Tax { get => _tax; private set => Set(ref _tax, value); }
    private string _total = "0.00";
    public string Total { get => _total; private set => Set(ref _total, value); }
    private CartLine? _selectedLine;
    public CartLine? SelectedLine { get => _selectedLine; set => Set(ref _selectedLine, value); }

    public sealed record CategoryFilter(Guid? Id, string Name);

    private CategoryFilter? _category;
    public CategoryFilter? Category { get => _category; set { if (Set(ref _category, value)) FilterTiles(); } }

    /// <summary>
    /// An unpaid cart takes precedence over held orders in the warning; null means nothing would be
    /// lost.
    /// </summary>
    public override string? UnsavedChangesWarning => Cart.Count > 0
        ? "في السلة أصناف لم تُدفع."
        : Held.Count > 0 ? "توجد طلبات معلّقة ستُفقد عند الإغلاق." : null;

    /// <summary>
    /// Numbers held carts; it only grows and is not reset when the shift closes.
    /// </summary>
    private int _holdNo;
    /// <summary>
    /// One key per cart: set here, renewed in ResetCart, and sent with the sale request.
    /// </summary>
    private string _key = NewKey();

    /// <summary>
    /// IsBusy is included so payment is not offered while another operation is running.
    /// </summary>
    private bool CanPay() => HasShift && Cart.Count > 0 && _grand > 0 && !IsBusy;

    // ------------------------------------------------------------------ load

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Warehouses load first so the shift launcher has a default, then the shift, then the
        // products.
        Warehouses.Clear();
        foreach (var w in await AppHost.Run((CatalogService s) => s.ListWarehousesAsync()))
            Warehouses.Add(w);
        // ??= keeps a warehouse already chosen on an earlier load.
        OpenWarehouse ??= Warehouses.FirstOrDefault();

        _shift = await AppHost.Run((PosService s) => s.GetCurrentAsync());
        RaiseShift();
        await LoadProductsAsync();
    });

    private async Task LoadProductsAsync()
    {
        _all = (await AppHost.Run((CatalogService s) => s.ListProductsAsync(false))).ToList();
        // The selected category id is remembered so the rebuilt list can keep it; if it is gone,
        // the all-products entry at index 0 is used.
        var keep = Category?.Id;
        Categories.Clear();
        Categories.Add(new CategoryFilter(null, "الكل"));
        foreach (var g in _all.Where(p => p.CategoryId is not null)
                     .GroupBy(p => (p.CategoryId, p.CategoryName)).OrderBy(g => g.Key.CategoryName))
            Categories.Add(new CategoryFilter(g.Key.CategoryId, g.Key.CategoryName ?? ""));
        // Assigning the backing field skips the setter's FilterTiles, which would run before the
        // tiles are rebuilt; the change is announced manually instead.
        _category = Categories.FirstOrDefault(c => c.Id == keep) ?? Categories[0];
        OnPropertyChanged(nameof(Category));

        // Images are snapshotted by id before clearing, so rebuilt tiles keep them and
        // LoadImagesAsync skips them through HasImage.
        var images = _tiles.ToDictionary(t => t.Key, t => t.Value.Image);
        _tiles.Clear();
        foreach (var p in _all)
            _tiles[p.Id] = new PosTile(p) { Image = images.GetValueOrDefault(p.Id) };
        FilterTiles();
        // The task is discarded; LoadImagesAsync catches and logs its own exceptions.
        _ = LoadImagesAsync();
    }

    /// <summary>Loads product images in the background. Fire-and-forget: a failure costs the tile
    /// its logo, never the sale.</summary>
    private async Task LoadImagesAsync()
    {
        try
        {
            var ids = await AppHost.Run((CatalogService s) => s.ListProductIdsWithImageAsync());
            // Images are fetched one at a time for at most the first 500 ids.
            foreach (var id in ids.Take(500))
            {
                // Ids without a tile, or whose tile already has an image, cost no request.
                if (!_tiles.TryGetValue(id, out var tile) || tile.HasImage) continue;
                tile.Image = await AppHost.Run((CatalogService s) => s.GetProductImageAsync(id));
            }
        }
        catch (Exception ex)
        {
            FileLog.Error("POS images", ex);
        }
    }

    private void FilterTiles()
    {
        Tiles.Clear();
        // Any quantity prefix that SplitQuantity recognises is dropped here; only the term filters
        // tiles.
        var (_, term) = ProductSearch.SplitQuantity(Scan);
        // A search returns at most 120 matches; an empty term uses the whole catalogue.
        var pool = term.Length > 0 ? ProductSearch.Search(_all, term, 120) : _all;
        IEnumerable<ProductView> src = pool;
        // The category filter applies only when nothing is typed, so a search spans all
        // categories.
        if (Category?.Id is Guid cid && term.Length == 0) src = src.Where(p => p.CategoryId == cid);
        // At most 240 tiles are shown; products without a tile are skipped.
        foreach (var p in src.Take(240))
            if (_tiles.TryGetValue(p.Id, out var tile)) Tiles.Add(tile);
    }

    /// <summary>Enter in the scan box: exact barcode/code adds one unit, `x barcode` adds N.</summary>
    public void SubmitScan()
    {
        if (!HasShift) { ErrorPresenter.Warn("افتح وردية أولاً."); return; }
        var (qty, query) = ProductSearch.SplitQuantity(Scan);
        if (query.Length == 0) return;
        // A packaging barcode adds that packaging (e.g. the carton barcode → one carton).
        foreach (var product in _all)
        {
            // Packaging barcodes are tried first, active packagings only and with exact ordinal
            // comparison; the first product in _all order that matches wins.
            var pkg = product.Packagings?.FirstOrDefault(x => x.IsActive
                && string.Equals(x.Barcode, query, StringComparison.Ordinal));
            if (pkg is not null)
            {
                Add(product, qty, pkg);
                Scan = "";
                return;
            }
        }
        // Next comes an exact product code; failing that, a filter narrowed to a single tile
        // counts as the match.
        var exact = ProductSearch.ExactCode(_all, query)
                    ?? (Tiles.Count == 1 ? Tiles[0].Product : null);
        if (exact is null)
        {
            // With several matching tiles nothing is added and the scan text stays, leaving the
            // cashier to pick one; the warning appears only when no tile matches.
            if (Tiles.Count == 0) ErrorPresenter.Warn($"لا يوجد صنف بالرمز أو الباركود «{query}».");
            return;
        }
        Add(exact, qty);
        Scan = "";
    }

    private void Add(ProductView p, decimal qty, PackagingView? packaging = null)
    {
        // Lines merge on product and packaging id together: scanning a unit barcode twice and then
        // a carton barcode yields a unit line of 2 and a carton line of 1.
        var line = Cart.FirstOrDefault(l => l.Product.Id == p.Id && l.Packaging?.Id == packaging?.Id);
        if (line is null)
        {
            line = new CartLine(p, packaging) { Quantity = qty };
            Cart.Add(line);
        }
        else
        {
            line.Quantity += qty;
        }
        // Selecting the touched line lets QtyCommand act on it without a parameter.
        SelectedLine = line;
        Recalculate();
    }

    private void EditQuantity(CartLine? line)
    {
        if (line is null) return;
        var dlg = PromptWindow.Ask("الكمية", $"كمية «{line.Name}»", "الكمية *", numeric: true);
        if (dlg is null) return;
        if (!Amount.TryParseAny(dlg.Text, out var q, 4) || q <= 0)
        {
            ErrorPresenter.Warn("كمية غير صالحة.");
            return;
        }
        line.Quantity = q;
        Recalculate();
    }

    private void Recalculate()
    {
        // Empty cart or unparsable discount: every total shows 0.00, line amounts are blanked and
        // _grand becomes 0, which disables payment.
        if (Cart.Count == 0 || !Amount.TryParse(Discount, out var discount))
        {
            Total = DiscountTotal = Tax = Subtotal = "0.00";
            _grand = 0;
            foreach (var l in Cart) { l.Net = l.Total = ""; }
            return;
        }
        try
        {
            // The same engine that posts: previewed totals equal posted totals, and the
            // invoice-level discount is apportioned (and tax recomputed) per line.
            var inputs = Cart.Select((l, i) => new InvoiceLineInput(i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                l.Quantity, l.Price, 0, l.Product.TaxCategory, l.Product.TaxRate, l.Product.PriceIncludesTax)).ToList();
            var t = InvoiceTaxCalculator.Calculate(inputs, discount);
            for (var i = 0; i < Cart.Count; i++)
            {
                Cart[i].Total = Display.Money(t.Lines[i].TotalAmount);
                Cart[i].Net = Display.Money(t.Lines[i].NetAmount);
            }
            Subtotal = Display.Money(t.TotalGross);
            DiscountTotal = Display.Money(t.TotalDiscount);
            Tax = Display.Money(t.TotalTax);
            Total = Display.Money(t.GrandTotal);
            _grand = t.GrandTotal;
        }
        catch (Exception ex) when (ErrorPresenter.IsBusinessError(ex)) { Total = "—"; _grand = 0; }
    }

    // ------------------------------------------------------------------ sale

    private async Task PayAsync(SettlementType method)
    {
        // Discount text and discount permission are checked again at payment, because the cart
        // could be built before either changed.
        if (!Amount.TryParse(Discount, out var discount))
        {
            ErrorPresenter.Warn("الخصم غير صالح.");
            return;
        }
        if (discount > 0 && !CanDiscount)
        {
            ErrorPresenter.Warn("الخصم يتطلب صلاحية «خصم المبيعات».");
            return;
        }

        // Stock warning: lines asking for more than is on hand are listed, and the cashier
        // decides whether to go on with the sale.
        var afs = (from l in Cart.Where(x => x.Product.IsStock)
                   group l by l.Product.Id into g
                   let first = g.First()
                   let needed = g.Sum(x => x.BaseQuantity)
                   where needed > first.Product.QuantityOnHand
                   select $"• {first.Product.NameAr}: المطلوب {needed:0.###} والمتوفر {first.Product.QuantityOnHand:0.###}").ToList();
        if (afs.Count > 0 && !ErrorPresenter.ConfirmDanger(
                string.Concat("الكمية أكبر من المتوفر:\n\n", string.Join("\n", afs), "\n\nمتابعة البيع؟"), "تحذير: المخزون"))
            return;

        // Cash/Mixed: ask how much the customer handed over before committing the sale.
        var pay = PosPaymentWindow.Ask(_grand, method);
        if (pay is null) return;

        // CanPay requires HasShift, so _shift is set here.
        var shift = _shift!;
        var customerAccount = string.IsNullOrWhiteSpace(Customer) ? null : Customer.Trim();
        DocumentPostResult? result;
        // Blank customer text becomes null and other text is trimmed; a card amount is sent only
        // for a Mixed settlement.
        var request = new SalesInvoiceRequest(
            SalesInvoiceKind.Simplified, DateOnly.FromDateTime(DateTime.Today), null,
            pay.Settlement, shift.WarehouseId,
            Cart.Select(l => new DocumentLineRequest(l.Product.Id, l.Quantity, l.Price,
                0, null, l.Packaging?.Id, null)).ToList(),
            _key, discount, null, null, customerAccount, null, null, shift.Id,
            pay.Settlement == SettlementType.Mixed ? pay.CardAmount : null);
        result = null;
        // RunAsync returns false on failure; the cart and _key are kept, so a retry sends the same
        // key.
        if (!await RunAsync(async () => result = await AppHost.Run((SalesService s) => s.CreateAndPostAsync(request))))
            return;

        await EInvoicingBackground.AfterPostAsync(); // drain pending e-invoices in the background

        // A change line is shown only when the customer overpaid.
        var change = pay.Change > 0 ? $"\nالباقي للعميل: {Display.Money(pay.Change)} ريال" : "";
        // The cart resets, then the shift totals refresh and products reload so stock counters
        // match the posted sale.
        ResetCart();
        await RefreshShiftAsync();
        // Refresh tiles: stock counters move and a new product may have arrived.
        await LoadProductsAsync();

        // When auto-print is on the receipt preview opens directly; otherwise the cashier is asked
        // first.
        if (App.Settings.PosAutoPrint)
            InvoicePrinter.Preview(InvoiceMode.Sales, result!.Id);
        else if (ErrorPresenter.Confirm(
                     $"تم البيع — الفاتورة {result!.Number}\nالإجمالي {Display.Money(result.GrandTotal)} ريال{change}" +
                     "\n\nطباعة الإيصال؟", "تم البيع"))
            InvoicePrinter.Preview(InvoiceMode.Sales, result!.Id);
    }

    private void ResetCart()
    {
        Cart.Clear();
        // The backing field is set directly so Recalculate runs once, at the end, instead of from
        // the Discount setter as well.
        _discount = "";
        OnPropertyChanged(nameof(Discount));
        Customer = "";
        _key = NewKey();
        Recalculate();
    }

    private static string NewKey() => $"pos:{Guid.NewGuid():N}";

    /// <summary>
    /// A hold snapshots product, quantity and packaging per line, plus the discount and customer
    /// text; the label uses the current Total string.
    /// </summary>
    private void Hold()
    {
        _holdNo++;
        var label = string.IsNullOrWhiteSpace(Customer) ? $"{Cart.Count} صنف · {Total}" : $"{Customer.Trim()} · {Total}";
        Held.Add(new HeldCart(_holdNo, DateTime.Now, label,
            Cart.Select(l => ((ProductView)l.Product, l.Quantity, l.Packaging)).ToList(), Discount, Customer));
        ResetCart();
        OnPropertyChanged(nameof(HasHeld));
        OnPropertyChanged(nameof(HeldText));
    }

    private void Resume(HeldCart h)
    {
        // A non-empty cart is held first, after confirmation, so resuming never discards it.
        if (Cart.Count > 0)
        {
            if (!ErrorPresenter.Confirm("في السلة أصناف حالياً. تعليقها واستعادة الطلب المختار؟", "تأكيد"))
                return;
            Hold();
        }
        // The held entry is removed before its lines are re-added, so it cannot be resumed twice.
        Held.Remove(h);
        foreach (var (product, qty, pkg) in h.Lines)
            Add(_all.FirstOrDefault(x => x.Id == product.Id) ?? product, qty, pkg);
        // Assigning through the property triggers Recalculate with the restored discount.
        Discount = h.Discount;
        Customer = h.Customer;
        OnPropertyChanged(nameof(HasHeld));
        OnPropertyChanged(nameof(HeldText));
    }

    // ------------------------------------------------------------------ shift

    private async Task OpenShiftAsync()
    {
        // The opening float must parse and be non-negative; zero is accepted.
        if (!Amount.TryParse(OpeningFloat, out var opening) || opening < 0)
        {
            ErrorPresenter.Warn("أدخل العهدة الافتتاحية (رقم).");
            return;
        }
        var wh = OpenWarehouse!.Id;
        ShiftView? shift = null;
        // _shift changes only when opening succeeds.
        if (!await RunAsync(async () => shift = await AppHost.Run((PosService s) => s.OpenAsync(wh, opening))))
            return;
        _shift = shift;
        RaiseShift();
    }

    private async Task RefreshShiftAsync()
    {
        // A failed refresh is logged and the previous _shift is kept; change notifications are
        // raised either way.
        try { _shift = await AppHost.Run((PosService s) => s.GetCurrentAsync()); }
        catch (Exception ex) { FileLog.Error("POS shift refresh", ex); }
        RaiseShift();
    }

    /// <summary>X report of the open shift, before closing.</summary>
    private async Task ReportAsync()
    {
        // Refreshing first means the X report shows current totals; if no shift comes back,
        // nothing is previewed.
        await RefreshShiftAsync();
        if (_shift is { } shift)
            ShiftReportPrinter.Preview(shift, "تقرير الوردية (X) — قبل الإغلاق");
    }

    private async Task CloseShiftAsync()
    {
        if (Held.Count > 0 && !ErrorPresenter.Confirm(
                $"توجد {Held.Count} طلبات معلّقة ستُحذف عند إغلاق الوردية. متابعة؟", "تأكيد")) return;
        // Refreshing gives the prompt current sales and invoice figures.
        await RefreshShiftAsync();
        if (_shift is not { } shift) return;
        var dlg = PromptWindow.Ask("إغلاق الوردية",
            $"عُدّ النقد الموجود في الدرج وأدخله.\nالمتوقع حسب النظام يظهر بعد الإغلاق في التقرير.\nالمبيعات: {Display.Money(shift.Totals.TotalSales)} · الفواتير: {shift.Totals.InvoiceCount}",
            "النقد المعدود في الدرج *", numeric: true);
        if (dlg is null) return;
        // A counted amount of zero is accepted; negative or unparsable input is rejected.
        if (!Amount.TryParse(dlg.Text, out var counted) || counted < 0)
        {
            ErrorPresenter.Warn("أدخل مبلغاً صحيحاً.");
            return;
        }
        ShiftView? closed = null;
        var id = shift.Id;
        if (!await RunAsync(async () => closed = await AppHost.Run((PosService s) => s.CloseAsync(id, counted, null))))
            return;
        // After a successful close the shift and all held carts are dropped, and RaiseShift
        // updates both.
        _shift = null;
        Held.Clear();
        RaiseShift();
        // A missing Difference counts as zero; a negative one such as -20 is shown as a shortage
        // of 20, a positive one as a surplus.
        var diff = closed!.Difference.GetValueOrDefault();
        ErrorPresenter.Info(
            $"أُغلقت الوردية {closed.Number}.\nالمتوقع: {Display.Money(closed.ExpectedCash)}\n" +
            $"المعدود: {Display.Money(counted)}\n" +
            (diff == 0 ? "لا يوجد فرق." :
             diff > 0 ? $"زيادة: {Display.Money(diff)} (رُحّلت)" : $"عجز: {Display.Money(-diff)} (رُحّل)"),
            "ellalin المحاسبي");
        ShiftReportPrinter.Preview(closed, "تقرير إغلاق الوردية (Z)");
    }

    private async Task CashMoveAsync(CashMovementDirection direction)
    {
        if (_shift is not { } shift) return;
        var title = direction == CashMovementDirection.In ? "إدخال نقد للدرج" : "إخراج نقد من الدرج";
        var amount = PromptWindow.Ask(title,
            direction == CashMovementDirection.In ? "مثل: فكة من الخزينة." : "مثل: توريد للخزينة أو إيداع بنكي. لا يتجاوز النقد المتوقع في الدرج.",
            "المبلغ *", numeric: true);
        if (amount is null) return;
        // The amount must be strictly positive; the direction alone decides whether cash goes in
        // or out.
        if (!Amount.TryParse(amount.Text, out var money) || money <= 0)
        {
            ErrorPresenter.Warn("أدخل مبلغاً صحيحاً.");
            return;
        }
        var reason = PromptWindow.Ask(title, $"المبلغ: {Display.Money(money)} ريال", "السبب *", numeric: false);
        // The reason is required; a blank or cancelled prompt ends the operation without a
        // message.
        if (reason is null || string.IsNullOrWhiteSpace(reason.Text)) return;
        var id = shift.Id;
        var text = reason.Text.Trim();
        if (!await RunAsync(async () => await AppHost.Run((PosService s) => s.AddCashMovementAsync(id, direction, money, text))))
            return;
        // Refreshing makes later prompts and reports reflect this movement.
        await RefreshShiftAsync();
        ErrorPresenter.Info($"سُجّل {(direction == CashMovementDirection.In ? "إدخال" : "إخراج")} {Display.Money(money)} ريال في درج الوردية {shift.Number}.",
            "ellalin المحاسبي");
    }

    /// <summary>
    /// The held-cart properties are included because closing the shift clears Held.
    /// </summary>
    private void RaiseShift()
    {
        OnPropertyChanged(nameof(HasShift));
        OnPropertyChanged(nameof(NoShift));
        OnPropertyChanged(nameof(ShiftInfo));
        OnPropertyChanged(nameof(HasHeld));
        OnPropertyChanged(nameof(HeldText));
    }
}
