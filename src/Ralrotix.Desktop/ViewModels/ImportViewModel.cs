/*
 * Lets the user import products, customers or suppliers from a spreadsheet in three steps. The
 * user first picks a kind they are permitted to import, then picks a file, which is read into a
 * string table and sent to ImportService for a preview. Confirming saves that preview in one
 * batch. _filePath and _preview carry state between the steps. Changing the kind wipes both.
 * Changing UpdateExisting rebuilds the preview, and ErrorsOnly only refilters the rows already
 * loaded. ImportCommand can run only once a preview exists that would create or update something.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// استيراد من Excel: نموذج للتحميل، ومعاينة قبل الحفظ، والحفظ ككتلة واحدة.
/// </summary>
public sealed class ImportViewModel : PageViewModel
{
    /// <summary>
    /// When no kind is permitted this falls back to Products, so ColumnsHelp still has a kind to
    /// describe, while the Kinds.Count checks keep the commands disabled.
    /// </summary>
    private ImportKindOption _kind;
    private string? _filePath;
    private ImportPreview? _preview;
    private bool _errorsOnly;
    private bool _updateExisting = true;
    private string _summary = "اختر نوع البيانات ثم «اختيار ملف».";

    public ImportViewModel(INavigator navigator) : base(navigator)
    {
        // Each option is kept only if Session.Can grants its permission; Customers and Suppliers
        // share one permission, so they appear or vanish together.
        Kinds = new[]
        {
            new ImportKindOption(ImportKind.Products, "الأصناف", "products.manage"),
            new ImportKindOption(ImportKind.Customers, "العملاء", "parties.manage"),
            new ImportKindOption(ImportKind.Suppliers, "الموردون", "parties.manage"),
        }.Where(k => Session.Can(k.Permission)).ToList();
        _kind = Kinds.FirstOrDefault() ?? new ImportKindOption(ImportKind.Products, "الأصناف", "products.manage");

        TemplateCommand = new RelayCommand(SaveTemplate, () => Kinds.Count > 0);
        BrowseCommand = new AsyncCommand(BrowseAsync, () => Kinds.Count > 0);
        ReloadCommand = new AsyncCommand(PreviewAsync, () => _filePath is not null);
        // A preview made only of skips and errors gives 0 + 0, so it cannot be imported.
        ImportCommand = new AsyncCommand(ImportAsync, () => _preview is { } p && p.Creates + p.Updates > 0);
    }

    public override string Title => "استيراد من Excel";

    public IReadOnlyList<ImportKindOption> Kinds { get; }
    public ObservableCollection<ImportRowView> Rows { get; } = [];

    public RelayCommand TemplateCommand { get; }
    public AsyncCommand BrowseCommand { get; }
    public AsyncCommand ReloadCommand { get; }
    public AsyncCommand ImportCommand { get; }

    public bool HasAccess => Kinds.Count > 0;

    public ImportKindOption Kind
    {
        get => _kind;
        set
        {
            // The preview was classified against the previous kind's columns, so the chosen file
            // and preview are discarded rather than reused.
            if (Set(ref _kind, value))
            {
                Clear();
                OnPropertyChanged(nameof(ColumnsHelp));
            }
        }
    }

    public bool UpdateExisting
    {
        get => _updateExisting;
        // The update flag changes how rows are classified, so an existing file is previewed again;
        // the returned task is deliberately discarded.
        set { if (Set(ref _updateExisting, value) && _filePath is not null) _ = PreviewAsync(); }
    }

    public bool ErrorsOnly
    {
        get => _errorsOnly;
        // Only the displayed rows change; the file is not re-read.
        set { if (Set(ref _errorsOnly, value)) Fill(); }
    }

    public string FileName => _filePath is null ? "لم يُختر ملف" : Path.GetFileName(_filePath);

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public string? Columns { get; private set; }

    /// <summary>شرح الأعمدة المقبولة لنوع البيانات الحالي.</summary>
    public string ColumnsHelp =>
        "الأعمدة: " + string.Join("، ", ImportService.Columns(Kind.Kind).Select(c => c.Required ? c.Header + " *" : c.Header)) +
        "\nالصف الأول عناوين. السطر بلا رمز يأخذ رمزاً تلقائياً، والمطابقة مع الموجود بالرمز"
        + (Kind.Kind == ImportKind.Products ? "." : " (أو بالاسم إن لم يوجد رمز).")
        + (Kind.Kind == ImportKind.Products ? "\nالكميات الافتتاحية لا تُستورد هنا — أدخلها بالجرد أو التسوية بعد الاستيراد." : "");

    /// <summary>
    /// Returns the page to its pre-file state, which also disables Reload and Import because both
    /// depend on _filePath and _preview.
    /// </summary>
    private void Clear()
    {
        _filePath = null;
        _preview = null;
        Rows.Clear();
        Columns = null;
        OnPropertyChanged(nameof(Columns));
        OnPropertyChanged(nameof(FileName));
        Summary = "اختر «اختيار ملف».";
    }

    /// <summary>حفظ نموذج فارغ بالأعمدة وسطر مثال.</summary>
    private void SaveTemplate()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = Kind.Kind switch
            {
                ImportKind.Products => "نموذج-استيراد-الأصناف.xlsx",
                ImportKind.Customers => "نموذج-استيراد-العملاء.xlsx",
                _ => "نموذج-استيراد-الموردين.xlsx",
            },
        };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // File.Create overwrites an existing file; a file locked by another program surfaces
            // as the IOException handled below.
            using var stream = File.Create(dialog.FileName);
            ImportService.WriteTemplate(Kind.Kind, stream);
            ErrorPresenter.Info("تم حفظ النموذج. احذف سطر المثال واملأ بياناتك، ثم اختر الملف هنا.");
        }
        catch (IOException ex)
        {
            ErrorPresenter.Warn("تعذر حفظ الملف — قد يكون مفتوحاً في Excel.\n" + ex.Message);
        }
    }

    private async Task BrowseAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        { Filter = "Excel أو CSV (*.xlsx;*.csv)|*.xlsx;*.xlsm;*.csv;*.txt|كل الملفات (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        _filePath = dialog.FileName;
        OnPropertyChanged(nameof(FileName));
        await PreviewAsync();
    }

    private async Task PreviewAsync()
    {
        if (_filePath is null) return;
        _preview = null;
        Rows.Clear();
        List<string[]> table;
        try
        {
            // FileShare.ReadWrite lets the file be read even while another program holds it open
            // for writing.
            using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            table = Spreadsheet.Read(stream, _filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorPresenter.Warn("تعذر فتح الملف:\n" + ex.Message);
            return;
        }
        catch (Exception ex)
        {
            // Any other failure from reading or parsing is shown in full and leaves no preview.
            ErrorPresenter.Show(ex);
            return;
        }

        // The kind and update flag are copied before the awaited service call, so the preview uses
        // the values in effect when it started.
        var kind = Kind.Kind;
        var update = UpdateExisting;
        ImportPreview? preview = null;
        // On failure _preview stays null and Rows stays empty, so Import remains disabled.
        if (await RunAsync(async () => preview = await AppHost.Run<ImportService, ImportPreview>(
                s => s.PreviewAsync(kind, table, update))) is false)
        {
            Summary = "تعذرت قراءة الملف.";
            return;
        }
        _preview = preview;
        Columns = "الأعمدة المعروفة: " + string.Join("، ", _preview!.RecognizedColumns)
                  + (_preview.IgnoredColumns.Count > 0 ? "\nأعمدة تم تجاهلها: " + string.Join("، ", _preview.IgnoredColumns) : "");
        OnPropertyChanged(nameof(Columns));
        // For example, 10 rows with 6 new, 2 updates, 1 skip and 1 error produce the counts line
        // plus the note about erroneous rows.
        Summary = $"{_preview.Rows.Count} سطر: جديد {_preview.Creates} · تحديث {_preview.Updates} · تخطٍّ {_preview.Skips} · أخطاء {_preview.Errors}"
                  + (_preview.Errors > 0 ? "  — الأسطر الخاطئة لن تُحفظ؛ صحّحها في الملف ثم «إعادة القراءة»." : "");
        Fill();
    }

    private void Fill()
    {
        Rows.Clear();
        if (_preview is null) return;
        // With ErrorsOnly set, only rows whose action is Error are listed; otherwise every row is
        // listed.
        foreach (var row in _preview.Rows.Where(r => !ErrorsOnly || r.Action == ImportAction.Error))
            Rows.Add(new ImportRowView(row));
    }

    private async Task ImportAsync()
    {
        // The preview is captured once so the rows saved are exactly those counted in the
        // confirmation message.
        var p = _preview;
        if (p is null) return;
        if (!ErrorPresenter.Confirm(
                $"حفظ {p.Creates} جديد و{p.Updates} تحديث؟"
                + (p.Errors > 0 ? $"\n\nسيتم تجاهل {p.Errors} سطر فيه أخطاء." : "")
                + "\n\nالحفظ كتلة واحدة: إذا فشل أي سطر لا يُحفظ شيء.", "تأكيد الاستيراد"))
            return;

        ImportResult? result = null;
        // The stored preview is imported without re-reading the file; on failure the state is kept
        // so the user can retry.
        if (await RunAsync(async () => result = await AppHost.Run<ImportService, ImportResult>(
                s => s.ImportAsync(p))) is false)
            return;
        ErrorPresenter.Info($"تم الاستيراد بنجاح.\nجديد: {result!.Created}\nتحديث: {result.Updated}\nلم يُحفظ: {result.Skipped}");
        // Clearing after success prevents the same preview from being imported a second time.
        Clear();
    }
}
