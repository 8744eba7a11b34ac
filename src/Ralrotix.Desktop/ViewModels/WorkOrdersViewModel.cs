/*
 * Lists workshop work orders, filtered by an open-only flag and a search text, and lets the user
 * create a new order or open the selected one. Activating the page, running the refresh command,
 * or changing Search or OpenOnly all run LoadAsync. LoadAsync asks the service to ensure its setup
 * before each listing, then refills Rows and raises the outstanding-total summary.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Workshop;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>قائمة أوامر الشغل.</summary>
public sealed class WorkOrdersViewModel : PageViewModel
{
    public WorkOrdersViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        NewCommand = new RelayCommand(() => Navigator.Navigate(new WorkOrderViewModel(Navigator)), () => Session.Can("workshop.manage"));
        OpenCommand = new RelayCommand(() => { if (Selected is { } row) Navigator.Navigate(new WorkOrderViewModel(Navigator, row.Id)); }, () => Selected != null);
    }

    public override string Title => "أوامر الشغل";

    public ObservableCollection<WorkOrderSummary> Rows { get; } = [];
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }

    private string _search = "";
    public string Search
    {
        get => _search;
        // Null becomes an empty string, and only a real change starts a reload, which is not
        // awaited.
        set { if (Set(ref _search, value ?? "")) _ = LoadAsync(); }
    }

    private bool _openOnly = true;
    public bool OpenOnly
    {
        get => _openOnly;
        set { if (Set(ref _openOnly, value)) _ = LoadAsync(); }
    }

    private WorkOrderSummary? _selected;
    public WorkOrderSummary? Selected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>
    /// Changes to Rows do not notify this property, so LoadAsync raises its change after refilling.
    /// </summary>
    public string Summary => $"{Rows.Count} أمر — المستحق على العملاء: {Rows.Sum(r => r.Outstanding):N2} ريال";

    public override Task OnActivatedAsync() => LoadAsync();

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The filters are read before any await, so the query uses the values in effect when the
        // load began.
        var openOnly = OpenOnly;
        var search = Search;
        await AppHost.Run((WorkshopService service) => service.EnsureSetupAsync());
        var rows = await AppHost.Run((WorkshopService service) => service.ListAsync(openOnly, search));
        Rows.Clear();
        foreach (var row in rows) Rows.Add(row);
        OnPropertyChanged(nameof(Summary));
    });
}
