/*
 * Renders a shift's totals as a narrow right-to-left FlowDocument and shows it in a modal preview
 * window with a print button. Preview calls Build once for the on-screen viewer and again after
 * the user confirms the print dialog. The printed copy therefore gets the printer's printable
 * width, while the preview keeps Build's fixed 272-unit width. Build stacks header paragraphs, a
 * two-column totals table filled by a local Row helper, and two signature lines, with Para making
 * every paragraph.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ralrotix.Application.Operations;

namespace Ralrotix.Desktop.Printing;

/// <summary>
/// طباعة التقرير بطباعة ويندوز الصحيحة (FlowDocument) — لا عمليات خام.
/// عند الطباعة يُحسب العرض من مساحة الطابعة القابلة للطباعة.
/// </summary>
public static class ShiftReportPrinter
{
    /// <summary>
    /// Runs modally: ShowDialog blocks until the preview window closes. Exceptions thrown in the
    /// try block go to ErrorPresenter instead of reaching the caller.
    /// </summary>
    public static void Preview(ShiftView s, string title)
    {
        try
        {
            var doc = Build(s, title);
            var viewer = new FlowDocumentScrollViewer
            {
                Document = doc,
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
            // Docking the bar to the top lets the viewer, the last DockPanel child, fill the rest
            // of the window.
            DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
            var win = new Window
            {
                Title = title + " — " + s.Number,
                Width = 420, Height = 760,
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
            // A second document is built for printing, so the width change below applies only to
            // the printed copy and the previewed document stays at 272 units. Cancelling the
            // dialog prints nothing.
            print.Click += (_, _) =>
            {
                var dlg = new PrintDialog();
                if (dlg.ShowDialog() != true) return;
                var doc2 = Build(s, title);
                // Page width and column width both follow the printer, so the single column spans
                // the whole printable width.
                doc2.PageWidth = dlg.PrintableAreaWidth;
                doc2.ColumnWidth = dlg.PrintableAreaWidth;
                dlg.PrintDocument(((IDocumentPaginatorSource)doc2).DocumentPaginator, win.Title);
            };
            win.ShowDialog();
        }
        catch (Exception e)
        {
            Infrastructure.ErrorPresenter.Show(e);
        }
    }

    public static FlowDocument Build(ShiftView s, string title)
    {
        // Page and column width are fixed at 272 units with 6 units of padding. Preview overrides
        // both widths only when printing.
        var doc = new FlowDocument
        {
            PageWidth = 272,
            ColumnWidth = 272,
            PagePadding = new Thickness(6),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma"),
            FontSize = 11, FlowDirection = FlowDirection.RightToLeft,
            Background = Brushes.White, Foreground = Brushes.Black
        };

        doc.Blocks.Add(Para(title, 13, true, TextAlignment.Center));
        doc.Blocks.Add(Para("الوردية " + s.Number, 12, true, TextAlignment.Center));
        doc.Blocks.Add(Para("الكاشير: " + s.UserName, 11, align: TextAlignment.Right));
        doc.Blocks.Add(Para($"الفتح: {s.OpenedAt.ToLocalTime():yyyy/MM/dd HH:mm}", 11, align: TextAlignment.Right));
        // An open shift (ClosedAt null) prints the current local time as the report time. A closed
        // shift prints its closing time converted to local time.
        doc.Blocks.Add(Para(s.ClosedAt is null ? $"وقت التقرير: {DateTime.Now:yyyy/MM/dd HH:mm}"
                           : $"الإغلاق: {s.ClosedAt.Value.ToLocalTime():yyyy/MM/dd HH:mm}", 11, align: TextAlignment.Right));

        // جدول المجاميع.
        var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 6) };
        // Star widths of 1.4 and 1.0 give labels 1.4/2.4 of the width, about 58%, and values the
        // rest.
        tbl.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        var group = new TableRowGroup();

        // Adds one label/value row. The line flag gives both cells a 1-unit top border to start a
        // section, and bold applies to both texts. Values are left-aligned, opposite the
        // right-aligned labels.
        void Row(string label, string value, bool bold = false, bool line = false)
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell(Para(label, 11, bold)) {
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, line ? 1 : 0, 0, 0),
                Padding = new Thickness(0, 2, 0, 2)
            });
            row.Cells.Add(new TableCell(Para(value, 11, bold, TextAlignment.Left)) {
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, line ? 1 : 0, 0, 0),
                Padding = new Thickness(0, 2, 0, 2)
            });
            group.Rows.Add(row);
        }

        var t = s.Totals;
        Row("عدد الفواتير", t.InvoiceCount.ToString());
        Row("مبيعات نقدية", Infrastructure.Display.Money(t.CashSales));
        Row("مبيعات شبكة", Infrastructure.Display.Money(t.CardSales));
        // The bank, credit, other-refund, cash-in and cash-out rows appear only when nonzero. The
        // cash, card and total sales rows always print, even at zero.
        if (t.BankSales != 0) Row("تحويل بنكي", Infrastructure.Display.Money(t.BankSales));
        if (t.CreditSales != 0) Row("مبيعات آجلة", Infrastructure.Display.Money(t.CreditSales));
        Row("إجمالي المبيعات", Infrastructure.Display.Money(t.TotalSales), true, true);
        Row("عدد المرتجعات", t.ReturnCount.ToString(), line: true);
        Row("مرتجعات نقدية", Infrastructure.Display.Money(t.CashRefunds));
        if (t.OtherRefunds != 0) Row("مرتجعات أخرى", Infrastructure.Display.Money(t.OtherRefunds));
        Row("العهدة الافتتاحية", Infrastructure.Display.Money(s.OpeningFloat), line: true);
        if (t.CashIn != 0) Row("نقد أُدخل للدرج", Infrastructure.Display.Money(t.CashIn));
        if (t.CashOut != 0) Row("نقد أُخرج من الدرج", Infrastructure.Display.Money(t.CashOut));
        Row("النقد المتوقع في الدرج", Infrastructure.Display.Money(s.ExpectedCash), true);
        // The counted-cash and difference rows appear only when CountedCash has a value.
        if (s.CountedCash is decimal counted)
        {
            Row("النقد المعدود", Infrastructure.Display.Money(counted));
            // A null Difference counts as zero. The label follows the sign and the amount shows
            // the magnitude. For example, d = -15 picks the deficit label and prints Money(15), d
            // = 20 picks the surplus label, and d = 0 picks the neutral label.
            var d = s.Difference.GetValueOrDefault();
            Row(d == 0 ? "الفرق" : d > 0 ? "زيادة" : "عجز",
                Infrastructure.Display.Money(Math.Abs(d)), true);
        }
        tbl.RowGroups.Add(group);
        doc.Blocks.Add(tbl);
        doc.Blocks.Add(Para("توقيع الكاشير: ..................", 11, align: TextAlignment.Right));
        doc.Blocks.Add(Para("توقيع المسؤول: ..................", 11, align: TextAlignment.Right));
        return doc;
    }

    /// <summary>
    /// Builds a single-run paragraph with the given size, weight and alignment and a 1-unit top and
    /// bottom margin. The defaults are size 11, normal weight and right alignment.
    /// </summary>
    internal static Paragraph Para(string text, double size = 11, bool bold = false,
        TextAlignment align = TextAlignment.Right) =>
        new(new Run(text)) { FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                             TextAlignment = align, Margin = new Thickness(0, 1, 0, 1) };
}
