/*
 * Lists payroll runs and lets the user open one or create a run for a chosen month. Loading clears
 * Rows and refills them from PayrollService. Creating a run reloads the list, then navigates to
 * the new run's page using the id the service returns.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>قائمة مسيرات الرواتب — إنشاء واحد لكل شهر.</summary>
public sealed class PayrollRunsViewModel : PageViewModel
{
    private PayrollRunRow? _selected;
    /// <summary>
    /// Defaults to the first day of the current month.
    /// </summary>
    private DateTime? _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public PayrollRunsViewModel(INavigator navigator)
        : base(navigator)
    {
        // Create is enabled only for sessions holding the payroll.manage permission; Open is
        // enabled only while a row is selected.
        CreateCommand = new AsyncCommand(CreateAsync, () => Session.Can("payroll.manage"));
        OpenCommand = new RelayCommand(() =>
        {
            if (Selected is not null) Navigator.Navigate(new PayrollRunViewModel(Navigator, Selected.Data.Id));
        }, () => Selected is not null);
        EmployeesCommand = new RelayCommand(() => Navigator.NavigateTo("employees"));
    }

    public override string Title => "مسيرات الرواتب";

    public ObservableCollection<PayrollRunRow> Rows { get; } = new();

    public AsyncCommand CreateCommand { get; }

    public RelayCommand OpenCommand { get; }

    public RelayCommand EmployeesCommand { get; }

    public PayrollRunRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>الشهر الجديد (يوم أول).</summary>
    public DateTime? Month
    {
        get => _month;
        set => Set(ref _month, value);
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Rows are cleared before the fetch, so the list stays empty while the service call is
        // pending.
        Rows.Clear();
        var items = await AppHost.Run<PayrollService, IReadOnlyList<PayrollRunSummary>>(s => s.ListRunsAsync());
        foreach (var item in items) Rows.Add(new PayrollRunRow(item));
    });

    /// <summary>
    /// Each activation reloads, so returning from a run page shows current data.
    /// </summary>
    public override Task OnActivatedAsync() => LoadAsync();

    private async Task CreateAsync()
    {
        if (Month is not DateTime m)
        {
            ErrorPresenter.Warn("اختر الشهر.");
            return;
        }

        // The lambda captures the id; if RunAsync reports failure, the method returns without
        // reloading or navigating.
        Guid id = default;
        if (!await RunAsync(async () => id = await AppHost.Run<PayrollService, Guid>(s => s.CreateRunAsync(m.Year, m.Month))))
            return;

        await LoadAsync();
        Navigator.Navigate(new PayrollRunViewModel(Navigator, id));
    }
}
