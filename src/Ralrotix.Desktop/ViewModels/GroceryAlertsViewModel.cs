/*
 * Backs the expiry and alerts page. Each load pulls the alert set and the full batch list from
 * GroceryService through AppHost.Run. It then refills the Batches and LowStock collections and
 * builds a count summary. AlertsOnly switches Batches between the expiring batches and every
 * batch. A write-off takes the selected batch through a quantity prompt and a reason prompt, posts
 * a WriteOffRequest and reloads so the lists reflect the new stock.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Grocery;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// الصلاحية والتنبيهات: التشغيلات مع تاريخ الانتهاء + الأصناف قريبة حد الطلب، والإتلاف اليدوي
/// (بحركة «تالف»).
/// </summary>
public sealed class GroceryAlertsViewModel : PageViewModel
{
    private BatchView? _selected;
    private bool _alertsOnly = true;
    private string _summary = "";
    private List<BatchView> _all = new();

    public ObservableCollection<BatchView> Batches { get; } = new();
    public ObservableCollection<LowStockView> LowStock { get; } = new();

    public GroceryAlertsViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        // The command is enabled only when a batch is selected and the session has the
        // inventory.adjust permission.
        WriteOffCommand = new AsyncCommand(WriteOffAsync, () => _selected is not null && Session.Can("inventory.adjust"));
    }

    public override string Title => "الصلاحية والتنبيهات";

    public BatchView? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>«عرض التنبيهات فقط» — تبديلها يعيد التحميل بالفلتر الصحيح.</summary>
    public bool AlertsOnly
    {
        get => _alertsOnly;
        set
        {
            // Reloads only when Set reports a real change, so assigning the current value does not
            // refetch. The load task is not awaited, so the setter returns before the lists
            // update.
            if (Set(ref _alertsOnly, value))
            {
                _ = LoadAsync();
            }
        }
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand WriteOffCommand { get; }

    public override Task OnActivatedAsync() => LoadAsync();

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Both service calls run on every load, one after the other, even when AlertsOnly hides
        // the full list.
        GroceryAlerts alerts = await AppHost.Run<GroceryService, GroceryAlerts>(s => s.AlertsAsync());
        _all = (await AppHost.Run<GroceryService, IReadOnlyList<BatchView>>(s => s.ListBatchesAsync())).ToList();
        Batches.Clear();
        IReadOnlyList<BatchView> visible = _alertsOnly ? alerts.Expiring : _all;
        foreach (BatchView b in visible)
        {
            Batches.Add(b);
        }

        LowStock.Clear();
        foreach (LowStockView l in alerts.LowStock)
        {
            LowStock.Add(l);
        }

        // Both counts come from alerts.Expiring, split by the Expired flag; for example, 5
        // expiring batches with 2 expired show 2 and 3.
        Summary = $"منتهية: {alerts.Expiring.Count(b => b.Expired)} · قريبة الانتهاء: {alerts.Expiring.Count(b => !b.Expired)} · " +
                  $"أصناف بلغت حد إعادة الطلب: {alerts.LowStock.Count}";
    }, false);

    private async Task WriteOffAsync()
    {
        // The selection is read once, so changing it while the prompts are open does not change
        // which batch is written off.
        BatchView? b = _selected;
        if (b is null)
        {
            return;
        }

        PromptWindow? qty = PromptWindow.Ask("إتلاف", $"«{b.ProductName}» — الدفعة {b.BatchNo ?? "—"} — المتبقي {b.Remaining:0.###}",
            "الكمية المتلفة *", numeric: true);
        if (qty is null)
        {
            return;
        }

        // Unparseable text and zero or negative amounts are refused; the amount is not compared
        // with Remaining here.
        if (!Amount.TryParseAny(qty.Text, out decimal q) || q <= 0)
        {
            ErrorPresenter.Warn("كمية غير صالحة.", "تنبيه");
            return;
        }

        PromptWindow? reason = PromptWindow.Ask("إتلاف", $"إتلاف {q:0.###} من «{b.ProductName}»", "السبب *");
        if (reason is null || string.IsNullOrWhiteSpace(reason.Text))
        {
            return;
        }

        var request = new WriteOffRequest(
            b.ProductId, b.WarehouseId, DateOnly.FromDateTime(DateTime.Today), q, reason.Text.Trim(), $"write-off:{Guid.NewGuid():N}");
        // The one-element array lets the lambda pass the posting result out, because RunAsync
        // reports only success as a bool.
        var result = new DocumentPostResult[1];
        if (await RunAsync(async () => result[0] = await AppHost.Run<GroceryService, DocumentPostResult>(s => s.WriteOffAsync(request)), false))
        {
            ErrorPresenter.Info($"سُجّل الإتلاف بحركة «تالف» بقيمة {Display.Money(result[0].GrandTotal)} ريال.");
            await LoadAsync();
        }
    }
}
