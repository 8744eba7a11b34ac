/*
 * Drives the depreciation screen. It previews the depreciation due up to a chosen period end,
 * posts that as a run, and lists posted runs so the selected one can be cancelled. Changing
 * Period, loading the page and returning to it all refresh the data, and a successful post or
 * cancel reloads it too. Service calls go through AppHost.Run inside RunAsync, whose boolean
 * result tells the commands whether the call succeeded. PreviewRow and RunRow only turn the
 * service records into display strings.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>One line of the depreciation preview screen.</summary>
public sealed record PreviewRow(DepreciationPreviewLine Data)
{
    public string Number => Data.Number;
    public string Name => Data.Name;
    public string Amount => Display.Money(Data.Amount);
    public string AccumulatedAfter => Display.Money(Data.AccumulatedAfter);
    public string BookValueAfter => Display.Money(Data.BookValueAfter);
}

/// <summary>One posted depreciation run in the registry.</summary>
public sealed record RunRow(DepreciationRunView Data)
{
    public string Number => Data.Number;

    /// <summary>Year-month of the period the run covered.</summary>
    public string Period => Data.PeriodEnd.ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture);

    public string Total => Display.Money(Data.Total);
    public int Assets => Data.Assets;
    /// <summary>
    /// Chooses between the cancelled and the posted label using IsCancelled.
    /// </summary>
    public string Status => Data.IsCancelled ? "ملغاة" : "مرحّلة";

    /// <summary>
    /// CreatedAt is converted to local time before formatting, and the invariant culture keeps the
    /// digits and separators fixed.
    /// </summary>
    public string At => Data.CreatedAt.ToLocalTime().ToString(
        "yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class DepreciationViewModel : PageViewModel
{
    private DateTime? _period;
    private RunRow? _selected;
    private string _previewTotal = "";

    public DepreciationViewModel(INavigator navigator) : base(navigator)
    {
        // Default to the end of the previous month — a full period that
        // has just closed, which is what you normally depreciate.
        var today = DateTime.Today;
        // Example: on 2026-03-15 the first of the month is 2026-03-01, and one day earlier gives
        // 2026-02-28.
        _period = new DateTime(today.Year, today.Month, 1).AddDays(-1);

        Preview = [];
        Runs = [];

        PreviewCommand = new AsyncCommand(PreviewAsync);
        // Posting is enabled only for users with the depreciate permission and only when the
        // preview has at least one line.
        RunCommand = new AsyncCommand(PostRunAsync,
            () => Session.Can("assets.depreciate") && Preview.Count > 0);
        // Cancelling also needs a selected run whose data reports CanCancel.
        CancelCommand = new AsyncCommand(CancelAsync,
            () => Session.Can("assets.depreciate")
                  && Selected?.Data is { CanCancel: true });
    }

    public override string Title => "دورات الإهلاك";

    public ObservableCollection<PreviewRow> Preview { get; }
    public ObservableCollection<RunRow> Runs { get; }

    public AsyncCommand PreviewCommand { get; }
    public AsyncCommand RunCommand { get; }
    public AsyncCommand CancelCommand { get; }

    public DateTime? Period
    {
        get => _period;
        set
        {
            // The preview reloads only when Set reports a changed value. Its task is discarded, so
            // the setter returns before the reload finishes.
            if (Set(ref _period, value))
                _ = PreviewAsync();
        }
    }

    public RunRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>e.g. "المستحق حتى 2026/06: 12,500.00 ريال لـ 27 أصل".</summary>
    public string PreviewTotal
    {
        get => _previewTotal;
        private set => Set(ref _previewTotal, value);
    }

    public override Task LoadAsync() =>
        RunAsync(async () =>
        {
            // Both loads run inside one RunAsync, and the runs registry is filled before the
            // preview.
            await LoadRunsCoreAsync();
            await PreviewCoreAsync();
        });

    public override Task OnActivatedAsync() => LoadAsync();

    private Task PreviewAsync() => RunAsync(PreviewCoreAsync);

    private async Task PreviewCoreAsync()
    {
        var end = Display.ToDateOnly(Period);

        // The list is cleared before the service call, so it stays empty if that call fails.
        Preview.Clear();
        foreach (var line in await AppHost.Run<AssetService, IReadOnlyList<DepreciationPreviewLine>>(s => s.PreviewAsync(end)))
            Preview.Add(new PreviewRow(line));

        // The total sums the raw amounts, not the formatted strings. Example: lines of 5,000 and
        // 7,500 give 12,500.00 for 2 assets.
        PreviewTotal = Preview.Count == 0
            ? $"لا يوجد إهلاك مستحق حتى {end:yyyy/MM}."
            : $"المستحق حتى {end:yyyy/MM}: "
              + $"{Display.Money(Preview.Sum(p => p.Data.Amount))} ريال "
              + $"لـ {Preview.Count} أصل";
    }

    private async Task LoadRunsCoreAsync()
    {
        Runs.Clear();
        foreach (var run in await AppHost.Run<AssetService, IReadOnlyList<DepreciationRunView>>(s => s.ListRunsAsync()))
            Runs.Add(new RunRow(run));
    }

    // ---- commands -----------------------------------------------------

    private async Task PostRunAsync()
    {
        var end = Display.ToDateOnly(Period);

        // The amount in the prompt is the sum of the preview rows already on screen. The service
        // then posts for the same end date.
        if (!ErrorPresenter.Confirm(
                $"ترحيل إهلاك "
                + $"{Display.Money(Preview.Sum(p => p.Data.Amount))} ريال "
                + $"حتى نهاية {end:yyyy/MM}؟", "تأكيد"))
            return;

        // Assigned inside the lambda. The null-forgiving use below depends on ok being true only
        // after the call completed.
        DocumentPostResult? result = null;
        var ok = await RunAsync(async () =>
            result = await AppHost.Run<AssetService, DocumentPostResult>(s => s.RunAsync(end)));

        if (!ok)
            return;

        // Reloads so the new run appears in the registry and the preview shows what is still due.
        await LoadAsync();

        ErrorPresenter.Info(
            $"تم ترحيل دورة الإهلاك {result!.Number}.", AppInfo.AppName);
    }

    private async Task CancelAsync()
    {
        if (Selected is not { } run)
            return;

        if (!ErrorPresenter.ConfirmDanger(
                $"إلغاء دورة الإهلاك {run.Number} ({run.Total})؟ "
                + "يُرحَّل قيد عكسي ويعود إهلاك الأصول لما قبلها.",
                "إلغاء دورة"))
            return;

        // The id is copied before the await, so the call uses the run that was confirmed even if
        // the selection changes later.
        var id = run.Data.Id;
        var ok = await RunAsync(() =>
            AppHost.Run<AssetService>(s => s.CancelLastRunAsync(id)));

        // Reloads only when the cancel succeeded.
        if (ok)
            await LoadAsync();
    }
}
