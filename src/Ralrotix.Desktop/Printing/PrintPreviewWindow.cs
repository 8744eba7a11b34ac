/*
 * Shows a preview of one invoice model and lets the user print it, save it as PDF or share it. The
 * selected entry of Formats drives everything: a ReceiptWidth of 0 means A4, built by
 * InvoiceA4.Build into a paginated DocumentViewer, while any other width builds a single receipt
 * through InvoiceLayouts.BuildReceipt. Render rebuilds the preview whenever the format or template
 * selection changes. Print and MakePdf build their own output from the same _model and _settings
 * rather than reusing the preview. Every share menu action first writes a PDF through SharedFile,
 * then hands that path to InvoiceExport.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Printing;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.Printing;

/// <summary>
/// Key is the value stored in App.Settings.InvoicePrintFormat. A ReceiptWidth of 0 marks A4; any
/// other value is the receipt width passed to BuildReceipt and used as the measure width when
/// printing.
/// </summary>
public sealed record PrintFormat(string Key, string Name, double ReceiptWidth);

/// <summary>نافذة معاينة الطباعة: هيكل الفاتورة + المقاس + الطباعة/PDF/مشاركة.</summary>
public sealed class PrintPreviewWindow : Window
{
    /// <summary>
    /// Order matters for the fallback: Formats[0], the A4 entry, is selected when the saved key
    /// matches none of these keys.
    /// </summary>
    private static readonly PrintFormat[] Formats =
    [
        new("a4", "A4", 0),
        new("80", "إيصال حراري 80 مم", 272),
        new("58", "إيصال حراري 58 مم", 180),
    ];

    private readonly InvoicePrintModel _model;
    /// <summary>
    /// Not readonly because the template combo replaces it with a copy holding the chosen template.
    /// The window never saves that choice, unlike the format choice.
    /// </summary>
    private PrintSettingsView _settings;
    private readonly ContentControl _host = new();
    private readonly ComboBox _format = new() { Width = 170, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 14, 0) };
    private readonly ComboBox _template = new() { Width = 170, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 14, 0) };
    private readonly TextBlock _templateLabel = new() { Text = "القالب", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), FontSize = 12.5, TextWrapping = TextWrapping.Wrap };

    public PrintPreviewWindow(InvoicePrintModel model, PrintSettingsView settings)
    {
        _model = model;
        _settings = settings;
        Title = $"طباعة {model.TitleAr} {model.Number}";
        Width = 1060;
        Height = 880;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("Segoe UI, Tahoma");
        FontSize = 14;
        SetResourceReference(BackgroundProperty, "Brush.Background");
        SetResourceReference(ForegroundProperty, "Brush.Text");

        _format.ItemsSource = Formats;
        // Restores the last used format. FirstOrDefault returns null for an unknown or missing
        // key, so ?? falls back to A4. Assigning before the SelectionChanged handler is attached
        // keeps construction from saving settings or rendering early.
        _format.SelectedItem = Formats.FirstOrDefault(f => f.Key == App.Settings.InvoicePrintFormat) ?? Formats[0];
        _format.SelectionChanged += (_, _) =>
        {
            // Each change is written to settings at once, so the next window opens with the same
            // format.
            App.Settings.InvoicePrintFormat = Selected.Key;
            App.Settings.Save();
            Render();
        };

        _template.ItemsSource = InvoiceTemplateInfo.All;
        _template.SelectedItem = InvoiceTemplateInfo.Of(settings.Template);
        _template.ToolTip = "لهذه الطباعة فقط. القالب الافتراضي والشعار واللون من: الإعدادات ← قوالب الفاتورة";
        _template.SelectionChanged += (_, _) =>
        {
            // Skips a null or non-template selection, but Render still runs afterwards.
            if (_template.SelectedItem is InvoiceTemplateInfo t)
            {
                // The with expression produces a new settings value that differs only in Template;
                // the settings object passed to the constructor is left as it was.
                _settings = _settings with { Template = t.Value };
            }

            Render();
        };

        var print = ToolButton("\uE749", "طباعة", primary: true);
        // IsDefault lets Enter start printing, just as IsCancel on the close button maps Escape to
        // closing.
        print.IsDefault = true;
        print.Click += (_, _) => Print();
        var pdf = ToolButton("\uEA90", "PDF");
        pdf.Click += (_, _) => SavePdf();
        var share = ToolButton("\uE72D", "مشاركة ▾");
        // A new menu is built and opened on every click, placed above the share button.
        share.Click += (_, _) => ShareMenu(share).IsOpen = true;
        var close = new Button { Content = "إغلاق", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();

        var toolbar = new WrapPanel();
        toolbar.Children.Add(new TextBlock { Text = "المقاس", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        toolbar.Children.Add(_format);
        toolbar.Children.Add(_templateLabel);
        toolbar.Children.Add(_template);
        toolbar.Children.Add(print);
        toolbar.Children.Add(pdf);
        toolbar.Children.Add(share);
        toolbar.Children.Add(close);

        var header = new StackPanel { Margin = new Thickness(16, 10, 16, 10) };
        header.Children.Add(toolbar);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        _status.Margin = new Thickness(0, 6, 0, 0);
        header.Children.Add(_status);

        var bar = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
        bar.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
        bar.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_host);
        Content = root;
        // Draws the first preview; this needs _format to have a selection and _host to be in the
        // tree, both of which are done above.
        Render();
    }

    /// <summary>
    /// The cast relies on the combo holding only Formats entries and on the constructor always
    /// setting a selection.
    /// </summary>
    private PrintFormat Selected => (PrintFormat)_format.SelectedItem;
    private string DocTitle => _model.TitleAr + " " + _model.Number;

    private static Button ToolButton(string glyph, string text, bool primary = false)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = panel, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
        b.SetResourceReference(StyleProperty, primary ? "Button.Primary" : "Button.Tool");
        return b;
    }

    private void Render()
    {
        // Chooses A4 or receipt. For example, the "80" entry has width 272, so the receipt branch
        // builds a 272-wide layout. The template picker and its label are hidden for receipts.
        var a4 = Selected.ReceiptWidth == 0;
        _template.Visibility = a4 ? Visibility.Visible : Visibility.Collapsed;
        _templateLabel.Visibility = _template.Visibility;
        if (a4)
        {
            // A4 paginates into Word-style pages — never scale it.
            _host.Content = new DocumentViewer { Document = InvoiceA4.Build(_model, _settings), FlowDirection = FlowDirection.LeftToRight };
            return;
        }

        // Receipts are a single narrow page: center it, scrollable, mild zoom.
        var page = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            Padding = new Thickness(10),
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25, Direction = 270 },
            Child = InvoiceLayouts.BuildReceipt(_model, Selected.ReceiptWidth, _settings),
            LayoutTransform = new ScaleTransform(1.25, 1.25),
        };
        // A LayoutTransform, unlike a RenderTransform, enlarges the layout size as well, so the
        // ScrollViewer's extent follows the 1.25× page and tall receipts can scroll.
        _host.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
    }

    private void Print()
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (Selected.ReceiptWidth == 0)
        {
            // Presets A4 before the dialog is shown. Any exception is swallowed, so the dialog
            // still opens with its default size.
            try { dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4); } catch { }
        }

        // Cancelling returns without printing and without touching the status text.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            if (Selected.ReceiptWidth == 0)
            {
                // A fresh document is built for printing instead of reusing the one in the viewer.
                dialog.PrintDocument(InvoiceA4.Build(_model, _settings).DocumentPaginator, DocTitle);
            }
            else
            {
                var receipt = InvoiceLayouts.BuildReceipt(_model, Selected.ReceiptWidth, _settings);
                // The receipt is never placed in a window, so it has to be measured, arranged and
                // laid out by hand before PrintVisual. The height is unbounded, so it takes its
                // natural length at the format width.
                receipt.Measure(new Size(Selected.ReceiptWidth, double.PositiveInfinity));
                receipt.Arrange(new Rect(receipt.DesiredSize));
                receipt.UpdateLayout();
                dialog.PrintVisual(receipt, DocTitle);
            }

            _status.Text = "أُرسلت الفاتورة إلى الطابعة.";
        }
        catch (Exception ex)
        {
            ErrorPresenter.Show(ex);
        }
    }

    // ===== مشاركة =====

    /// <summary>ينشئ PDF للفاتورة الحالية بالمقاس المختار.</summary>
    private byte[] MakePdf()
    {
        // Keeps whatever override cursor was active, so finally puts that one back rather than
        // clearing it, on success and on failure alike.
        var prior = System.Windows.Input.Mouse.OverrideCursor;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Passes the same width value that Render uses to choose between A4 and receipt.
            return InvoiceExport.Pdf(_model, _settings, Selected.ReceiptWidth);
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("تعذر إنشاء ملف PDF.\n" + ex.Message);
            // A null result means the user has already been warned; SavePdf and SharedFile both
            // stop on it.
            return null;
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = prior;
        }
    }

    private void SavePdf()
    {
        // Makes sure the default folder exists so the dialog can open there; CreateDirectory does
        // nothing if it already exists.
        System.IO.Directory.CreateDirectory(InvoiceExport.Folder);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "ملف PDF|*.pdf",
            FileName = InvoiceExport.FileName(_model),
            InitialDirectory = InvoiceExport.Folder,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The PDF is built only after a path is chosen, so cancelling the dialog costs nothing.
        var bytes = MakePdf();
        if (bytes == null)
        {
            return;
        }

        try
        {
            System.IO.File.WriteAllBytes(dialog.FileName, bytes);
            _status.Text = "حُفظ الملف: " + dialog.FileName;
            // فتحه مباشرة بعد الحفظ
            InvoiceExport.Shell(dialog.FileName);
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("تعذر حفظ الملف (قد يكون مفتوحاً في برنامج آخر).\n" + ex.Message);
        }
    }

    private ContextMenu ShareMenu(Button anchor)
    {
        var m = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, FlowDirection = System.Windows.FlowDirection.RightToLeft };
        m.Items.Add(Item("\uE8BD", "واتساب", ShareWhatsApp));
        m.Items.Add(Item("\uE715", "البريد الإلكتروني", ShareEmail));
        m.Items.Add(Item("\uE8C8", "نسخ ملف الفاتورة", CopyFile));
        m.Items.Add(new Separator());
        m.Items.Add(Item("\uE838", "فتح مجلد الفواتير", OpenFolder));
        return m;
    }

    private static MenuItem Item(string glyph, string text, Action action)
    {
        var m = new MenuItem { Header = text, Icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 }, Padding = new Thickness(6, 6, 18, 6) };
        // Each item's closure captures its own action, so every item runs its own share method.
        m.Click += (_, _) => action();
        return m;
    }

    /// <summary>
    /// Builds the PDF and writes it into the invoices folder, returning the saved path, or null
    /// after a warning. Every share action calls this, so every click writes the file again.
    /// </summary>
    private string SharedFile()
    {
        var bytes = MakePdf();
        if (bytes == null)
        {
            return null;
        }

        try
        {
            return InvoiceExport.SaveToFolder(_model, bytes);
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("تعذر حفظ ملف الفاتورة في مجلد الفواتير.\n" + ex.Message);
            return null;
        }
    }

    /// <summary>واتساب: يُنسخ الملف ثم يُفتح محادثة العميل (هاتفه من البطاقة) للصقه.</summary>
    private void ShareWhatsApp()
    {
        var file = SharedFile();
        if (file == null)
        {
            return;
        }

        try
        {
            InvoiceExport.CopyFileToClipboard(file);
            InvoiceExport.OpenWhatsApp(_model);
            // The message depends on whether the buyer's phone yields a number; a null Buyer
            // passes null here.
            var inChat = Ralrotix.Infrastructure.Sharing.ShareKit.WhatsAppNumber(_model.Buyer?.Phone) != null
                ? "فُتحت محادثة العميل في واتساب"
                : "اختر محادثة العميل في واتساب";
            ErrorPresenter.Info(inChat + "، ثم اضغط Ctrl+V داخل المحادثة لإرفاق ملف الفاتورة (نُسخ إلى الحافظة)، ثم إرسال.\n\nالملف: " + file, "مشاركة عبر واتساب");
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("تعذر فتح واتساب. تأكد من تثبيت واتساب أو وجود متصفح.\n" + ex.Message);
        }
    }

    /// <summary>بريد: رسالة جديدة بعنوان/بريد العميل مع نسخ الفاتورة المحفوظة.</summary>
    private void ShareEmail()
    {
        var file = SharedFile();
        if (file == null)
        {
            return;
        }

        try
        {
            InvoiceExport.OpenEmailDraft(_model, file);
            _status.Text = "فُتحت رسالة بريد جديدة والفاتورة مرفقة. أدخل بريد العميل ثم أرسل.";
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("لا يوجد برنامج بريد مثبت يفتح الرسائل (مثل Outlook أو بريد Windows).\nنُسخ ملف الفاتورة إلى الحافظة: أرفقه يدوياً في بريدك (Ctrl+V).\n" + ex.Message);
            // Fallback so the user can still attach the file by hand. A clipboard failure here is
            // ignored because the warning has already been shown.
            try { InvoiceExport.CopyFileToClipboard(file); } catch { }
        }
    }

    private void CopyFile()
    {
        var file = SharedFile();
        if (file == null)
        {
            return;
        }

        try
        {
            InvoiceExport.CopyFileToClipboard(file);
            _status.Text = "نُسخ ملف الفاتورة. الصقه (Ctrl+V) في أي محادثة أو بريد أو مجلد.";
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("تعذر النسخ إلى الحافظة، حاول مرة أخرى.\n" + ex.Message);
        }
    }

    private void OpenFolder()
    {
        // Writing the file first means there is always a current invoice file to show in the
        // folder.
        var file = SharedFile();
        if (file == null)
        {
            return;
        }

        try
        {
            InvoiceExport.ShowInFolder(file);
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn(ex.Message);
        }
    }
}
