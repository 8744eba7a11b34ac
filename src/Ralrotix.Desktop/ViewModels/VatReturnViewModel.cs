/*
 * Builds a VAT return for a chosen period and shows it on a page. The user picks a preset period
 * or edits the dates, and types manual amounts for imports, reverse charge, corrections and the
 * carried balance. LoadAsync parses those amounts into a VatManualInput, asks VatReturnService for
 * the report, caches it in _report and copies its boxes, warnings and other entries into
 * observable collections. Selecting a box filters the detail rows, and the selected box number
 * survives reloads. The cached report also drives the summary texts and enables print and Excel
 * export. Choice<T> is a plain value-and-name record.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Ralrotix.Application.Tax;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Microsoft.Win32;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// إقرار ضريبة القيمة المضافة، ويطابقه مع الأستاذ. ما يعجز عنه
/// الحساب (ضريبة الاستيراد ومعكوس الإسناد) يُدخله المستخدم يدوياً.
/// </summary>
public sealed class VatReturnViewModel : PageViewModel
{
    private DateTime? _from;
    private DateTime? _to;
    private VatReturnReport? _report;

    public VatReturnViewModel(INavigator navigator) : base(navigator)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var options = new List<VatPeriodOption>();
        // Snaps today to the first month of its calendar quarter: for August (month 8), (8 - 1) /
        // 3 * 3 + 1 = 7, so July 1.
        var quarter = new DateOnly(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        // The list holds eight quarters, newest first and starting with the current one, then
        // twelve months, so index 1 is the previous quarter.
        for (var i = 0; i < 8; i++)
        {
            // The end date is the day before the next quarter starts, so a quarter starting July 1
            // ends September 30.
            options.Add(new VatPeriodOption($"الربع {(quarter.Month - 1) / 3 + 1} — {quarter.Year}", quarter, quarter.AddMonths(3).AddDays(-1)));
            quarter = quarter.AddMonths(-3);
        }
        var month = new DateOnly(today.Year, today.Month, 1);
        for (var i = 0; i < 12; i++)
        {
            options.Add(new VatPeriodOption($"شهر {month:yyyy/MM}", month, month.AddMonths(1).AddDays(-1)));
            month = month.AddMonths(-1);
        }
        Periods = options;
        // Assigning the backing field skips the Period setter, so building the page does not start
        // a load.
        _period = Periods[1];      // الربع السابق
        _from = Display.ToDateTime(_period.From);
        _to = Display.ToDateTime(_period.To);

        RefreshCommand = new AsyncCommand(LoadAsync);
        // Print and export stay disabled until a report exists; LoadAsync calls
        // InvalidateRequerySuggested so these checks run again.
        PrintCommand = new RelayCommand(() => { if (_report is { } r) VatReturnPrinter.Preview(r, Session.TenantName); }, () => _report != null);
        ExportCommand = new RelayCommand(Export, () => _report != null && Session.Can("reports.export"));
        // A null selection makes FillDetails show every detail row.
        ShowAllCommand = new RelayCommand(() => SelectedBox = null);
    }

    public override string Title => "إقرار ضريبة القيمة المضافة";

    public IReadOnlyList<VatPeriodOption> Periods { get; }
    public ObservableCollection<VatBoxRow> Boxes { get; } = [];
    public ObservableCollection<VatDetailRow> Details { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];
    public ObservableCollection<VatOtherEntry> OtherEntries { get; } = [];

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand ShowAllCommand { get; }

    private VatPeriodOption? _period;
    /// <summary>
    /// Picking a preset overwrites From and To and reloads. Re-selecting the same option is not a
    /// change, so it does not reload. A null selection keeps the current dates.
    /// </summary>
    public VatPeriodOption? Period { get => _period; set { if (!Set(ref _period, value)) return; if (value is null) return; From = Display.ToDateTime(value.From); To = Display.ToDateTime(value.To); _ = LoadAsync(); } }
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    // المبالغ اليدوية
    private string _importsAmount = "", _importsVat = "", _reverseAmount = "", _reverseVat = "", _corrections = "", _carried = "";
    public string ImportsAmount { get => _importsAmount; set => Set(ref _importsAmount, value); }
    public string ImportsVat { get => _importsVat; set => Set(ref _importsVat, value); }
    public string ReverseAmount { get => _reverseAmount; set => Set(ref _reverseAmount, value); }
    public string ReverseVat { get => _reverseVat; set => Set(ref _reverseVat, value); }
    public string Corrections { get => _corrections; set => Set(ref _corrections, value); }
    public string Carried { get => _carried; set => Set(ref _carried, value); }

    private VatBoxRow? _selectedBox;
    public VatBoxRow? SelectedBox { get => _selectedBox; set { if (Set(ref _selectedBox, value)) FillDetails(); } }

    public string NetText => _report is { } r
        ? r.NetDue >= 0 ? $"صافي الضريبة المستحقة للسداد: {Display.Money(r.NetDue)} ر.س"
                        : $"صافي الضريبة القابلة للاسترداد/الترحيل: {Display.Money(-r.NetDue)} ر.س"
        : "";
    /// <summary>
    /// A negative NetDue is shown as a refundable or carried amount, and NetText prints its
    /// absolute value.
    /// </summary>
    public bool IsRefund => _report is { } r && r.NetDue < 0;

    public string LedgerText => _report is { } r
        ? $"المطابقة مع الأستاذ — المخرجات: الإقرار {Display.Money(r.ReturnOutputVat)} / الحسابات {Display.Money(r.LedgerOutputVat)}   ·   " +
          $"المدخلات: الإقرار {Display.Money(r.ReturnInputVat)} / الحسابات {Display.Money(r.LedgerInputVat)}   " +
          (r.LedgerMatches ? "✓ مطابق" : "✗ يوجد فرق")
        : "";
    /// <summary>
    /// With no report yet this returns true, so no mismatch is flagged before the first load.
    /// </summary>
    public bool LedgerMatches => _report?.LedgerMatches ?? true;

    public string TaxNumberText => _report is { } r
        ? $"الرقم الضريبي: {r.TaxNumber ?? "غير مسجّل"}   ·   الفترة {Display.Date(r.From)} — {Display.Date(r.To)}"
        : "";

    public bool HasOthers => OtherEntries.Count > 0;

    public string DetailsTitle => SelectedBox is { } b ? $"مستندات الخانة {b.Number}: {b.Data.Name}" : "كل المستندات";

    /// <summary>
    /// Blank text counts as a valid zero; any other text must pass SignedAmount.TrySigned.
    /// </summary>
    private static bool Parse(string s, out decimal v)
    {
        v = 0;
        return string.IsNullOrWhiteSpace(s) || SignedAmount.TrySigned(s, out v);
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        // One unparseable field stops the load before the service is called, and the previous
        // report stays in place.
        if (!Parse(ImportsAmount, out var ia) || !Parse(ImportsVat, out var iv)
            || !Parse(ReverseAmount, out var ra) || !Parse(ReverseVat, out var rv)
            || !Parse(Corrections, out var co) || !Parse(Carried, out var ca))
            throw new Ralrotix.Application.Common.ValidationException("vat.manual", "المبالغ اليدوية يجب أن تكون أرقاماً.");

        var manual = new VatManualInput(ia, iv, ra, rv, co, ca);
        _report = await AppHost.Run((VatReturnService service) => service.BuildAsync(from, to, manual));

        // Rows are rebuilt as new VatBoxRow objects, so the selection is remembered by box number
        // and looked up again afterwards.
        var keep = SelectedBox?.Number;
        Boxes.Clear();
        foreach (var box in _report.Boxes) Boxes.Add(new VatBoxRow(box));
        Warnings.Clear();
        foreach (var warning in _report.Warnings) Warnings.Add(warning);
        OtherEntries.Clear();
        foreach (var entry in _report.OtherEntries) OtherEntries.Add(entry);

        // Writes the field and raises the notification by hand, so FillDetails runs only once,
        // below. If the box number is absent from the new report, the page falls back to all
        // documents.
        _selectedBox = keep is null ? null : Boxes.FirstOrDefault(b => b.Number == keep);
        OnPropertyChanged(nameof(SelectedBox));
        FillDetails();
        // These properties are computed from _report, so the view must be told they changed.
        foreach (var p in new[] { nameof(NetText), nameof(IsRefund), nameof(LedgerText), nameof(LedgerMatches), nameof(TaxNumberText), nameof(HasOthers) })
            OnPropertyChanged(p);
        CommandManager.InvalidateRequerySuggested();
    });

    private void FillDetails()
    {
        Details.Clear();
        if (_report is null) return;
        var box = SelectedBox?.Number;
        // Boxes 6 and 12 gather others: 6 shows detail rows of boxes 1 to 5, and 12 shows boxes 7
        // to 11. Every other box matches its own number exactly.
        var rows = box switch
        {
            null => _report.Details,
            6 => _report.Details.Where(d => d.Box <= 5),    // مخرجات عادية
            12 => _report.Details.Where(d => d.Box is 7 or 8 or 9 or 10 or 11), // مشتريات عادية
            _ => _report.Details.Where(d => d.Box == box),
        };
        foreach (var d in rows) Details.Add(new VatDetailRow(d));
        OnPropertyChanged(nameof(DetailsTitle));
    }

    private void Export()
    {
        if (_report is not { } r) return;
        var dialog = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = $"إقرار-ضريبة-القيمة-المضافة-{r.From:yyyyMM}-{r.To:yyyyMM}.xlsx" };
        if (dialog.ShowDialog() != true) return;

        var rows = new List<object?[]>();
        foreach (var b in r.Boxes)
        {
            // Boxes numbered 13 and above export only their VAT column, and their amount and
            // adjustment cells are left empty.
            var total = b.Number < 13;
            rows.Add([b.Number, b.Name, total ? b.Amount : null, total ? b.Adjustment : null, b.Vat, null, null, null]);
        }
        // An empty eight-cell row separates the box table from the detail table. The next row acts
        // as the detail header inside the data, since WriteXlsx takes only one header row.
        rows.Add(new object?[8]);
        rows.Add(["الخانة", "نوع المستند", "الرقم", "التاريخ", "الطرف", "الرقم الضريبي", "المبلغ", "الضريبة"]);
        foreach (var d in r.Details)
            rows.Add([d.Box, d.DocumentType, d.Number, d.Date.ToString("yyyy-MM-dd"), d.Party, d.VatNumber, d.Amount, d.Vat]);

        try
        {
            // The using declaration closes the file when the try block exits, including when
            // writing throws. Only IOException is caught, for example when the file is locked.
            using var stream = File.Create(dialog.FileName);
            Ralrotix.Application.Common.Spreadsheet.WriteXlsx(stream, "إقرار الضريبة",
                headers: ["الخانة", "البيان", "المبلغ", "التعديلات", "ضريبة القيمة المضافة", "", "", ""],
                rows,
                columnWidths: [8, 55, 18, 16, 18, 16, 14, 14]);
            ErrorPresenter.Info("تم حفظ الملف.");
        }
        catch (IOException ex)
        {
            ErrorPresenter.Warn("تعذر حفظ الملف — قد يكون مفتوحاً في Excel.\n" + ex.Message);
        }
    }
}

public sealed record Choice<T>(T Value, string Name);
