/*
 * Loads a restaurant reporting page for the date range in From and To. Each load runs the report
 * queries one after another through AppHost.Run, replaces the contents of seven bound row
 * collections, and builds a one-line profit summary. RefreshCommand runs the same LoadAsync, so
 * the page can be reloaded after the dates change.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.FoodService;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>Restaurant reports — the food-service business's everyday dashboard.</summary>
public sealed class FsReportsViewModel : PageViewModel
{
    public ObservableCollection<FsSalesRow> Branches { get; } = [];
    public ObservableCollection<FsSalesRow> Hours { get; } = [];
    public ObservableCollection<FsSalesRow> Channels { get; } = [];
    public ObservableCollection<FsSalesRow> Payments { get; } = [];
    public ObservableCollection<FsItemRow> Items { get; } = [];
    public ObservableCollection<RecipeCostRow> Recipes { get; } = [];
    public ObservableCollection<WasteRow> Waste { get; } = [];

    /// <summary>
    /// Both bounds start at today, so until the user changes them a load covers the current day
    /// only.
    /// </summary>
    private DateTime? _from = DateTime.Today;
    private DateTime? _to = DateTime.Today;
    private string _profit = "";

    public FsReportsViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
    }

    public override string Title => "تقارير المطعم";

    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }
    public string ProfitText { get => _profit; private set => Set(ref _profit, value); }

    public AsyncCommand RefreshCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        Fill(Branches, await AppHost.Run(s => s.ByBranchAsync(from, to)));
        Fill(Hours, await AppHost.Run(s => s.ByHourAsync(from, to)));
        Fill(Channels, await AppHost.Run(s => s.ByChannelAsync(from, to)));
        Fill(Payments, await AppHost.Run(s => s.ByPaymentAsync(from, to)));
        Fill(Items, await AppHost.Run(s => s.ByItemAsync(from, to)));
        // Recipe costs are the one report here that takes no date range, so From and To do not
        // affect this list.
        Fill(Recipes, await AppHost.Run(s => s.RecipeCostsAsync()));
        Fill(Waste, await AppHost.Run(s => s.WasteAsync(from, to)));
        var p = await AppHost.Run(s => s.ProfitAsync(from, to));
        // The margin uses the 0.# format, so 23.46 shows as 23.5 and 20 shows as 20.
        ProfitText = $"صافي المبيعات {Display.Money(p.NetSales)} · التكلفة {Display.Money(p.Cost)} " +
                     $"(مخزون مباع {Display.Money(p.StockCost)} + وصفات {Display.Money(p.RecipeCost)} − مرتجع {Display.Money(p.ReturnsCost)}) · " +
                     $"الربح الإجمالي {Display.Money(p.GrossProfit)} ({p.Margin:0.#}%) · الهدر {Display.Money(p.Waste)}";
    }, true);

    /// <summary>
    /// Clears the collection and then adds each row in order, so bound views keep the same
    /// collection instance; an empty sequence leaves it empty.
    /// </summary>
    internal static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows)
    {
        target.Clear();
        foreach (var r in rows) target.Add(r);
    }
}
