/*
 * Renders a VatReturnReport as a right-to-left FlowDocument and shows it in a modal preview window
 * with a print button. Preview builds the document at the A4 width from InvoiceA4 for the screen.
 * Printing builds a fresh document sized to the chosen printer's printable area and sends it
 * through that dialog's paginator. Build lays out a header, a five-column box table, the net
 * position, the ledger reconciliation, the warnings and a footer, using Para for every text block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ralrotix.Application.Tax;

namespace Ralrotix.Desktop.Printing;

/// <summary>
/// Preview + print of the VAT return summary: an on-screen preview, and printing through a
/// PrintDialog with the document laid out to the printer's printable area.
/// </summary>
public static class VatReturnPrinter
{
    public static void Preview(VatReturnReport r, string company)
    {
        // Failures while building or showing the preview go to ErrorPresenter instead of reaching
        // the caller.
        try
        {
            var viewer = new FlowDocumentScrollViewer { Document = Build(r, company, InvoiceA4.PageWidth), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var printButton = new Button { Content = "طباعة…", IsDefault = true, MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
            // A dynamic resource lookup, so the button takes the "Button.Primary" style from
            // whatever resources are in scope.
            printButton.SetResourceReference(FrameworkElement.StyleProperty, "Button.Primary");

            // The main window is the owner so CenterOwner has something to center on.
            var window = new Window
            {
                Title = "إقرار ضريبة القيمة المضافة",
                Width = 900,
                Height = 900,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = new FontFamily("Segoe UI, Tahoma"),
                Owner = System.Windows.Application.Current.MainWindow,
            };
            printButton.Click += (_, _) =>
            {
                var dlg = new PrintDialog();
                // Cancelling the print dialog prints nothing.
                if (dlg.ShowDialog() != true) return;
                // The document is rebuilt, not reused, so its width matches the selected printer
                // rather than the A4 preview.
                var doc = Build(r, company, dlg.PrintableAreaWidth);
                // Replaces Build's A4 page height so pagination follows the printer's printable
                // height.
                doc.PageHeight = dlg.PrintableAreaHeight;
                dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, window.Title);
            };

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
            toolbar.Children.Add(printButton);
            // The toolbar docks at the top and the viewer, added last, fills the remaining space.
            var root = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            root.Children.Add(viewer);
            window.Content = root;
            // Blocks until the user closes the preview.
            window.ShowDialog();
        }
        catch (System.Exception ex)
        {
            Infrastructure.ErrorPresenter.Show(ex);
        }
    }

    /// <summary>Builds the one-page VAT-return table document.</summary>
    public static FlowDocument Build(VatReturnReport r, string company, double width)
    {
        // Creates a thin gray bordered cell; bold is used for header cells and total rows.
        TableCell Cell(string text, bool bold, TextAlignment align) =>
            new(new Paragraph(new Run(text)) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align })
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 3, 4, 3),
            };

        // ColumnWidth equal to the page width keeps the FlowDocument from splitting text into
        // several columns.
        var doc = new FlowDocument
        {
            PageWidth = width,
            PageHeight = InvoiceA4.PageHeight,
            ColumnWidth = width,
            PagePadding = new Thickness(40, 36, 40, 36),
            FontFamily = new FontFamily("Segoe UI, Tahoma"),
            FontSize = 11.5,
            FlowDirection = FlowDirection.RightToLeft,
            Background = Brushes.White,
            Foreground = Brushes.Black,
        };

        doc.Blocks.Add(Para(company, 15, true, TextAlignment.Center));
        doc.Blocks.Add(Para("إقرار ضريبة القيمة المضافة", 17, true, TextAlignment.Center));
        // A null TaxNumber prints as a dash; the dates are formatted with the current culture, so
        // its date separator and calendar apply.
        doc.Blocks.Add(Para($"الفترة من {r.From:yyyy/MM/dd} إلى {r.To:yyyy/MM/dd}   ·   الرقم الضريبي: {r.TaxNumber ?? "—"}   ·   بالريال السعودي", 11, false, TextAlignment.Center));

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 12, 0, 8) };
        // Widths are in device-independent units, in the same order as the header; the 0 entry
        // becomes a star column that takes the remaining width.
        foreach (var w in new double[] { 40, 0, 110, 100, 110 })
            table.Columns.Add(new TableColumn { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });

        var group = new TableRowGroup();
        var header = new TableRow { Background = new SolidColorBrush(Color.FromRgb(238, 238, 238)) };
        foreach (var h in new[] { "#", "البيان", "المبلغ", "التعديلات", "الضريبة" })
            header.Cells.Add(Cell(h, true, TextAlignment.Center));
        group.Rows.Add(header);

        // One row per box, in the report's order; total boxes get bold text and a gray slightly
        // lighter than the header's.
        foreach (var b in r.Boxes)
        {
            var row = new TableRow();
            if (b.IsTotal) row.Background = new SolidColorBrush(Color.FromRgb(244, 244, 244));
            row.Cells.Add(Cell(b.Number.ToString(), b.IsTotal, TextAlignment.Center));
            row.Cells.Add(Cell(b.Name, b.IsTotal, TextAlignment.Right));
            // From box 13 upward, the amount and adjustment cells are blank and only VAT shows;
            // box 12 shows all three values.
            row.Cells.Add(Cell(b.Number >= 13 ? "" : StatementPrinter.Amount(b.Amount), b.IsTotal, TextAlignment.Left));
            row.Cells.Add(Cell(b.Number >= 13 ? "" : StatementPrinter.Amount(b.Adjustment), b.IsTotal, TextAlignment.Left));
            row.Cells.Add(Cell(StatementPrinter.Amount(b.Vat), b.IsTotal, TextAlignment.Left));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        // Zero or positive NetDue is labelled payable; a negative value is negated under the
        // refundable label, so -250 prints as 250.
        doc.Blocks.Add(Para(r.NetDue >= 0
            ? $"صافي الضريبة المستحقة للسداد: {Infrastructure.Display.Money(r.NetDue)}"
            : $"صافي الضريبة القابلة للاسترداد: {Infrastructure.Display.Money(-r.NetDue)}", 13, true));
        // The check or cross comes from LedgerMatches and is not recomputed from the four figures
        // shown.
        doc.Blocks.Add(Para($"المطابقة مع الأستاذ العام — المخرجات {Infrastructure.Display.Money(r.LedgerOutputVat)} مقابل {Infrastructure.Display.Money(r.ReturnOutputVat)}، " +
                           $"المدخلات {Infrastructure.Display.Money(r.LedgerInputVat)} مقابل {Infrastructure.Display.Money(r.ReturnInputVat)} " +
                           (r.LedgerMatches ? "✓" : "✗"), 10.5, false));
        foreach (var w in r.Warnings)
            doc.Blocks.Add(Para("• " + w, 10.5, false));

        doc.Blocks.Add(Para("هذا ملخص للمراجعة. الإقرار الرسمي يُقدَّم عبر بوابة هيئة الزكاة والضريبة والجمارك.", 10, false));
        // Local time at build, so the preview and a later printout can carry different timestamps.
        doc.Blocks.Add(Para($"تاريخ الطباعة: {System.DateTime.Now:yyyy/MM/dd HH:mm}", 10, false));
        return doc;
    }

    /// <summary>
    /// Default arguments give regular, right-aligned text at the document's 11.5 size with thin
    /// vertical margins.
    /// </summary>
    internal static Paragraph Para(string text, double size = 11.5, bool bold = false, TextAlignment align = TextAlignment.Right) =>
        new(new Run(text))
        {
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align,
            Margin = new Thickness(0, 1, 0, 1),
        };
}
