/*
 * Shows a trial balance for a date range and can export it to CSV. LoadAsync, which RefreshCommand
 * also runs, fills an empty From with the fiscal-year start and queries LedgerQueryService. It
 * keeps the result in _result, rebuilds Rows and raises change notifications for the three
 * properties computed from _result. Export is enabled only when a result exists and the session
 * allows "reports.export". It writes each row plus a totals line to a file picked in a save
 * dialog.
 */
using System.Collections.ObjectModel;

using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>The trial balance: opening → period → closing, with the control total and the
/// is-it-balanced verdict.</summary>
public sealed class TrialBalanceViewModel : PageViewModel
{
    private DateTime? _from;
    private DateTime? _to = DateTime.Today;
    /// <summary>
    /// Holds the last loaded trial balance. TotalsText, BalanceText, IsBalanced and Export all read
    /// it, and it stays null until a load completes.
    /// </summary>
    private TrialBalance? _result;

    public TrialBalanceViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        ExportCommand  = new RelayCommand(Export,
            () => _result is not null && Session.Can("reports.export"));
    }

    public override string Title => "ميزان المراجعة";

    public ObservableCollection<TrialRow> Rows { get; } = [];

    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To   { get => _to;   set => Set(ref _to, value); }

    public string TotalsText => _result is null ? ""
        : $"الإجماليات — افتتاحي: {Display.Money(_result.TotalOpeningDebit)} / {Display.Money(_result.TotalOpeningCredit)}   ·   " +
          $"الحركة: {Display.Money(_result.TotalPeriodDebit)} / {Display.Money(_result.TotalPeriodCredit)}   ·   " +
          $"الختامي: {Display.Money(_result.TotalClosingDebit)} / {Display.Money(_result.TotalClosingCredit)}";

    public string BalanceText => _result is null ? "" : _result.IsBalanced ? "الميزان متوازن ✓" : "الميزان غير متوازن ✗";

    /// <summary>
    /// Reports true while nothing is loaded, so no imbalance is flagged before the first result.
    /// </summary>
    public bool IsBalanced => _result?.IsBalanced ?? true;

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand ExportCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The ??= fills From only when it is null, so a date the user entered survives a refresh.
        From ??= Display.ToDateTime(await Lookups.FiscalYearStartAsync());
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        _result = await AppHost.Run<LedgerQueryService, TrialBalance>(s => s.GetTrialBalanceAsync(from, to));
        Rows.Clear();
        foreach (var s in _result.Rows) Rows.Add(new TrialRow(s));
        // These computed properties have no setters, so they must be raised by hand after _result
        // changes, or the summary would keep showing old text.
        OnPropertyChanged(nameof(TotalsText));
        OnPropertyChanged(nameof(BalanceText));
        OnPropertyChanged(nameof(IsBalanced));
    }, busy: false);

    private void Export()
    {
        if (_result is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "CSV (*.csv)|*.csv",
            FileName = $"trial-balance-{_result.From:yyyyMMdd}-{_result.To:yyyyMMdd}.csv"
        };
        if (dlg.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("رمز الحساب,اسم الحساب,النوع,افتتاحي مدين,افتتاحي دائن,حركة مدين,حركة دائن,ختامي مدين,ختامي دائن");
        // Q quotes a field and doubles any embedded quote, e.g. a"b becomes "a""b", so commas or
        // quotes in names stay inside one column.
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        // N writes amounts with two decimals in the invariant culture, e.g. 1234.5 becomes
        // 1234.50, so the separator is a dot regardless of locale.
        static string N(decimal d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var r in _result.Rows)
            sb.AppendLine(string.Join(',', Q(r.Code), Q(r.NameAr), Q(Display.Of(r.Type)),
                N(r.OpeningDebit), N(r.OpeningCredit), N(r.PeriodDebit), N(r.PeriodCredit), N(r.ClosingDebit), N(r.ClosingCredit)));
        // The totals line leaves the name and type columns empty so its amounts line up under the
        // same headers as the rows.
        sb.AppendLine(string.Join(',', Q("الإجمالي"), "", "",
            N(_result.TotalOpeningDebit), N(_result.TotalOpeningCredit), N(_result.TotalPeriodDebit), N(_result.TotalPeriodCredit),
            N(_result.TotalClosingDebit), N(_result.TotalClosingCredit)));

        // UTF8Encoding(true) writes a byte order mark, which marks the file as UTF-8 for programs
        // that look for one when reading the Arabic text.
        System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        ErrorPresenter.Info("تم تصدير الميزان.", "نظام الحسابات");
    }
}
