/*
 * Lays out a financial statement as a right-to-left A4 FlowDocument and previews it in a modal
 * window with a print button. Build writes the company, title and period headers. It then adds a
 * table with code, label and amount columns, plus a comparative column when one exists, followed
 * by the statement's check text and the print time. Preview builds once at the A4 width for
 * display. After the print dialog is confirmed, it builds a fresh document sized to the printer's
 * printable area. Amount, Para and Cell format the numbers, paragraphs and table cells that Build
 * places.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.Printing;

/// <summary>
/// طباعة القوائم المالية على ورق A4 — مستقلة عن طباعة الوردية الحرارية.
/// كل قائمة تُبنى من أسطرها بهيكل ثابت مشترك:
/// اسم الكيان، اسم القائمة، الفترة وبأي عملة، الجدول، سطر التحقق،
/// تاريخ الطباعة. Build يُستدعى للمعاينة بعرض A4 النظري أدناه،
/// وللطباعة بعرض وارتفاع المساحة القابلة للطباعة لدى الطابعة.
/// </summary>
public static class StatementPrinter
{
    // A4 بالوحدات المستقلة عن الجهاز (96 dpi): 21.0 × 29.7 سم.
    private const double A4Width = 793.7;
    /// <summary>
    /// Build uses this page height for every document. Preview replaces it with the printer's
    /// printable height only on the printed copy.
    /// </summary>
    private const double A4Height = 1122.5;

    /// <summary>
    /// Modal like the shift preview: it blocks until the window closes and sends any exception from
    /// the try block to ErrorPresenter.
    /// </summary>
    public static void Preview(FinancialStatement s, string company)
    {
        try
        {
            var viewer = new FlowDocumentScrollViewer
            {
                Document = Build(s, company, A4Width),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var print = new Button
            {
                Content = "طباعة…", IsDefault = true, MinWidth = 110,
                Margin = new Thickness(0, 0, 8, 0)
            };
            print.SetResourceReference(Button.StyleProperty, "Button.Primary");
            var bar = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(12), Children = { print }
            };
            DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
            var win = new Window
            {
                Title = s.Title + " — " + s.Period,
                Width = 900, Height = 900,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma"),
                Owner = System.Windows.Application.Current.MainWindow,
                Content = new DockPanel
                {
                    Children = {
                        bar,
                        viewer
                    }
                }
            };
            // The printed document is rebuilt rather than reused, so the on-screen document keeps
            // its A4 size. Build already takes page and column width from the printable width, so
            // only the height is set here. Cancelling the dialog prints nothing.
            print.Click += (_, _) =>
            {
                var dlg = new PrintDialog();
                if (dlg.ShowDialog() != true) return;
                var doc = Build(s, company, dlg.PrintableAreaWidth);
                doc.PageHeight = dlg.PrintableAreaHeight;
                dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, win.Title);
            };
            win.ShowDialog();
        }
        catch (Exception e)
        {
            ErrorPresenter.Show(e);
        }
    }

    public static FlowDocument Build(FinancialStatement s, string company, double width)
    {
        // Page width and column width both take the width argument, so content flows in one
        // full-width column. Padding is 48 units at the sides and 40 at the top and bottom.
        var doc = new FlowDocument
        {
            PageWidth = width,
            PageHeight = A4Height,
            ColumnWidth = width,
            PagePadding = new Thickness(48, 40, 48, 40),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma"),
            FontSize = 12, FlowDirection = FlowDirection.RightToLeft,
            Background = Brushes.White, Foreground = Brushes.Black
        };
        doc.Blocks.Add(Para(company, 15, true, TextAlignment.Center));
        doc.Blocks.Add(Para(s.Title, 17, true, TextAlignment.Center));
        doc.Blocks.Add(Para(s.Period + "  (بالريال السعودي)", 12, align: TextAlignment.Center));

        // A non-null ComparativePeriod adds a fourth 130-unit column and header cell. Every data
        // row then adds a matching fourth cell under the same flag.
        bool compare = s.ComparativePeriod is not null;
        var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 14, 0, 10) };
        // The code and amount columns are fixed at 70 and 130 units, and the label column takes
        // what is left. For example, at A4 with a comparative column: 793.7 - 96 padding - 70 -
        // 130 - 130 ≈ 368 units.
        tbl.Columns.Add(new TableColumn { Width = new GridLength(70) });               // الرمز
        tbl.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) }); // البيان
        tbl.Columns.Add(new TableColumn { Width = new GridLength(130) });              // الفترة
        if (compare)
            tbl.Columns.Add(new TableColumn { Width = new GridLength(130) });          // المقارن
        var group = new TableRowGroup();
        // The header row has a light grey background, and each header cell gets a 1-unit top and
        // bottom border.
        var head = new TableRow
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE))
        };
        head.Cells.Add(Cell("الرمز", bold: true, TextAlignment.Right, 1, 1));
        head.Cells.Add(Cell("البيان", bold: true, TextAlignment.Right, 1, 1));
        head.Cells.Add(Cell(s.Period, bold: true, TextAlignment.Center, 1, 1));
        if (compare)
            head.Cells.Add(Cell(s.ComparativePeriod!, bold: true, TextAlignment.Center, 1, 1));
        group.Rows.Add(head);

        foreach (var ln in s.Lines)
        {
            // Total lines get a bold label and amounts and a light grey background. Their amount
            // cells alone get a 0.6-unit top border and a 1.6-unit bottom border; other lines have
            // no borders.
            bool bold = ln.Kind is FsLineKind.Total;
            double top = ln.Kind is FsLineKind.Total
                             ? 0.6 : 0;
            double bottom = ln.Kind == FsLineKind.Total ? 1.6 : 0;
            var row = new TableRow();
            if (ln.Kind == FsLineKind.Total)
                row.Background = new SolidColorBrush(Color.FromRgb(0xF6, 0xF6, 0xF6));
            // A null code prints as an empty cell, and the code is never bold.
            row.Cells.Add(Cell(ln.Code ?? "", bold: false, TextAlignment.Right, 0, 0));
            // Each indent level adds 16 units of Left paragraph margin to the label; for example,
            // Indent 2 gives 32.
            row.Cells.Add(Cell(ln.Label, bold, TextAlignment.Right, 0, 0,
                indent: ln.Indent * 16));
            row.Cells.Add(Cell(Amount(ln.Amount), bold, TextAlignment.Left, top, bottom));
            if (compare)
                row.Cells.Add(Cell(Amount(ln.Comparative), bold, TextAlignment.Left, top, bottom));
            group.Rows.Add(row);
        }
        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);
        doc.Blocks.Add(Para(s.Check, 10, align: TextAlignment.Right));
        doc.Blocks.Add(Para($"تاريخ الطباعة: {DateTime.Now:yyyy/MM/dd HH:mm}", 10,
            align: TextAlignment.Right));
        return doc;
    }

    /// <summary>
    /// Null gives an empty string. A negative value shows its magnitude in parentheses, so -1250
    /// becomes Money(1250) wrapped in brackets. Zero and positive values go straight to Money.
    /// </summary>
    public static string Amount(decimal? v) => v is { } a
        ? (a < 0 ? "(" + Display.Money(-a) + ")" : Display.Money(a))
        : "";

    internal static Paragraph Para(string text, double size = 12, bool bold = false,
        TextAlignment align = TextAlignment.Right) =>
        new(new Run(text)) { FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                             TextAlignment = align, Margin = new Thickness(0, 1, 0, 1) };

    /// <summary>
    /// Wraps the text in a paragraph with no vertical margin and a Left margin equal to indent. The
    /// cell has black top and bottom borders of the given thickness, 4 units of horizontal padding
    /// and 3 units of vertical padding.
    /// </summary>
    internal static TableCell Cell(string text, bool bold, TextAlignment align,
        double top, double bottom, double indent = 0)
    {
        var p = new Paragraph(new Run(text))
        {
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align, Margin = new Thickness(indent, 0, 0, 0)
        };
        return new TableCell(p)
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, top, 0, bottom),
            Padding = new Thickness(4, 3, 4, 3)
        };
    }
}
