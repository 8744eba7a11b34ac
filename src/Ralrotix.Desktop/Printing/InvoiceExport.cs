using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Printing;
using Ralrotix.Infrastructure.Pdf;
using Ralrotix.Infrastructure.Sharing;

namespace Ralrotix.Desktop.Printing;

/// <summary>Everything the invoice window asks of a finished invoice: PDF, save, send.</summary>
public static class InvoiceExport
{
    /// <summary>
    /// Every page is rasterised at this density. A 296-unit-wide receipt becomes ceil(296 × 200 /
    /// 96) = 617 pixels wide.
    /// </summary>
    const double Dpi = 200.0;

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ralrotix", "الفواتير");

    public static string FileName(InvoicePrintModel m)
    {
        // Characters that are not allowed in file names become '-'. An empty or all-whitespace
        // number falls back to "invoice.pdf". Two invoices with the same number map to the same
        // file.
        var safe = string.Concat(m.Number.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        return (string.IsNullOrWhiteSpace(safe) ? "invoice" : safe) + ".pdf";
    }

    /// <summary>A receipt width of 0 means A4 pages; any other width gives a single receipt page
    /// of that width. Every page goes into the PDF as an image.</summary>
    public static byte[] Pdf(InvoicePrintModel m, PrintSettingsView settings, double receiptWidth)
    {
        var title = m.TitleAr + " " + m.Number;

        if (receiptWidth == 0)
        {
            var pages = InvoiceA4.BuildPages(m, settings).Select(p => Render(p, InvoiceA4.PageWidth, InvoiceA4.PageHeight)).ToList();
            return ImagePdfWriter.Write(pages, title, m.Seller.Name);
        }

        // The 8-unit padding on each side is why the receipt's width grows by 16 here and in the
        // two lines below.
        var receipt = new Border { Background = Brushes.White, Padding = new Thickness(8), Child = InvoiceLayouts.BuildReceipt(m, receiptWidth, settings) };
        // Infinite height lets the receipt report its natural height, which is then rounded up to
        // whole units for the page.
        receipt.Measure(new Size(receiptWidth + 16, double.PositiveInfinity));
        var height = Math.Ceiling(receipt.DesiredSize.Height);
        return ImagePdfWriter.Write(new[] { Render(receipt, receiptWidth + 16, height) }, title, m.Seller.Name);
    }

    /// <summary>Renders the visual over a white backdrop at 200 dpi and encodes it as JPEG.</summary>
    static PdfImagePage Render(FrameworkElement visual, double width, double height)
    {
        // The element is not in any window, so layout has to be run by hand. Without it nothing
        // would be rendered.
        visual.Measure(new Size(width, height));
        visual.Arrange(new Rect(0, 0, width, height));
        visual.UpdateLayout();

        var pxW = (int)Math.Ceiling(width * Dpi / 96.0);
        var pxH = (int)Math.Ceiling(height * Dpi / 96.0);

        // JPEG has no alpha channel. Painting white first stops any area the visual leaves
        // transparent from coming out dark.
        var backdrop = new DrawingVisual();
        using (var dc = backdrop.RenderOpen()) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));

        var bmp = new RenderTargetBitmap(pxW, pxH, Dpi, Dpi, PixelFormats.Pbgra32);
        bmp.Render(backdrop);
        bmp.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var jpg = new MemoryStream();
        encoder.Save(jpg);

        // Page size is given in points (units × 72 / 96), so 296 units wide is 222 pt.
        return new PdfImagePage(jpg.ToArray(), pxW, pxH, width * 72.0 / 96.0, height * 72.0 / 96.0);
    }

    public static string SaveToFolder(InvoicePrintModel m, byte[] pdf)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, FileName(m));
        // An existing file with the same name is overwritten.
        File.WriteAllBytes(path, pdf);
        return path;
    }

    /// <summary>One line per piece of information — what you'd read out over the phone or
    /// paste into a mail.</summary>
    public static string ShareText(InvoicePrintModel m)
    {
        var cur = m.CurrencyCode == "SAR" ? "ريال" : m.CurrencyCode;
        return $"{m.TitleAr} رقم {m.Number} من {m.Seller.Name}\n" +
               $"التاريخ: {m.IssueDate:yyyy/MM/dd}\n" +
               $"الإجمالي: {m.GrandTotal:#,##0.00} {cur}";
    }

    /// <summary>The file itself goes on the clipboard, the way Explorer's Ctrl+C would — paste it
    /// into an email or a chat with Ctrl+V.</summary>
    public static void CopyFileToClipboard(string path)
    {
        var list = new System.Collections.Specialized.StringCollection { path };
        System.Windows.Clipboard.SetFileDropList(list);
    }

    /// <summary>
    /// Buyer may be null, in which case a null phone is passed on.
    /// </summary>
    public static void OpenWhatsApp(InvoicePrintModel m)
        => Shell(ShareKit.WhatsAppUrl(m.Buyer?.Phone, ShareText(m)));

    /// <summary>A .eml with the PDF attached — opens in whatever mail client is registered for
    /// .eml, with an empty To:.</summary>
    public static void OpenEmailDraft(InvoicePrintModel m, string pdfPath)
    {
        var eml = ShareKit.EmlDraft(
            to: null,
            subject: $"{m.TitleAr} {m.Number} — {m.Seller.Name}",
            body: $"السلام عليكم،\n\nمرفق {ShareText(m)}\n\nمع التحية،\n{m.Seller.Name}",
            attachmentName: Path.GetFileName(pdfPath),
            attachment: File.ReadAllBytes(pdfPath),
            attachmentType: "application/pdf");

        // The draft goes to the temp folder under the PDF's name, so exporting the same invoice
        // again overwrites it.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(pdfPath) + ".eml");
        File.WriteAllBytes(path, eml);
        Shell(path);
    }

    /// <summary>
    /// The path is quoted so that spaces in it do not split the argument.
    /// </summary>
    public static void ShowInFolder(string path)
        => Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });

    /// <summary>Opens the file or URI with its default handler.</summary>
    public static void Shell(string target)
        => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
}
