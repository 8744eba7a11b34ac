/*
 * Builds a FixedDocument of barcode labels, either one label per page for roll printers or a
 * centred grid on A4 sheets, and shows it in LabelPreviewWindow, which prints that same document.
 * Build picks the mode from layout.IsSheet. Every label comes from Label, which stacks text rows
 * around a vector bar image from BarcodeImage. AddPage lays each page out at its own size before
 * adding it, and exceptions during preview or printing go to ErrorPresenter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Ralrotix.Application.Common;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Printing;

/// <summary>
/// Barcode label printing from WPF. The preview shows the SAME fixed document that is then printed, and labels
/// are drawn black on white with the barcode as vector bars — nothing expands or thins out on a 203-600 dpi roll.
/// </summary>
public static class LabelPrinter
{
    /// <summary>Millimetres → WPF device-independent units (96/inch), used for pixel-exact label geometry.</summary>
    private const double Mm = 96d / 25.4;

    /// <summary>
    /// Any exception from building or showing the preview is reported rather than thrown; owning
    /// the main window lets the dialog centre over it.
    /// </summary>
    public static void Preview(IReadOnlyList<LabelItem> items, LabelOptions options)
    {
        try
        {
            var boundDoc = Build(items, options);
            new LabelPreviewWindow(boundDoc, items.Count, options.Layout) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        }
        catch (Exception ex)
        {
            Infrastructure.ErrorPresenter.Show(ex);
        }
    }

    /// <summary>Builds the print-ready fixed document for the given queued labels and layout.</summary>
    public static FixedDocument Build(IReadOnlyList<LabelItem> items, LabelOptions o)
    {
        var layout = o.Layout;
        var labelW = layout.WidthMm * Mm;
        var labelH = layout.HeightMm * Mm;

        var doc = new FixedDocument();
        // Roll mode makes the page size equal to one label and emits one page per item, so an
        // empty item list gives an empty document.
        if (!layout.IsSheet)
        {
            doc.DocumentPaginator.PageSize = new Size(labelW, labelH);
            foreach (var item in items)
            {
                var page = NewPage(labelW, labelH);
                AddAt(page, Label(item, o, labelW, labelH), 0, 0);
                AddPage(doc, page);
            }
            return doc;
        }

        // A4 sheet: items fill columns right→left then rows top→bottom (RTL, matching label-sheet stock).
        const double a4W = 210 * Mm;
        const double a4H = 297 * Mm;
        doc.DocumentPaginator.PageSize = new Size(a4W, a4H);
        // Columns and Rows must be positive, because a product of zero keeps first from ever
        // advancing. Example with 3 columns: slot 0 lands in the rightmost column, and slot 4
        // gives row 1, columnFromRight 1, x = leftMargin + 1 × labelW.
        var perSheet = layout.Columns * layout.Rows;
        // Clamping at zero means a grid wider or taller than A4 starts at the page edge and runs
        // past the right or bottom side instead of being shifted off the left or top.
        var leftMargin = Math.Max(0, (a4W - layout.Columns * labelW) / 2);
        var topMargin = Math.Max(0, (a4H - layout.Rows * labelH) / 2);

        for (var first = 0; first < items.Count; first += perSheet)
        {
            var page = NewPage(a4W, a4H);
            for (var slot = 0; slot < perSheet && first + slot < items.Count; slot++)
            {
                var row = slot / layout.Columns;
                var columnFromRight = slot % layout.Columns;
                var x = leftMargin + (layout.Columns - 1 - columnFromRight) * labelW;
                var y = topMargin + row * labelH;
                AddAt(page, Label(items[first + slot], o, labelW, labelH), x, y);
            }
            AddPage(doc, page);
        }
        return doc;
    }


    private static FixedPage NewPage(double w, double h) =>
        new() { Width = w, Height = h, Background = Brushes.White };

    /// <summary>
    /// FixedPage positions are attached properties, so they are set on the element itself.
    /// </summary>
    private static void AddAt(FixedPage page, UIElement element, double x, double y)
    {
        FixedPage.SetLeft(element, x);
        FixedPage.SetTop(element, y);
        page.Children.Add(element);
    }

    // Layout runs before the page joins the document, so the page (and its children) is pinned to its real size.
    private static void AddPage(FixedDocument doc, FixedPage page)
    {
        page.Measure(new Size(page.Width, page.Height));
        page.Arrange(new Rect(0, 0, page.Width, page.Height));
        // A FixedPage joins a FixedDocument only through a PageContent wrapper.
        doc.Pages.Add(new PageContent { Child = page });
    }

    private static FrameworkElement Label(LabelItem item, LabelOptions o, double w, double h)
    {
        // Padding is at most 2 mm; the barcode spans the remaining width.
        var pad = Math.Min(2 * Mm, w * 0.05);
        // Padding is 5% of the width, capped at 2 mm: a 30 mm label gets 1.5 mm, and a 50 mm label
        // gets 2 mm. Labels under 26 mm tall use the smaller base font size.
        var inner = w - 2 * pad;
        var small = h < 26 * Mm;
        var unit = small ? 7.5 : 9.0;

        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft, VerticalAlignment = VerticalAlignment.Center };
        // The store row appears only when it is enabled and the name is not blank.
        if (o.ShowStore && !string.IsNullOrWhiteSpace(o.StoreName))
            stack.Children.Add(Text(o.StoreName, unit - 1, FontWeights.Normal, 1));

        if (o.ShowName)
            stack.Children.Add(Text(item.Name, unit + 0.5, FontWeights.SemiBold, small ? 1 : 2));

        // reserve space for the text rows below the bars
        var reserved = (o.ShowName ? (small ? 12 : 22) : 0) + (o.ShowPrice ? 13.0 : 0) + (o.ShowStore ? 10 : 0) + 11;
        // Example for a 50 × 40 mm label with every row enabled: h ≈ 151.2 and pad ≈ 7.56, and
        // reserved = 22 + 13 + 10 + 11 = 56, leaving about 80.1. That is clamped to the 18 mm
        // maximum, about 68.0. The store's 10 is reserved whenever ShowStore is on, even if the
        // store row is skipped.
        var barcodeHeight = Math.Clamp(h - 2 * pad - reserved, 6 * Mm, 18 * Mm);
        stack.Children.Add(BarcodeImage(item.Barcode, inner, barcodeHeight));
        // The barcode digits are forced left-to-right so the right-to-left stack does not reorder
        // them.
        stack.Children.Add(Text(item.Barcode, unit - 0.5, FontWeights.Normal, 1, ltr: true));

        // The price row needs both the option and a price, and is formatted with the invariant
        // culture to two decimals, such as 1,234.50.
        if (o.ShowPrice && item.Price is { } price)
        {
            stack.Children.Add(Text(price.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture) + " ريال",
                unit + 2.5, FontWeights.Bold, 1));
        }

        // ClipToBounds cuts off anything that overflows the label, so a crowded label never spills
        // onto its neighbour.
        return new Border
        {
            Width = w,
            Height = h,
            Padding = new Thickness(pad),
            Background = Brushes.White,
            ClipToBounds = true,
            Child = stack,
        };
    }

    /// <summary>
    /// MaxHeight caps the visible rows: a 9.5-size name with two lines gets 9.5 × 1.35 × 2 = 25.65.
    /// Single-line text does not wrap and ends in an ellipsis.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight weight, int maxLines, bool ltr = false) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Segoe UI, Tahoma"),
        FontSize = size,
        FontWeight = weight,
        Foreground = Brushes.Black, // thermal/laser: never light grey — prints invisibly
        TextAlignment = TextAlignment.Center,
        TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxHeight = size * 1.35 * maxLines,
        FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>A crisp Code-128 bar image at an exact physical size — no (buyable) barcode font needed.</summary>
    public static Image BarcodeImage(string text, double width, double height)
    {
        // Bars are drawn in module units at a nominal height of 50, then stretched to the
        // requested size, so one module is width / totalModules wide.
        const int quiet = 10; // quiet zone, in modules
        var data = Barcodes.Encode(text);
        var totalModules = data.Modules.Length + 2 * quiet;

        var bars = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var ctx = bars.Open())
        {
            for (var i = 0; i < data.Modules.Length; i++)
            {
                // Each run of consecutive dark modules becomes one rectangle. For example, modules
                // 1,1,0 give one figure from x = quiet to x = quiet + 2, offset past the left
                // quiet zone.
                if (!data.Modules[i]) continue;
                var start = i;
                while (i + 1 < data.Modules.Length && data.Modules[i + 1]) i++;
                var x = start + quiet;
                var right = i + 1 + quiet;
                ctx.BeginFigure(new Point(x, 0), isFilled: true, isClosed: true);
                ctx.PolyLineTo([new Point(right, 0), new Point(right, 50), new Point(x, 50)], isStroked: false, isSmoothJoin: false);
            }
        }
        bars.Freeze();

        var image = new DrawingGroup();
        // The white rectangle spans the full module width, so the drawing's bounds include both
        // quiet zones; without it the image would shrink to the outer bars when stretched.
        image.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, totalModules, 50))));
        image.Children.Add(new GeometryDrawing(Brushes.Black, null, bars));
        image.Freeze();

        // LeftToRight keeps an inherited right-to-left direction from mirroring the bars.
        var result = new Image
        {
            Source = new DrawingImage(image),
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            FlowDirection = FlowDirection.LeftToRight,
        };
        result.SnapsToDevicePixels = true;
        result.HorizontalAlignment = HorizontalAlignment.Center;
        RenderOptions.SetEdgeMode(result, EdgeMode.Aliased); // crisp bars at 96/600 dpi
        return result;
    }

}

/// <summary>Zoomable, RTL preview of the exact label document, with the actual print dialog.</summary>
public sealed class LabelPreviewWindow : Window
{
    private readonly FixedDocument _doc;

    public LabelPreviewWindow(FixedDocument doc, int count, LabelLayout layout)
    {
        _doc = doc;
        Title = $"معاينة الملصقات — {count} ملصق";
        Width = 1000; Height = 820;
        MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("Segoe UI, Tahoma");
        FontSize = 14;
        // Resource references pick up theme brushes and follow later changes to them.
        SetResourceReference(BackgroundProperty, "Brush.Background");
        SetResourceReference(ForegroundProperty, "Brush.Text");

        var print = new Button { Content = "طباعة…", IsDefault = true, MinWidth = 110 };
        print.SetResourceReference(StyleProperty, "Button.Primary");
        print.Click += (_, _) => Print();
        var close = new Button { Content = "إغلاق", IsCancel = true };
        close.Click += (_, _) => Close();
        var hint = new TextBlock
        {
            Text = layout.IsSheet
                ? "اطبع على ورق ملصقات A4 بمقياس 100% (بدون «ملاءمة للصفحة»)."
                : $"في إعدادات طابعة الملصقات اختر مقاس الورق {layout.WidthMm:0.#}×{layout.HeightMm:0.#} مم.",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 12, 16, 12) };
        actions.Children.Add(print);
        actions.Children.Add(close);
        actions.Children.Add(hint);

        var topBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = actions };
        topBar.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
        topBar.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");

        // LeftToRight keeps the window's right-to-left direction from mirroring the label pages in
        // the viewer.
        var viewer = new DocumentViewer { Document = doc, FlowDirection = FlowDirection.LeftToRight };
        var root = new DockPanel();
        DockPanel.SetDock(topBar, Dock.Top);
        root.Children.Add(topBar);
        root.Children.Add(viewer);
        Content = root;
    }

    private void Print()
    {
        var dialog = new PrintDialog();
        // Cancelling prints nothing; errors raised while printing are reported rather than thrown.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Print the same document the preview shows (1:1, no scaling/clipping on the label roll).
            dialog.PrintDocument(_doc.DocumentPaginator, Title);
        }
        catch (Exception ex)
        {
            Infrastructure.ErrorPresenter.Show(ex);
        }
    }
}
