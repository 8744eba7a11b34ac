/*
 * Turns each e-invoice view into display strings and lists them for a chosen date range, with
 * commands to send the pending queue, resubmit a rejected document or save its XML. All service
 * work goes through AppHost.Run inside RunAsync, and each result is captured from the lambda and
 * read only when RunAsync reports success. After a send or a resubmit, LoadAsync rebuilds Rows
 * from scratch, and that reload is also what raises the change notice for Summary.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Desktop.ViewModels;

public sealed record EInvoiceRow(EInvoiceView Data)
{
    public long Icv => Data.Icv;
    public string Number => Data.DocumentNumber;
    /// <summary>
    /// When the view carries no type name, a label is built from Kind and Simplified instead.
    /// </summary>
    public string Type => string.IsNullOrEmpty(Data.TypeName) ? Ralrotix.Domain.EInvoicing.EInvoiceKinds.Label(Data.Kind, Data.Simplified) : Data.TypeName!;
    public string XmlCode => Data.XmlTypeCode ?? "—";
    /// <summary>
    /// Sales invoices show no original; any other kind shows the referenced number, or a "missing"
    /// marker when the XML carries none.
    /// </summary>
    public string Original => Data.Kind == EInvoiceKind.SalesInvoice ? "" : (Data.XmlOriginalNumber ?? "مفقود ✗");
    /// <summary>
    /// A null XmlMismatch means the XML agrees with the document; otherwise its text is shown after
    /// a cross.
    /// </summary>
    public string XmlCheck => Data.XmlMismatch == null ? "مطابق ✓" : "✗ " + Data.XmlMismatch;
    public string Date => Display.Date(Data.IssueDate);
    public string Total => Display.Money(Data.Total);
    public string Tax => Display.Money(Data.Tax);
    /// <summary>
    /// Pending splits on Attempts to mark a retry, and Reported and Cleared split on
    /// ResubmissionOf. Every other status falls to the last arm, which splits first on Superseded
    /// and then on Simplified.
    /// </summary>
    public string Status => Data.Status switch
    {
        EInvoiceStatus.Pending => Data.Attempts > 0 ? "معلّقة (إعادة)" : "معلّقة",
        EInvoiceStatus.Reported => Data.ResubmissionOf == null ? "مُبلّغ عنها ✓" : "مُبلّغ عنها بعد الإعادة ✓",
        EInvoiceStatus.Cleared => Data.ResubmissionOf == null ? "معتمدة ✓" : "معتمدة بعد الإعادة ✓",
        EInvoiceStatus.AcceptedWithWarnings => "مقبولة بتحذيرات",
        _ => Data.Superseded ? "مرفوضة — أُعيد إرسالها"
            : (Data.Simplified ? "رفض الإبلاغ ✗ (صادرة — أعد الإبلاغ)"
                               : "رفض الاعتماد ✗ (غير صالحة — لا تُسلَّم)"),
    };
    /// <summary>
    /// A rejected document that has already been superseded by a resubmission is not treated as
    /// rejected, so it is left out of Summary and cannot be resubmitted again.
    /// </summary>
    public bool IsRejected => Data.Status == EInvoiceStatus.Rejected && !Data.Superseded;
    /// <summary>
    /// Guid.Empty is shown as an empty cell rather than a string of zeros.
    /// </summary>
    public string Uuid => Data.InvoiceUuid == Guid.Empty ? "" : Data.InvoiceUuid.ToString();
    public string Messages => Data.Messages ?? "";
}

/// <summary>سجل الفواتير الإلكترونية وحالاتها مع ZATCA.</summary>
public sealed class EInvoicesViewModel : PageViewModel
{
    public ObservableCollection<EInvoiceRow> Rows { get; } = new();

    private EInvoiceRow? _selected;
    public EInvoiceRow? Selected
    {
        get => _selected;
        // SelectedMessages is computed from Selected, so it has to be raised by hand whenever the
        // selection actually changes.
        set { if (Set(ref _selected, value)) OnPropertyChanged(nameof(SelectedMessages)); }
    }
    /// <summary>
    /// The link to the original appears only when Original is non-empty, and the messages go on
    /// their own line, with a placeholder when there are none.
    /// </summary>
    public string SelectedMessages => Selected is null ? ""
        : $"{Selected.Type} {Selected.Number} — رمز النوع في XML: {Selected.XmlCode}"
          + (Selected.Original.Length > 0 ? " — مرتبط بالفاتورة " + Selected.Original : "")
          + " — " + Selected.XmlCheck + "\n"
          + (string.IsNullOrEmpty(Selected.Messages) ? "لا رسائل." : Selected.Messages);
    /// <summary>
    /// The range defaults to the last 30 days, up to and including today.
    /// </summary>
    private DateTime? _from = DateTime.Today.AddDays(-30);
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    private DateTime? _to = DateTime.Today;
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    /// <summary>
    /// Summary is recomputed from Rows on each read, but only LoadAsync raises its change notice.
    /// </summary>
    public string Summary => $"{Rows.Count} مستند · معلّقة {Rows.Count(r => r.Data.Status == EInvoiceStatus.Pending)} · مرفوضة {Rows.Count(r => r.IsRejected)}";

    public EInvoicesViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        SendCommand = new AsyncCommand(SendAsync);
        ExportCommand = new AsyncCommand(ExportAsync, () => Selected is not null);
        // Enabled only for a rejected row that has not been superseded, and only for a user
        // holding either of the two permissions.
        ResubmitCommand = new AsyncCommand(ResubmitAsync, () => Selected is { IsRejected: true } && (Session.Can("einvoicing.manage") || Session.Can("sales.post")));
        SetupCommand = new RelayCommand(() => Navigator.NavigateTo("einvoicing"));
    }

    public override string Title => "سجل الفواتير الإلكترونية";

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand SendCommand { get; }
    public AsyncCommand ExportCommand { get; }
    public AsyncCommand ResubmitCommand { get; }
    public RelayCommand SetupCommand { get; }

    public async override Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var fromD = Display.ToDateOnly(From);
            var toD = Display.ToDateOnly(To);
            Rows.Clear();
            foreach (var v in await AppHost.Run((EInvoiceService s) => s.ListAsync(fromD, toD)))
                Rows.Add(new EInvoiceRow(v));
            OnPropertyChanged(nameof(Summary));
        });
    }

    public override Task OnActivatedAsync() => LoadAsync();

    /// <summary>يرسل الطابور ثم يُحدّث.</summary>
    private async Task SendAsync()
    {
        EInvoiceProcessResult? r = null;
        // r is assigned inside the lambda; a false result from RunAsync means the call failed, so
        // nothing is reloaded or reported.
        if (!await RunAsync(async () => r = await AppHost.Run((EInvoiceService s) => s.ProcessAsync())))
            return;
        await LoadAsync();
        // The background worker is kicked only after the list has been reloaded.
        EInvoicingBackground.Kick();
        ErrorPresenter.Info(
            $"خُتمت {r!.Issued} · قُبلت {r.Accepted} · بتحذيرات {r.Warnings} · مرفوضة {r.Rejected} · معلقة {r.StillPending}"
            + (r.Error != null ? "\n\n" + r.Error : ""), "دفتر الحسابات");
    }

    /// <summary>يعيد إرسال مستند مرفوض بعد إصلاح سبب الرفض.</summary>
    private async Task ResubmitAsync()
    {
        // Selected is copied first so the confirmation and the service call act on the same row
        // even if the selection changes.
        var row = Selected;
        if (row == null) return;
        if (!ErrorPresenter.Confirm(
            (row.Data.Simplified
                ? "الفاتورة المبسطة سُلّمت للعميل فهي صادرة: يُعاد الإبلاغ عنها بعد الإصلاح."
                : "الفاتورة الضريبية المرفوضة غير صالحة: تُعاد للاعتماد بعد الإصلاح، ولا تُسلَّم للمشتري قبل اعتمادها.")
            + "\n\nهل أصلحت سبب الرفض (راجع الرسائل أسفل الشاشة)؟\n"
            + "سيُرسل مستند إلكتروني جديد للمستند " + row.Number + " برقمه نفسه ومعرّف UUID ورقم تسلسلي جديدين، ويبقى المرفوض في السجل.",
            "إعادة الإرسال بعد الإصلاح"))
            return;
        // Only the id is passed; the service sends a new document, and the rejected one stays in
        // the log.
        var id = row.Data.Id;
        EInvoiceProcessResult? r = null;
        if (!await RunAsync(async () => r = await AppHost.Run((EInvoiceService s) => s.ResubmitAsync(id))))
            return;
        await LoadAsync();
        // Acceptance is checked first, then rejection; any other outcome is reported as pending,
        // together with the service's error text.
        ErrorPresenter.Info(r!.Accepted > 0 ? "قُبل المستند بعد إعادة الإرسال ✓"
            : r.Rejected > 0 ? "رُفض مرة أخرى — راجع الرسائل." : "معلّق: " + r.Error, "دفتر الحسابات");
    }

    private async Task ExportAsync()
    {
        var row = Selected;
        if (row == null) return;
        (string? Invoice, string? Xml) x = default;
        // The result pairs a suggested file name with the XML text, and either may be null.
        if (!await RunAsync(async () => x = await AppHost.Run((EInvoiceService s) => s.GetXmlAsync(row.Data.Id))))
            return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "XML (*.xml)|*.xml",
            FileName = x.Invoice ?? "einvoice.xml",
        };
        // A cancelled dialog or an empty file name ends the export without writing.
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.FileName)) return;
        try
        {
            // Written as UTF-8 without a byte order mark; a null XML produces an empty file.
            File.WriteAllText(dlg.FileName, x.Xml ?? "", new UTF8Encoding(false));
            ErrorPresenter.Info("تم حفظ ملف XML.", "دفتر الحسابات");
        }
        catch (IOException ex)
        {
            // Only IOException is handled here.
            ErrorPresenter.Warn("تعذر حفظ الملف.\n" + ex.Message, "تنبيه");
        }
    }
}
