/*
 * Drives the kitchen display and the customer pickup board, both kept current by polling. The
 * kitchen page resolves a branch and the saved station, then groups kitchen lines into one card
 * per order, oldest first. Each line or card action moves items one stage forward (Sent,
 * Preparing, Ready, served) and then reloads. The pickup page polls its own board and shows order
 * numbers as text. Both pages keep a _loop flag so that calling LoadAsync again does not start a
 * second polling loop.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.FoodService;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Desktop.ViewModels;

public sealed class FsKdsLine(KitchenLineView v)
{
    public KitchenLineView View { get; } = v;
    public string Text => $"{Display.Qty(View.Quantity)} × {View.Name}";
    /// <summary>
    /// Joins modifiers and a prefixed note with " · " and drops blank parts. With no modifiers and
    /// the note "no onion", only the prefixed note remains; if both are empty, Detail is "".
    /// </summary>
    public string Detail => string.Join(" · ", new[] { View.ModifiersText, View.Notes is { Length: > 0 } n ? "ملاحظة: " + n : null }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    /// <summary>
    /// Any status other than Sent or Preparing is treated as ready, both here and in StatusText and
    /// ActionText.
    /// </summary>
    public string StateKey => View.Status switch { LineStatus.Sent => "new", LineStatus.Preparing => "prep", _ => "ready" };
    public string StatusText => View.Status switch { LineStatus.Sent => "جديد", LineStatus.Preparing => "قيد التحضير", _ => "جاهز" };
    /// <summary>ما تضغط عليه اليد عند البند.</summary>
    public string ActionText => View.Status switch { LineStatus.Sent => "بدء", LineStatus.Preparing => "جاهز", _ => "تسليم" };
}

public sealed class FsKdsCard(Guid orderId, string title, string subtitle, int wait, IReadOnlyList<FsKdsLine> lines)
{
    public Guid OrderId { get; } = orderId;
    public string Title { get; } = title;
    public string Subtitle { get; } = subtitle;
    public int WaitMinutes { get; } = wait;
    public string WaitText => $"{WaitMinutes} د";
    /// <summary>
    /// The card's wait is the longest wait among its lines, so one line waiting 15 minutes or more
    /// marks the whole card late.
    /// </summary>
    public bool IsLate => WaitMinutes >= 15;
    public IReadOnlyList<FsKdsLine> Lines { get; } = lines;
    /// <summary>
    /// A card with no lines counts as all ready.
    /// </summary>
    public bool AllReady => Lines.All(l => l.View.Status == LineStatus.Ready);
}

/// <summary>
/// المطبخ. التذاكر مرتّبة من الأقدم، كل تغيّر يعلَّم مقروءاً من نفس
/// الشاشة.
/// </summary>
public sealed class FsKitchenViewModel : PageViewModel
{
    private BranchSettingsView? _branch;
    public override string Title => "شاشة المطبخ";
    public ObservableCollection<Choice<Guid?>> Stations { get; } = [];
    public ObservableCollection<FsKdsCard> Cards { get; } = [];
    public ObservableCollection<KitchenTicketView> Changes { get; } = [];
    public bool HasChanges => Changes.Count > 0;
    public bool IsEmpty => Cards.Count == 0;

    private string _updated = "";
    public string Updated { get => _updated; private set => Set(ref _updated, value); }

    private Choice<Guid?>? _station;
    public Choice<Guid?>? Station
    {
        get => _station;
        set
        {
            // Set returns false when the value is unchanged, which skips the save and the reload.
            // The reload is started without being awaited.
            if (!Set(ref _station, value)) return;
            App.Settings.FsStationId = value?.Value;
            App.Settings.Save();
            _ = RefreshAsync(silent: false);
        }
    }

    public AsyncCommand LineCommand { get; }
    public AsyncCommand StartAllCommand { get; }
    public AsyncCommand ReadyAllCommand { get; }
    public AsyncCommand ServeAllCommand { get; }
    public AsyncCommand AckCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand PickupBoardCommand { get; }

    public FsKitchenViewModel(INavigator navigator) : base(navigator)
    {
        LineCommand = new AsyncCommand(p => LineAsync(p as FsKdsLine), _ => !IsBusy);
        StartAllCommand = new AsyncCommand(p => AllAsync(p as FsKdsCard, LineStatus.Sent), _ => !IsBusy);
        ReadyAllCommand = new AsyncCommand(p => AllAsync(p as FsKdsCard, LineStatus.Preparing), _ => !IsBusy);
        ServeAllCommand = new AsyncCommand(p => AllAsync(p as FsKdsCard, LineStatus.Ready), _ => !IsBusy);
        AckCommand = new AsyncCommand(p => AckAsync(p as KitchenTicketView));
        RefreshCommand = new AsyncCommand(() => RefreshAsync(silent: false));
        PickupBoardCommand = new RelayCommand(() =>
        {
            if (_branch is not null) FsDialogs.ShowPickupBoard(_branch.BranchId);
        });
    }

    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var branches = await AppHost.Run<FoodMenuService, IReadOnlyList<BranchSettingsView>>(s => s.ListBranchesAsync());
            // Uses the branch saved in settings, or else the first configured branch. If neither
            // exists, _branch stays null and every refresh does nothing.
            _branch = branches.FirstOrDefault(b => b.BranchId == App.Settings.FsBranchId) ?? branches.FirstOrDefault(b => b.Configured);
            var stations = await AppHost.Run<FoodMenuService, IReadOnlyList<StationView>>(s => s.ListStationsAsync());
            Stations.Clear();
            // The null-valued first entry means all stations, and it is the fallback when the
            // saved station is missing or inactive.
            Stations.Add(new Choice<Guid?>(null, "كل المحطات"));
            foreach (var s in stations.Where(s => s.IsActive)) Stations.Add(new Choice<Guid?>(s.Id, s.Name));
            // Assigns the field directly so the Station setter does not save settings or start an
            // extra reload. The notification is then raised by hand.
            _station = Stations.FirstOrDefault(s => s.Value == App.Settings.FsStationId) ?? Stations[0];
            OnPropertyChanged(nameof(Station));
        });
        await RefreshAsync(silent: false);
        // The loop is started without being awaited. It only ends by throwing, which logs the
        // error and clears _loop, so a later LoadAsync restarts it.
        if (!_loop) LoopAsync();
    }

    private bool _loop;
    private async Task LoopAsync()
    {
        _loop = true;
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                // A tick is skipped while a command is running, so a poll does not reload the
                // cards in the middle of an action.
                if (!IsBusy) await RefreshAsync(silent: true);
            }
        }
        catch (Exception ex) { FileLog.Error("KDS loop", ex); _loop = false; }
    }

    private async Task RefreshAsync(bool silent)
    {
        if (_branch is null) return;
        // Branch and station are copied before the await, so a station change during the call does
        // not change this request.
        var branchId = _branch.BranchId;
        var station = _station?.Value;
        KitchenView? view = null;
        try
        {
            view = await AppHost.Run<FoodOrderService, KitchenView>(s => s.KitchenAsync(branchId, station));
        }
        catch (Exception ex) { if (!silent) ErrorPresenter.Show(ex); else FileLog.Error("KDS refresh", ex); return; }

        Cards.Clear();
        // One card per order, ordered by that order's earliest SentAt. An order first sent at
        // 12:01 comes before one first sent at 12:03, even if the second order has lines sent
        // earlier than the first order's later lines.
        foreach (var g in view.Lines.GroupBy(l => l.OrderId).OrderBy(g => g.Min(x => x.SentAt)))
        {
            var first = g.First();
            // The table name is used when present; otherwise the place is chosen from the service
            // type as delivery or takeaway.
            var place = first.TableName ?? (first.Service == ServiceType.Delivery ? "توصيل" : "سفري");
            Cards.Add(new FsKdsCard(
                first.OrderId,
                $"#{first.PickupNumber} · {place}",
                first.OrderNumber,
                g.Max(l => l.WaitMinutes),
                g.Select(l => new FsKdsLine(l)).ToList()));
        }
        Changes.Clear();
        foreach (var t in view.Changes) Changes.Add(t);
        // Both values are computed from the collections' counts, so they must be re-announced
        // after the rebuild.
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(IsEmpty));
        Updated = $"آخر تحديث {DateTime.Now:HH:mm:ss}";
    }

    private async Task LineAsync(FsKdsLine? line)
    {
        if (line is null) return;
        var ids = new[] { line.View.LineId };
        // The service call depends on the line's current status: Sent starts it, Preparing marks
        // it ready, and anything else serves it.
        var ok = line.View.Status switch
        {
            LineStatus.Sent => await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.StartAsync(ids))),
            LineStatus.Preparing => await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.ReadyAsync(ids))),
            _ => await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.ServeAsync(ids))),
        };
        // A refresh error is shown only when the action succeeded. After a failed action, a
        // refresh error is only logged.
        await RefreshAsync(silent: !ok);
    }

    /// <summary>كل ما في البطاقة الذي بقي قبل هذه المرحلة.</summary>
    private async Task AllAsync(FsKdsCard? card, LineStatus from)
    {
        if (card is null) return;
        // Marking ready also picks up lines still in Sent. For a card with Sent, Preparing and
        // Ready lines, ReadyAll sends the first two and ServeAll sends only the third.
        var ids = card.Lines.Where(l => l.View.Status == from || (from == LineStatus.Preparing && l.View.Status == LineStatus.Sent))
            .Select(l => l.View.LineId).ToList();
        // With nothing at this stage, neither the service nor a refresh is called.
        if (ids.Count == 0) return;
        // The success result is discarded, and the refresh below always runs silently.
        _ = from switch
        {
            LineStatus.Sent => await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.StartAsync(ids))),
            LineStatus.Preparing => await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.ReadyAsync(ids))),
            _ => await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.ServeAsync(ids))),
        };
        await RefreshAsync(silent: true);
    }

    /// <summary>تأكيد تذكرة من قائمة التغييرات.</summary>
    private async Task AckAsync(KitchenTicketView? t)
    {
        if (t is null) return;
        await RunAsync(() => AppHost.Run<FoodOrderService>(s => s.AcknowledgeTicketAsync(t.Id)));
        await RefreshAsync(silent: true);
    }
}

/// <summary>
/// لوحة الطلب الجاهز التي يقرأها الزبون من بعيد.
/// </summary>
public sealed class FsPickupViewModel : PageViewModel
{
    public override string Title => "الطلبات الجاهزة";
    public ObservableCollection<string> Preparing { get; } = [];
    public ObservableCollection<string> Ready { get; } = [];
    private bool _loop;
    private Guid? _branchId;

    public RelayCommand WindowCommand { get; }

    public FsPickupViewModel(INavigator navigator) : base(navigator)
    {
        // Does nothing until LoadAsync has resolved a branch.
        WindowCommand = new RelayCommand(() => { if (_branchId is { } b) FsDialogs.ShowPickupBoard(b); });
    }

    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var branches = await AppHost.Run<FoodMenuService, IReadOnlyList<BranchSettingsView>>(s => s.ListBranchesAsync());
            // Picks the branch the same way the kitchen page does. If none matches, the board is
            // never loaded.
            _branchId = (branches.FirstOrDefault(b => b.BranchId == App.Settings.FsBranchId) ?? branches.FirstOrDefault(b => b.Configured))?.BranchId;
        });
        await RefreshAsync();
        // The polling loop runs inside LoadAsync itself, so the first call does not complete until
        // the loop throws.
        if (_loop) return;
        _loop = true;
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(4));
                await RefreshAsync();
            }
        }
        catch (Exception ex) { FileLog.Error("Pickup loop", ex); _loop = false; }
    }

    private async Task RefreshAsync()
    {
        // Without a branch, each poll returns at once.
        if (_branchId is not { } branch) return;
        try
        {
            var board = await AppHost.Run<FoodOrderService, PickupBoard>(s => s.PickupBoardAsync(branch));
            Preparing.Clear();
            foreach (var n in board.Preparing) Preparing.Add(n.ToString());
            Ready.Clear();
            foreach (var n in board.Ready) Ready.Add(n.ToString());
        }
        catch (Exception ex) { FileLog.Error("Pickup refresh", ex); }
    }
}
