/*
 * Runs the food-service cashier screen. It loads the branches, the open shift and the branch menu,
 * then filters menu tiles by category and search text. Taps on tiles, lines and buttons become
 * calls on the order, menu and catalog services, and most order replies go through Apply, which
 * swaps in the returned order snapshot, rebuilds the line rows, syncs table and service, and
 * raises the dependent properties. The current order, table, shift and payment key are shared
 * fields that the handlers read and replace; the payment key changes with the order and after a
 * successful checkout.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// The food-service cashier: takes takeaway, dine-in and delivery orders, sends them to the
/// kitchen and takes payment on the open shift.
/// </summary>
public sealed class FsCashierViewModel : PageViewModel
{
    /// <summary>
    /// Currently served branch; set directly by LoadAsync or through the Branch setter, which also
    /// resets the order and reloads the menu.
    /// </summary>
    private BranchSettingsView? _branch;
    private ShiftView? _shift;
    /// <summary>
    /// Latest order snapshot from the service; null means nothing has been created yet for the next
    /// sale.
    /// </summary>
    private OrderView? _order;
    /// <summary>
    /// Table of a dine-in order; Apply can build one from the order when none matches the order's
    /// table.
    /// </summary>
    private TableStatusView? _table;
    private FsCategoryChip? _category;
    private FsLineRow? _selected;
    private string? _info;
    private bool _paymentFailed;
    /// <summary>
    /// Menu items of the current branch in service order; Filter walks this list to decide which
    /// tiles show.
    /// </summary>
    private readonly List<MenuItemView> _menu = new();
    /// <summary>
    /// Tiles keyed by product id, kept across menu reloads so bound tiles and fetched images
    /// survive a refresh.
    /// </summary>
    private readonly Dictionary<Guid, FsTile> _tiles = new();
    private IReadOnlyList<ModifierGroupView> _groups = Array.Empty<ModifierGroupView>();
    private ServiceType _service = ServiceType.Takeaway;
    private string _search = "";
    private string _openingFloat = "0";

    /// <summary>
    /// Builds keys such as "pay-" followed by the 32 hex digits of a new Guid in "N" format.
    /// </summary>
    private static string NewKey(string prefix) => $"{prefix}-{Guid.NewGuid():N}";
    /// <summary>
    /// Key sent with each checkout request; it is renewed for a new order, for a different order in
    /// Apply, and after a successful payment, but kept after a failed one.
    /// </summary>
    private string _payKey = NewKey("pay");

    public ObservableCollection<BranchSettingsView> Branches { get; } = new();
    public ObservableCollection<FsCategoryChip> Categories { get; } = new();
    public ObservableCollection<FsTile> Tiles { get; } = new();
    public ObservableCollection<FsLineRow> Lines { get; } = new();

    /// <summary>
    /// Each command's CanExecute mirrors the state its handler needs; PayCommand, for example,
    /// needs an open order with a remaining amount above zero, the sell permission, an open shift
    /// and no running work.
    /// </summary>
    public FsCashierViewModel(INavigator navigator) : base(navigator)
    {
        SetServiceCommand = new RelayCommand(p => SetServiceAsync(p as string));
        ChooseTableCommand = new AsyncCommand(ChooseTableAsync, () => TablesEnabled && !IsBusy);
        AddTileCommand = new AsyncCommand(p => AddTileAsync(p as FsTile), _ => !IsBusy && IsConfigured);
        IncCommand = new AsyncCommand(p => ChangeQtyAsync(p as FsLineRow, 1), _ => !IsBusy);
        DecCommand = new AsyncCommand(p => ChangeQtyAsync(p as FsLineRow, -1), _ => !IsBusy);
        EditLineCommand = new AsyncCommand(p => EditLineAsync(p as FsLineRow), _ => !IsBusy);
        CancelLineCommand = new AsyncCommand(p => CancelLineAsync(p as FsLineRow), _ => !IsBusy);
        DiscountCommand = new AsyncCommand(DiscountAsync, () => _order is { Status: OrderStatus.Open } && CanDiscount);
        SendCommand = new AsyncCommand(SendAsync, () => _order is { HasUnsent: true } && !IsBusy);
        PayCommand = new AsyncCommand(PayAsync, () => _order is { Status: OrderStatus.Open, Remaining: > 0 } && CanPay && HasShift && !IsBusy);
        NewOrderCommand = new RelayCommand(() => NewOrder());
        OpenOrdersCommand = new AsyncCommand(OpenOrdersAsync);
        CancelOrderCommand = new AsyncCommand(CancelOrderAsync, () => _order is { Status: OrderStatus.Open });
        OpenShiftCommand = new AsyncCommand(OpenShiftAsync, () => !HasShift);
        CloseShiftCommand = new AsyncCommand(CloseShiftAsync, () => HasShift && Session.Can("pos.shift_close"));
        CashInCommand = new AsyncCommand(() => CashMoveAsync(true), () => HasShift);
        CashOutCommand = new AsyncCommand(() => CashMoveAsync(false), () => HasShift);
        PickupBoardCommand = new RelayCommand(() => { if (_branch is { } b) FsDialogs.ShowPickupBoard(b.BranchId); });
        CustomerDisplayCommand = new RelayCommand(() => { FsDialogs.ShowCustomerDisplay(); UpdateCustomerDisplay(); });
        RefreshCommand = new AsyncCommand(LoadAsync);
        ToggleAvailableCommand = new AsyncCommand(p => ToggleAvailableAsync(p as FsTile), _ => Session.Can("fs.menu") || Session.Can("fs.kitchen"));
        SetupCommand = new RelayCommand(() => Navigator.NavigateTo("fs-setup"));
        MenuCommand = new RelayCommand(() => Navigator.NavigateTo("fs-menu"));
    }

    public override string Title => "الكاشير";

    /// <summary>
    /// True only when the branch is configured and its menu came back empty, so an unconfigured
    /// branch does not show the empty-menu state.
    /// </summary>
    public bool MenuEmpty => IsConfigured && _menu.Count == 0;
    public RelayCommand MenuCommand { get; }

    // ---------------- the branch ----------------

    public BranchSettingsView? Branch
    {
        get => _branch;
        set
        {
            // Set returns false when the value did not change, so choosing the same branch again,
            // or clearing it, skips the save and the order reset.
            if (!Set(ref _branch, value) || value is null) return;
            App.Settings.FsBranchId = value.BranchId;
            App.Settings.Save();

            // A different branch is a different menu, kitchen, and till.
            NewOrder();
            // Fire-and-forget; the menu reload runs through RunAsync while the setter returns.
            _ = LoadMenuAsync();
            RaiseBranch();
        }
    }

    private void RaiseBranch()
    {
        // Every property here is derived from _branch, so all of them are raised whenever the
        // branch changes.
        foreach (var p in new[] { nameof(IsConfigured), nameof(NotConfigured), nameof(TablesEnabled), nameof(DeliveryEnabled), nameof(KitchenEnabled), nameof(ActivityText) })
            OnPropertyChanged(p);
    }

    public bool IsConfigured => _branch?.Configured == true;
    public bool NotConfigured => _branch is not null && !_branch.Configured;
    public bool TablesEnabled => _branch?.TablesEnabled == true;
    public bool DeliveryEnabled => _branch?.DeliveryEnabled == true;
    public bool KitchenEnabled => _branch?.KitchenEnabled == true;

    /// <summary>
    /// Any business type not listed falls into the last label.
    /// </summary>
    public string ActivityText => _branch is null ? "" : _branch.BusinessType switch
    {
        BusinessType.Restaurant => "مطعم",
        BusinessType.Cafe => "كافيه",
        BusinessType.Bakery => "مخبز وحلويات",
        _ => "عربة طعام",
    };

    /// Auto-print the kitchen ticket on send.
    public bool AutoPrintTickets
    {
        get => App.Settings.FsPrintTickets;
        set { App.Settings.FsPrintTickets = value; App.Settings.Save(); OnPropertyChanged(); }
    }

    /// Print the customer receipt right after a payment.
    public bool AutoPrintReceipt
    {
        get => App.Settings.PosAutoPrint;
        set { App.Settings.PosAutoPrint = value; App.Settings.Save(); OnPropertyChanged(); }
    }

    public bool CanPay => Session.Can("pos.sell");
    public bool CanDiscount => Session.Can("pos.discount");

    // ---------------- shift ----------------

    public bool HasShift => _shift is { IsOpen: true };
    public bool NoShift => !HasShift;
    public string OpeningFloat { get => _openingFloat; set => Set(ref _openingFloat, value); }

    /// <summary>
    /// The opened time is converted to local time before being formatted as hours and minutes.
    /// </summary>
    public string ShiftInfo => _shift is null
        ? "لا توجد وردية مفتوحة — الدفع يتطلب وردية"
        : $"الوردية {_shift.Number} · منذ {_shift.OpenedAt.ToLocalTime():HH:mm} · المتوقع في الدرج {Display.Money(_shift.ExpectedCash)}";

    // ---------------- service + table ----------------

    public bool IsDineIn => _service == ServiceType.DineIn;
    public bool IsTakeaway => _service == ServiceType.Takeaway;
    public bool IsDelivery => _service == ServiceType.Delivery;

    public string TableText => _table is null ? "اختيار الطاولة" : "الطاولة: " + _table.Name;

    // ---------------- search + categories + tiles ----------------

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) { OnPropertyChanged(nameof(IsSearchEmpty)); Filter(); } }
    }

    public bool IsSearchEmpty => string.IsNullOrEmpty(_search);

    public FsCategoryChip? Category
    {
        get => _category;
        // Keeps exactly one chip highlighted, the one equal to the new value, before refiltering
        // the tiles.
        set { if (!Set(ref _category, value)) return; foreach (var c in Categories) c.IsSelected = c == value; Filter(); }
    }

    // ---------------- the order ----------------

    public FsLineRow? SelectedLine { get => _selected; set => Set(ref _selected, value); }

    public bool HasOrder => _order is not null;
    public bool IsOrderEmpty => Lines.Count == 0;

    public string OrderTitle => _order is null
        ? "طلب جديد"
        : $"{_order.Number} · {_order.ServiceText}{(_order.TableName is null ? "" : " · " + _order.TableName)} · استلام {_order.PickupNumber}";

    public string StageText => _order?.StageText ?? "طلب جديد";

    /// <summary>
    /// A null order also maps to "open", as does any stage not listed.
    /// </summary>
    public string StageKey => _order?.Stage switch
    {
        OrderStage.Sent => "sent",
        OrderStage.Ready => "ready",
        OrderStage.Paid => "paid",
        OrderStage.Cancelled => "cancelled",
        _ => "open"
    };

    public string Subtotal => Display.Money(_order?.Subtotal ?? 0);
    public string Discount => Display.Money(_order?.Discount ?? 0);
    public string Total => Display.Money(_order?.Total ?? 0);
    /// <summary>
    /// Takes 15/115 of the total rounded to two places; a total of 115.00 gives 15.00, and no order
    /// gives 0.
    /// </summary>
    public string TaxIncluded => Display.Money(Math.Round((_order?.Total ?? 0) * 15m / 115m, 2));

    public string PaidText =>
        _order is { Invoiced: > 0 } o
            ? "مدفوع " + Display.Money(o.Invoiced) + " · المتبقي " + Display.Money(o.Remaining)
            : "";

    public bool HasPaid => _order is { Invoiced: > 0 };

    /// <summary>
    /// The close-and-pay label is used only for an order paid on close that has already left the
    /// open stage.
    /// </summary>
    public string PayButtonText =>
        _order is { PayTiming: PayTiming.OnClose } && _order.Stage != OrderStage.Open
            ? "إقفال الطاولة والدفع" : "الدفع";

    public string SendButtonText => KitchenEnabled ? "إرسال للتحضير" : "تأكيد الطلب";

    /// <summary>
    /// Setting Info also raises HasInfo, since that flag is computed from the same field.
    /// </summary>
    public string? Info { get => _info; private set { Set(ref _info, value); OnPropertyChanged(nameof(HasInfo)); } }
    public bool HasInfo => !string.IsNullOrEmpty(_info);
    public bool PaymentFailed { get => _paymentFailed; private set => Set(ref _paymentFailed, value); }

    // ---------------- commands ----------------

    public RelayCommand SetServiceCommand { get; }
    public AsyncCommand ChooseTableCommand { get; }
    public AsyncCommand AddTileCommand { get; }
    public AsyncCommand IncCommand { get; }
    public AsyncCommand DecCommand { get; }
    public AsyncCommand EditLineCommand { get; }
    public AsyncCommand CancelLineCommand { get; }
    public AsyncCommand DiscountCommand { get; }
    public AsyncCommand SendCommand { get; }
    public AsyncCommand PayCommand { get; }
    public RelayCommand NewOrderCommand { get; }
    public AsyncCommand OpenOrdersCommand { get; }
    public AsyncCommand CancelOrderCommand { get; }
    public AsyncCommand OpenShiftCommand { get; }
    public AsyncCommand CloseShiftCommand { get; }
    public AsyncCommand CashInCommand { get; }
    public AsyncCommand CashOutCommand { get; }
    public RelayCommand PickupBoardCommand { get; }
    public RelayCommand CustomerDisplayCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand ToggleAvailableCommand { get; }
    public RelayCommand SetupCommand { get; }

    // ---------------- load ----------------

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // AppHost.Run resolves the service and runs the call.
        var branches = await AppHost.Run((FoodMenuService s) => s.ListBranchesAsync());

        Branches.Clear();
        foreach (var b in branches) Branches.Add(b);

        // Reopen on the branch that was last served.
        var pick = branches.FirstOrDefault(b => b.BranchId == App.Settings.FsBranchId)
                   ?? branches.FirstOrDefault(b => b.Configured)
                   ?? branches.FirstOrDefault();

        // Assigned to the field rather than through Branch so the load does not save settings,
        // does not discard the current order, and does not start a second menu load.
        _branch = pick;
        OnPropertyChanged(nameof(Branch));
        RaiseBranch();

        // The shift is the branch's till and is held for the whole day, so when we
        // (re)load, pick the open shift back up: otherwise the first payment after a
        // reload would complain that a shift is needed.
        _shift = Session.Can("pos.sell") ? await AppHost.Run((FoodOrderService s) => s.CurrentShiftAsync()) : null;
        RaiseShift();

        if (_branch is { Configured: true })
        {
            // A delivery choice left over from a branch that no longer allows delivery falls back
            // to takeaway.
            if (!DeliveryEnabled && _service == ServiceType.Delivery)
                _service = ServiceType.Takeaway;
            // A restaurant with tables starts on dine-in.
            if (TablesEnabled && _order is null && _service == ServiceType.Takeaway && _branch.BusinessType == BusinessType.Restaurant)
                _service = ServiceType.DineIn;

            RaiseService();
            // The core method is awaited directly because this already runs inside RunAsync.
            await LoadMenuCoreAsync();

            // Put back the order they were serving, if there is one.
            if (_order is { } keep) await ReloadOrderAsync(keep.Id);
        }
    });

    /// <summary>
    /// A configured branch only needs its menu refreshed on return to the page; otherwise the full
    /// load picks branch and shift again.
    /// </summary>
    public override Task OnActivatedAsync() => _branch is { Configured: true } ? LoadMenuAsync() : LoadAsync();

    private Task LoadMenuAsync() => RunAsync(LoadMenuCoreAsync);

    private async Task LoadMenuCoreAsync()
    {
        // Unconfigured or missing branch: nothing to load, and the previous tiles remain.
        if (_branch is not { Configured: true } b) return;

        var menu = await AppHost.Run((FoodMenuService s) => s.GetMenuAsync(b.WarehouseId));
        _groups = menu.Groups;

        _menu.Clear();
        _menu.AddRange(menu.Items);

        // Keep tile instances stable across a reload.
        foreach (var tile in menu.Items)
        {
            // Replace updates the existing tile in place; products that left the menu keep their
            // tile here but Filter never shows them because it only walks _menu.
            if (_tiles.TryGetValue(tile.ProductId, out var existing)) existing.Replace(tile);
            else _tiles[tile.ProductId] = new FsTile(tile);
        }

        // The previous category id is remembered so the same chip can be reselected after the
        // chips are rebuilt.
        var keep = Category?.Id;
        Categories.Clear();
        // The all-items chip has no id and color index -1; real categories cycle through indices 0
        // to 7, so the ninth category gets 0 again.
        var all = new FsCategoryChip(null, "الكل", -1);
        Categories.Add(all);
        var i = 0;
        foreach (var c in menu.Categories)
            Categories.Add(new FsCategoryChip(c.Id, c.Name, i++ % 8));

        // Written to the field, not the Category setter, so Filter runs once below instead of
        // twice; a category that disappeared falls back to the all chip.
        _category = Categories.FirstOrDefault(c => c.Id == keep) ?? all;
        foreach (var c in Categories) c.IsSelected = c == _category;
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(MenuEmpty));

        Filter();

        // Fetch the pictures in the background, after the grid is up, so the
        // cashier doesn't wait to take the first order.
        _ = LoadImagesAsync();
    }

    /// <summary>
    /// Fetch the pictures for the menu tiles that have none, in the background.
    /// </summary>
    private async Task LoadImagesAsync()
    {
        try
        {
            // Images are fetched one by one; because the catch sits outside the loop, the first
            // failure ends the pass for the remaining tiles and is only logged.
            var have = await AppHost.Run((CatalogService s) => s.ListProductIdsWithImageAsync());
            foreach (var id in have)
            {
                // Skips ids with no tile in this branch and tiles that already have a picture, so
                // a reload does not refetch them.
                if (!_tiles.TryGetValue(id, out var tile) || tile.HasImage) continue;
                var bytes = await AppHost.Run((CatalogService s) => s.GetProductImageAsync(id));
                tile.Image = bytes;
            }
        }
        catch (Exception ex)
        {
            FileLog.Error("FS menu images", ex);
        }
    }

    private void Filter()
    {
        // Whitespace-only search text counts as no search.
        var text = (_search ?? "").Trim();
        var chip = _category;

        Tiles.Clear();
        foreach (var m in _menu)
        {
            // A chip with an id keeps only items of that category.
            if (chip?.Id is { } id && m.CategoryId != id) continue;
            // A chip with no id but a color index of zero or more keeps only uncategorised items;
            // the all chip, with -1, passes everything.
            if (chip is { ColorIndex: >= 0, Id: null } && m.CategoryId is not null) continue;
            // Name matches use the current culture ignoring case, code matches use ordinal
            // ignoring case; either one is enough to keep the item.
            if (text.Length > 0 && !m.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase) && !m.Code.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
            if (_tiles.TryGetValue(m.ProductId, out var tile)) Tiles.Add(tile);
        }
    }

    // ---------------- service + table ----------------

    private async Task SetServiceAsync(string? key)
    {
        // Any key other than "dine" or "delivery", including null, means takeaway.
        var svc = key switch { "dine" => ServiceType.DineIn, "delivery" => ServiceType.Delivery, _ => ServiceType.Takeaway };
        if (svc == ServiceType.Delivery && !DeliveryEnabled) return;

        // A half-taken order keeps its service.
        if (_order is not null && _order.Service != svc)
        {
            // An order with lines keeps its service; an empty one is discarded so the new service
            // starts clean.
            if (_order.Lines.Count > 0)
            {
                ErrorPresenter.Warn("الطلب الحالي فيه أصناف. أنهِه أو ابدأ «طلباً جديداً» لتغيير نوع الخدمة.");
                return;
            }
            NewOrder();
        }

        _service = svc;
        RaiseService();

        // Choosing dine-in with tables enabled prompts for a table straight away when none is set.
        if (svc == ServiceType.DineIn && TablesEnabled && _table is null)
            await ChooseTableAsync();
    }

    private void RaiseService()
    {
        OnPropertyChanged(nameof(IsDineIn));
        OnPropertyChanged(nameof(IsTakeaway));
        OnPropertyChanged(nameof(IsDelivery));
        OnPropertyChanged(nameof(TableText));
    }

    private async Task ChooseTableAsync()
    {
        if (_branch is null) return;

        IReadOnlyList<TableStatusView> tables = Array.Empty<TableStatusView>();
        // RunAsync returns false on failure, and the method stops before showing the picker.
        if (!await RunAsync(async () => tables = await AppHost.Run((FoodOrderService s) => s.TablesAsync(_branch.BranchId)))) return;

        var picked = FsDialogs.PickTable(tables, _order?.TableId);
        if (picked is null) return;

        var current = _order;

        // Walking a running tab to a free table is a move, not a new bill.
        if (current is { Status: OrderStatus.Open, Service: ServiceType.DineIn }
            && picked.OrderId is null && current.TableId != picked.TableId && current.Lines.Count > 0)
        {
            if (!ErrorPresenter.Confirm($"نقل الطلب {current.Number} إلى {picked.Name}؟", "تأكيد")) return;
            await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.MoveTableAsync(current.Id, picked.TableId))));
            // The table is set after the move call returns, followed by the property refresh.
            _table = picked;
            RaiseService();
            return;
        }

        _service = ServiceType.DineIn;
        _table = picked;
        RaiseService();

        // A table that already has an order opens that order; a free one starts a fresh order but
        // keeps the picked table.
        if (picked.OrderId is { } existingId) await ReloadOrderAsync(existingId);
        else NewOrder(keepTable: true);
    }

    // ---------------- order lines ----------------

    private async Task AddTileAsync(FsTile? tile)
    {
        if (tile is null || _branch is not { Configured: true }) return;
        // Clears the last success message so it does not linger over a new action.
        Info = null;

        if (!tile.IsAvailable)
        {
            ErrorPresenter.Warn("«" + tile.Name + "» غير متوفر حالياً.");
            return;
        }

        IReadOnlyList<Guid> options = Array.Empty<Guid>();
        var qty = 1m;
        string? notes = null;

        if (tile.HasOptions)
        {
            // The options dialog runs before any order exists, so cancelling it never leaves an
            // empty order behind.
            if (FsDialogs.AskOptions(tile.Item, _groups) is not { } r) return;   // cancelled
            (options, qty, notes) = r;
        }

        // Creates the order on first use; a false result means the cashier backed out of the table
        // or delivery prompt.
        if (!await EnsureOrderAsync(_branch)) return;

        var id = _order!.Id;
        // The order id is captured in a local before the lambda runs.
        await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.AddItemAsync(id, new AddItemRequest(tile.Item.ProductId, qty, options, notes)))));
    }

    /// Create the order the first time something is added — including the table prompt on
    /// a dine-in. False leaves the cashier where they were.
    private async Task<bool> EnsureOrderAsync(BranchSettingsView b)
    {
        // An order that is already open needs nothing more.
        if (_order is { Status: OrderStatus.Open }) return true;

        if (_service == ServiceType.DineIn && TablesEnabled && _table is null)
        {
            await ChooseTableAsync();
            if (_table is null) return false;
            // The picked table may already carry an open order, which ChooseTableAsync has loaded;
            // that one is reused instead of creating another.
            if (_order is { Status: OrderStatus.Open }) return true;
        }

        string? receiver = null, address = null, phone = null;
        if (_service == ServiceType.Delivery)
        {
            // Cancelling the delivery details dialog abandons the add.
            if (FsDialogs.AskDelivery() is not { } d) return false;
            (receiver, address, phone) = d;
        }

        // Only dine-in orders carry the table id; each call gets a new "ord" key, and the shift id
        // may be null when no shift is open.
        var request = new NewOrderRequest(b.BranchId, _service,
            _service == ServiceType.DineIn ? _table?.TableId : null,
            _shift?.Id, NewKey("ord"), receiver, address, phone);

        return await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.CreateAsync(request))));
    }

    private async Task ChangeQtyAsync(FsLineRow? row, int delta)
    {
        if (row is null || _order is null || row.IsCancelled) return;
        var id = _order.Id;

        // An unsent line is a one tap away from zero — there's nothing to report on yet.
        if (row.IsNew)
        {
            // For an unsent line, quantity 1 with a minus tap gives 0, which removes the line with
            // a fixed reason instead of updating it to zero.
            var q = row.View.Quantity + delta;
            if (q <= 0) { await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.CancelItemAsync(id, row.View.Id, "حذف قبل الإرسال")))); return; }
            await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.UpdateItemAsync(id, row.View.Id, q, row.View.OptionIds, row.View.Notes))));
            return;
        }

        // After it's gone to the kitchen: +1 goes again (another portion, billed again);
        // −1 is a cancellation with a reason, not a deletion — the void report needs it.
        if (delta > 0) await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.AddItemAsync(id, new AddItemRequest(row.View.ProductId, 1, row.View.OptionIds, row.View.Notes)))));
        else await CancelLineAsync(row);
    }

    private async Task EditLineAsync(FsLineRow? row)
    {
        if (row is null || _order is null) return;

        if (!row.IsNew)
        {
            // A dish in the kitchen is edited by undoing it with a reason.
            ErrorPresenter.Info("الصنف أُرسل للتحضير؛ لتعديله ألغِه (بسبب) وأضفه من جديد بالتعديل.");
            return;
        }

        // A line whose product is no longer in the loaded menu cannot be edited and the tap is
        // ignored.
        var item = _menu.FirstOrDefault(m => m.ProductId == row.View.ProductId);
        if (item is null) return;

        // The dialog opens prefilled with the line's current options, quantity and notes.
        if (FsDialogs.AskOptions(item, _groups, row.View.OptionIds, row.View.Quantity, row.View.Notes) is not { } r) return;
        var (options, qty, notes) = r;
        var id = _order.Id;
        await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.UpdateItemAsync(id, row.View.Id, qty, options, notes))));
    }

    private async Task CancelLineAsync(FsLineRow? row)
    {
        if (row is null || _order is null || row.IsCancelled) return;

        // Unsent lines are removed with this fixed reason and no prompt; only sent lines ask the
        // cashier for one.
        var reason = "حذف قبل الإرسال";
        if (!row.IsNew)
        {
            var ask = PromptWindow.Ask("إلغاء صنف", $"إلغاء «{row.Name}» بعد إرساله للتحضير يُبلَّغ للمحطة، ويُسجَّل هدراً إن بدأ تحضيره.", "سبب الإلغاء");
            if (ask is null) return;
            reason = ask.Text;
        }

        var id = _order.Id;
        await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.CancelItemAsync(id, row.View.Id, reason))));
    }

    // ---------------- bill-level actions ----------------

    private async Task DiscountAsync()
    {
        if (_order is null) return;

        var ask = PromptWindow.Ask("خصم على الطلب", $"قيمة الطلب {Display.Money(_order.Subtotal)} ريال. اكتب مبلغ الخصم (شامل الضريبة).", "مبلغ الخصم");
        if (ask is null) return;
        // Zero is accepted; negative amounts and text that does not parse are refused.
        if (!Amount.TryParse(ask.Text, out var amount) || amount < 0)
        {
            ErrorPresenter.Warn("مبلغ الخصم رقم موجب.");
            return;
        }

        var id = _order.Id;
        // The amount goes to the service as entered, with null and 0 for the remaining arguments.
        await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.SetDiscountAsync(id, amount, null, 0))));
    }

    private async Task ToggleAvailableAsync(FsTile? tile)
    {
        if (tile is null) return;
        // The new state is the opposite of the item's current availability.
        var to = !tile.Item.IsAvailable;
        if (!ErrorPresenter.Confirm(to ? $"إتاحة «{tile.Name}» للطلب؟" : $"تعليم «{tile.Name}» «نفد» (لا يُضاف للطلبات)؟", "تأكيد")) return;

        await RunAsync(() => AppHost.Run((FoodMenuService s) => s.SetAvailableAsync(tile.Item.ProductId, to)));
        // The menu reloads even if the change failed, so tiles show what the server holds.
        await LoadMenuAsync();
    }

    private async Task SendAsync()
    {
        if (_order is null) return;
        // The snapshot from before sending is kept because PrintTickets picks the lines still
        // marked New, and the reply may no longer mark them so.
        var before = _order;
        var id = before.Id;

        if (!await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.SendAsync(id))))) return;
        Info = KitchenEnabled ? "أُرسل الطلب للتحضير." : "تم تأكيد الطلب.";
        PrintTickets(before);
    }

    /// One ticket per station (<see cref="LineStatus.New"/> lines that were just sent).
    private void PrintTickets(OrderView before)
    {
        // Printing needs both the ticket setting and a branch with a kitchen.
        if (!App.Settings.FsPrintTickets || !KitchenEnabled) return;
        try
        {
            // Lines without a station are left off; each station gets one ticket with its own
            // lines.
            foreach (var grp in before.Lines.Where(l => l.Status == LineStatus.New && l.StationName is not null).GroupBy(l => l.StationName!))
            {
                // The header ends with the table name when there is one, otherwise with the
                // service text.
                var header = $"{grp.Key} · {before.Number} · استلام {before.PickupNumber}" + (before.TableName is { } tn ? " · " + tn : $" · {before.ServiceText}");
                var items = grp.Select(l => $"{Display.Qty(l.Quantity)} × {l.Name}" + (l.ModifiersText is { Length: > 0 } m ? $"\n   ({m})" : "") + (l.Notes is { Length: > 0 } n ? $"\n   ملاحظة: {n}" : "")).ToList();
                KitchenTicketPrinter.Print(header, items);
            }
        }
        catch (Exception ex)
        {
            FileLog.Error("FS kitchen ticket print", ex);
            // A print failure is logged and shown as a warning; the send or payment that came
            // before it stands.
            ErrorPresenter.Warn("تعذرت طباعة تذكرة التحضير: " + ex.Message);
        }
    }

    private async Task PayAsync()
    {
        if (_order is null || _shift is null) return;
        Info = null;

        // A cancelled payment dialog leaves the order and the payment key as they were.
        if (FsDialogs.AskPayment(_order) is not { } result) return;
        var before = _order;

        var request = new CheckoutRequest(before.Id, _shift.Id, result.Payments, _payKey, result.Lines);
        CheckoutResult? outcome = null;
        PaymentFailed = false;

        // On failure _payKey is not renewed, so the next attempt sends the same key.
        if (!await RunAsync(async () => outcome = await AppHost.Run((FoodOrderService s) => s.CheckoutAsync(request))))
        {
            // The money may be taken and the receipt not printed: keep the same key so a
            // retry can't double-charge.
            PaymentFailed = true;
            // Adds the retry hint to whatever error RunAsync set, or to a generic message if none
            // was set.
            Error = (Error ?? "تعذّر إكمال الدفع.") + "\nأعد المحاولة بالضغط على «الدفع» — لن تتكرر الفاتورة.";
            return;
        }

        // A new key only after the checkout succeeded, so the next payment is separate.
        _payKey = NewKey("pay");

        // Nudge the e-invoicing background work right after the sale posts.
        await EInvoicingBackground.AfterPostAsync();

        // The e-invoice status is shown with the sale; a failure to read it is only logged.
        string? einvoice = null;
        try { einvoice = await AppHost.Run((FoodOrderService s) => s.EInvoiceStatusAsync(outcome!.InvoiceId)); }
        catch (Exception ex) { FileLog.Error("FS e-invoice status", ex); }

        // The kitchen is fed on payment in some trades — print whatever wasn't printed yet.
        PrintTickets(before);

        // Refreshes the shift so its expected cash includes this sale.
        await RefreshShiftAsync();

        // The change part appears only when change is above zero, and the e-invoice status only
        // when it was read.
        Info = $"تم الدفع — الفاتورة {outcome!.Number} · {Display.Money(outcome.GrandTotal)} ريال"
            + (outcome.Change > 0 ? $" · الباقي للعميل {Display.Money(outcome.Change)}" : "")
            + (einvoice is null ? "" : " · " + einvoice);

        // With auto print on, the receipt preview opens at once; otherwise the cashier is asked
        // first.
        if (App.Settings.PosAutoPrint) InvoicePrinter.Preview(InvoiceMode.Sales, outcome.InvoiceId);
        else if (ErrorPresenter.Confirm(Info + "\n\nطباعة الإيصال؟", "تم الدفع")) InvoicePrinter.Preview(InvoiceMode.Sales, outcome.InvoiceId);

        // A closed order clears the screen and reloads the menu; a partial payment reloads the
        // same order to show what remains.
        if (outcome.OrderClosed)
        {
            NewOrder(keepTable: false);
            await LoadMenuAsync();
        }
        else await ReloadOrderAsync(before.Id);
    }

    private async Task OpenOrdersAsync()
    {
        if (_branch is null) return;

        IReadOnlyList<OrderView> list = Array.Empty<OrderView>();
        if (!await RunAsync(async () => list = await AppHost.Run((FoodOrderService s) => s.ListActiveAsync(_branch.BranchId)))) return;

        // Only open orders are offered from the active list.
        var chosen = FsDialogs.PickOrder(list.Where(o => o.Status == OrderStatus.Open).ToList());
        if (chosen is null) return;

        _service = chosen.Service;
        // The table is cleared so Apply rebuilds it from the chosen order when that order is
        // dine-in.
        _table = null;
        Apply(chosen);
        RaiseService();
    }

    private async Task CancelOrderAsync()
    {
        if (_order is null) return;
        var ask = PromptWindow.Ask("إلغاء الطلب", $"إلغاء الطلب {_order.Number} كله. الأصناف التي بدأ تحضيرها تُسجَّل هدراً.", "سبب الإلغاء");
        if (ask is null) return;

        var id = _order.Id;
        // The screen resets only when the cancellation succeeded.
        if (await RunAsync(() => AppHost.Run((FoodOrderService s) => s.CancelOrderAsync(id, ask.Text))))
        {
            Info = "أُلغي الطلب.";
            NewOrder();
        }
    }

    // ---------------- order swap ----------------

    private void NewOrder(bool keepTable)
    {
        _order = null;
        if (!keepTable) _table = null;
        // A fresh order always gets a fresh payment key and clears any earlier payment failure.
        _payKey = NewKey("pay");
        PaymentFailed = false;
        Lines.Clear();
        RaiseOrder();
        RaiseService();
    }

    private void NewOrder() => NewOrder(false);

    private async Task ReloadOrderAsync(Guid id)
        => await RunAsync(async () => Apply(await AppHost.Run((FoodOrderService s) => s.GetAsync(id))));

    private void Apply(OrderView order)
    {
        // Despite its name, keep is true when the incoming order differs from the current one, and
        // only then is the payment key renewed.
        var keep = _order?.Id != order.Id;
        _order = order;
        if (keep) _payKey = NewKey("pay");

        // The selected line is tracked by id because the rows are rebuilt below.
        var selected = _selected?.View.Id;

        Lines.Clear();
        // Cancelled lines stay visible only if they still have a remaining quantity or were
        // recorded as wasted.
        foreach (var l in order.Lines.Where(l => l.Status != LineStatus.Cancelled || l.Remaining > 0 || l.Wasted))
            Lines.Add(new FsLineRow(l));

        // The selection becomes null when the previously selected line is no longer listed.
        SelectedLine = Lines.FirstOrDefault(l => l.View.Id == selected);

        // A dine-in order on a table other than the one held builds a table view from the order's
        // own data, marked occupied and tied to this order.
        if (order.Service == ServiceType.DineIn && order.TableId is { } tid && (_table is null || _table.TableId != tid))
            _table = new TableStatusView(tid, order.TableName ?? "", null, 0, TableState.Occupied, order.Id, order.Number, order.Total, order.CreatedAt);

        // The service always follows the loaded order.
        _service = order.Service;

        RaiseOrder();
        RaiseService();
    }

    private void RaiseOrder()
    {
        foreach (var p in new[]
        {
            nameof(HasOrder), nameof(IsOrderEmpty), nameof(OrderTitle), nameof(StageText), nameof(StageKey),
            nameof(Subtotal), nameof(Discount), nameof(Total), nameof(TaxIncluded),
            nameof(PaidText), nameof(HasPaid), nameof(PayButtonText), nameof(SendButtonText)
        }) OnPropertyChanged(p);
        // Any order change also refreshes the customer display.
        UpdateCustomerDisplay();
    }

    /// The small window the customer watches while the cashier rings up.
    private void UpdateCustomerDisplay() =>
        FsDialogs.UpdateCustomerDisplay(
            _order is null ? "مرحباً بكم" : $"طلب رقم {_order.PickupNumber}",
            Lines.Where(l => l.IsActive).Select(l => (l.Name + (l.View.ModifiersText is { Length: > 0 } m ? " (" + m + ")" : ""), l.QuantityText, l.Amount)).ToList(),
            Total);

    // ---------------- shift ----------------

    private void RaiseShift()
    {
        OnPropertyChanged(nameof(HasShift));
        OnPropertyChanged(nameof(NoShift));
        OnPropertyChanged(nameof(ShiftInfo));
    }

    private async Task RefreshShiftAsync()
    {
        // If the refresh fails the previous shift stays in place and the error is only logged.
        try { _shift = await AppHost.Run((FoodOrderService s) => s.CurrentShiftAsync()); }
        catch (Exception ex) { FileLog.Error("FS shift refresh", ex); }
        RaiseShift();
    }

    private async Task OpenShiftAsync()
    {
        // Needs a branch with a warehouse id; otherwise nothing happens.
        if (_branch?.WarehouseId is not { } wh) return;
        // An opening float of zero is allowed; negative or unparsable values are refused.
        if (!Amount.TryParse(OpeningFloat, out var opening) || opening < 0)
        {
            ErrorPresenter.Warn("العهدة الافتتاحية رقم موجب أو صفر.");
            return;
        }

        if (await RunAsync(async () => _shift = await AppHost.Run((FoodOrderService s) => s.OpenShiftAsync(wh, opening)))) RaiseShift();
    }

    private async Task CashMoveAsync(bool cashIn)
    {
        if (_shift is null) return;
        var ask = PromptWindow.Ask(cashIn ? "إدخال نقد للدرج" : "إخراج نقد من الدرج", "المبلغ ثم السبب (مثل: فكة من الخزينة، توريد).", "المبلغ");
        if (ask is null) return;
        // Unlike the float, a cash movement must be above zero.
        if (!Amount.TryParse(ask.Text, out var amount) || amount <= 0)
        {
            ErrorPresenter.Warn("المبلغ رقم أكبر من صفر.");
            return;
        }

        // The reason is a second prompt; cancelling it drops the whole movement.
        var because = PromptWindow.Ask("السبب", "سبب الحركة يظهر في تقرير الوردية.", "السبب");
        if (because is null) return;

        var sid = _shift.Id;
        // The shift is refreshed after a successful movement so the expected cash updates.
        if (await RunAsync(() => AppHost.Run((FoodOrderService s) => s.CashMovementAsync(sid, cashIn, amount, because.Text))))
            await RefreshShiftAsync();
    }

    private async Task CloseShiftAsync()
    {
        if (_shift is null) return;

        // Closing is blocked only by an open order that has lines; an empty open order does not
        // stop it.
        if (_order is { Status: OrderStatus.Open } grab && grab.Lines is { Count: > 0 })
        {
            ErrorPresenter.Warn("أنهِ الطلب الحالي أو ابدأ طلباً جديداً قبل إغلاق الوردية.");
            return;
        }

        var sid = _shift.Id;
        FsShiftSummary? x = null;
        // The summary is fetched first so the expected cash can be shown before the count is
        // entered.
        if (!await RunAsync(async () => x = await AppHost.Run((FoodOrderService s) => s.ShiftSummaryAsync(sid)))) return;

        var ask = PromptWindow.Ask("إغلاق الوردية", $"النقد المتوقع في الدرج: {Display.Money(x!.Shift.ExpectedCash)} ريال.\nعُدّ النقد واكتب المبلغ الفعلي.", "النقد الفعلي");
        if (ask is null) return;
        if (!Amount.TryParse(ask.Text, out var counted) || counted < 0)
        {
            ErrorPresenter.Warn("النقد الفعلي رقم موجب أو صفر.");
            return;
        }

        FsShiftSummary? closed = null;
        if (!await RunAsync(async () => closed = await AppHost.Run((FoodOrderService s) => s.CloseShiftAsync(sid, counted, null)))) return;

        // Counted cash and difference fall back to 0 when the service returns none.
        ErrorPresenter.Info(
            $"أُغلقت الوردية {closed!.Shift.Number}\n" +
            $"مبيعات نقدية: {Display.Money(closed.CashSales)} · شبكة: {Display.Money(closed.CardSales)}\n" +
            $"مرتجع نقدي: {Display.Money(closed.CashRefunds)} · مرتجع شبكة: {Display.Money(closed.CardRefunds)}\n" +
            $"المتوقع: {Display.Money(closed.Shift.ExpectedCash)} · الفعلي: {Display.Money(closed.Shift.CountedCash ?? 0)} · الفرق: {Display.Money(closed.Shift.Difference ?? 0)}",
            "إقفال الوردية");
        ShiftReportPrinter.Preview(closed.Shift, "تقرير إقفال الوردية");

        // The shift is cleared locally, which disables payment until a new shift is opened.
        _shift = null;
        RaiseShift();
    }
}
