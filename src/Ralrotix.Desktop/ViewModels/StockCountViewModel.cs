using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>جرد مستودع: كشف الأصناف برصيدها، يُدخل المعدود لما جُرد فقط، ثم يُرحَّل الفرق.</summary>
public sealed class StockCountViewModel : PageViewModel
{
    private WarehouseView? _warehouse;
    private DateTime? _date = DateTime.Today;
    private string _notes = "", _filter = "";
    /// <summary>
    /// Sent as the request key. It is renewed only after a successful post, so a failed post
    /// retried keeps the same key.
    /// </summary>
    private string _key = $"desktop:{Guid.NewGuid():N}";
    private List<CountRow> _all = [];

    public ObservableCollection<WarehouseView> Warehouses { get; } = new();
    public ObservableCollection<CountRow> Rows { get; } = new();

    public StockCountViewModel(INavigator navigator) : base(navigator)
    {
        PostCommand = new AsyncCommand(PostAsync, () => !IsBusy && Warehouse is not null);
        ListCommand = new RelayCommand(() => Navigator.NavigateTo("counts"));
    }

    public override string Title => "جرد المخزون";
    public AsyncCommand PostCommand { get; }
    public RelayCommand ListCommand { get; }

    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
    public string Filter { get => _filter; set { if (Set(ref _filter, value)) ApplyFilter(); } }

    public WarehouseView? Warehouse
    {
        get => _warehouse;
        // Not awaited. A slower earlier load is discarded by the ReferenceEquals check in
        // LoadSheetAsync.
        set { if (Set(ref _warehouse, value)) _ = RunAsync(LoadSheetAsync); }
    }

    public override string? UnsavedChangesWarning => _all.Any(r => r.Counted is not null) ? "الجرد لم يُرحَّل بعد." : null;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        Warehouses.Clear();
        foreach (var w in await AppHost.Run((CatalogService s) => s.ListWarehousesAsync())) Warehouses.Add(w);
        // Keeps an existing selection on reload. The first pick goes through the setter and loads
        // the sheet.
        Warehouse ??= Warehouses.FirstOrDefault();
    });

    private async Task LoadSheetAsync()
    {
        if (Warehouse is not { } w) return;
        var sheet = await AppHost.Run((StockDocumentsService s) => s.GetCountSheetAsync(w.Id));
        // Drops a sheet that arrived after the user switched warehouse.
        if (!ReferenceEquals(Warehouse, w)) return;
        _all = sheet.Select(l => new CountRow(l)).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var q = Filter.Trim();
        Rows.Clear();
        // The filter only changes what is shown. Counted values in hidden rows stay in _all and
        // are still posted.
        foreach (var r in _all.Where(r => q.Length == 0 || r.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || r.Line.Barcodes.Contains(q)))
            Rows.Add(r);
    }

    private async Task PostAsync()
    {
        if (Warehouse is not { } w) return;
        // Only items with an entered count are posted, including rows hidden by the filter.
        // Uncounted items keep their balance.
        var counted = _all.Where(r => r.Counted is not null).ToList();
        if (counted.Count == 0) { ErrorPresenter.Warn("أدخل الكمية المعدودة لصنف واحد على الأقل."); return; }
        if (!ErrorPresenter.Confirm($"ترحيل جرد {counted.Count} صنف في «{w.NameAr}»؟ الأصناف التي لم تُعدّ لا تتغير.")) return;
        var request = new StockCountRequest(Display.ToDateOnly(Date), w.Id,
            counted.Select(r => new StockLineRequest(r.Line.ProductId, r.Counted!.Value)).ToList(), _key,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
        StockCountResult? result = null;
        if (!await RunAsync(async () => result = await AppHost.Run((StockDocumentsService s) => s.CountAsync(request)))) return;
        ErrorPresenter.Info(result!.AlreadyExisted ? "هذا الجرد رُحّل مسبقاً برقم " + result.Number + "."
            : $"تم ترحيل الجرد رقم {result.Number}\nأصناف تغيّرت: {result.ChangedLines}\nزيادة: {Display.Money(result.Gain)} ريال · نقص: {Display.Money(result.Loss)} ريال");
        _key = $"desktop:{Guid.NewGuid():N}";
        Notes = "";
        // Reloads the sheet so it shows the posted balances and clears the counted entries.
        await RunAsync(LoadSheetAsync);
    }
}
