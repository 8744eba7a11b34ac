/*
 * Builds the WPF visual for a fixed-width roll receipt and a QR code image. BuildReceipt stacks
 * centered text lines, label/value rows from Pair and dashed separators from Dashed into one
 * right-to-left white panel, with font, logo and QR sizes chosen from the width. It lays out
 * seller details, titles and status notes, header rows, then a description and an amount row per
 * invoice line, totals, optional amount in words, the QR code and a footer. QrImage turns a
 * payload into a vector drawing, so it stays sharp at any size. The returned panel is not measured
 * or arranged here; the caller does that before rendering.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Globalization;
using Media = System.Windows.Media;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Printing;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Infrastructure.Qr;

namespace Ralrotix.Desktop.Printing;

/// <summary>The two invoice layouts. A4 lives in InvoiceA4; this file holds the fixed-width
/// receipt and the parts both sizes share.</summary>
public static class InvoiceLayouts
{
    /// <summary>Amounts with two decimals and thousands separators.</summary>
    static string M(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>Quantity: whole numbers without decimals, fractions up to four places.</summary>
    static string Q(decimal v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);

    /// <summary>A quiet zone of 4 modules is drawn in white behind the code; all dark modules are
    /// one path geometry rather than an element per module.</summary>
    public static Image QrImage(string payload, double size)
    {
        var qr = QrCode.EncodeText(payload, QrErrorCorrection.Medium);
        // The matrix is qr.Size modules per side; adding 8 leaves a 4-module quiet zone on every
        // side, so a 25-module code gives a 33-unit square drawing.
        var dim = qr.Size + 8;
        var geo = new StreamGeometry { FillRule = Media.FillRule.Nonzero };
        using (var gc = geo.Open())
            for (var y = 0; y < qr.Size; y++)
                for (var x = 0; x < qr.Size; x++)
                    if (qr[x, y])
                    {
                        // Coordinates are in module units shifted by the quiet zone, so module
                        // (0,0) becomes the unit square from (4,4) to (5,5).
                        var px = x + 4.0; var py = y + 4.0;
                        gc.BeginFigure(new Point(px, py), isFilled: true, isClosed: true);
                        // The start point plus these three corners make a closed 1×1 square;
                        // strokes are off because the fill alone paints the module.
                        gc.PolyLineTo(new[] { new Point(px + 1, py), new Point(px + 1, py + 1), new Point(px, py + 1) }, false, false);
                    }
        // Freezing makes the geometry read-only, so WPF can share it without tracking changes.
        geo.Freeze();

        var drawing = new Media.DrawingGroup();
        // The white square goes first so the quiet zone and light modules are white whatever lies
        // behind the image; the dark path is drawn on top.
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, dim, dim))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, geo));
        drawing.Freeze();

        // The drawing is in module units and Stretch.Uniform scales it to size, e.g. 33 units at
        // 150 gives about 4.5 units per module; LeftToRight stops the right-to-left receipt from
        // mirroring the code.
        var image = new Image
        {
            Source = new DrawingImage(drawing), Width = size, Height = size,
            Stretch = Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight,
            SnapsToDevicePixels = true,
        };
        // Aliased edges keep module borders hard instead of leaving grey anti-aliased seams
        // between neighbouring squares.
        Media.RenderOptions.SetEdgeMode(image, Media.EdgeMode.Aliased);
        return image;
    }

    /// <summary>The fixed-width receipt for a roll printer.</summary>
    public static FrameworkElement BuildReceipt(InvoicePrintModel m, double width, PrintSettingsView? settings = null)
    {
        TextBlock Center(string text, double size, FontWeight weight) => new()
        {
            Text = text, FontSize = size, FontWeight = weight,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1),
        };

        // Widths under 220 switch to the smaller set: width 200 gives base font 10, logo size 48
        // and QR 118, while width 280 gives 11.5, 64 and 150.
        var narrow = width < 220;
        var fs = narrow ? 10.0 : 11.5;
        var panel = new StackPanel { Width = width, Background = Brushes.White, FlowDirection = FlowDirection.RightToLeft };
        // Font, size and colour are set as inherited properties on the panel, so every child text
        // block picks them up unless it sets its own, as Center and Pair do for size.
        TextElement.SetFontFamily(panel, Font);
        TextElement.SetFontSize(panel, fs);
        TextElement.SetForeground(panel, Brushes.Black);

        // LogoImage gets the settings logo (null when no settings were passed), 48 or 64, and 60%
        // of the width; when it returns null no logo row is added.
        var logo = InvoiceA4.LogoImage(settings?.Logo, narrow ? 48 : 64, width * 0.6);
        if (logo is not null) { logo.HorizontalAlignment = HorizontalAlignment.Center; logo.Margin = new Thickness(0, 0, 0, 4); panel.Children.Add(logo); }

        panel.Children.Add(Center(m.Seller.Name, fs + 3, FontWeights.Bold));
        // Each seller line is added only when its value is non-null; the empty property pattern
        // binds the value in the same step.
        if (m.Seller.VatNumber is { } vat) panel.Children.Add(Center("الرقم الضريبي: " + vat, fs, FontWeights.Normal));
        if (m.Seller.CommercialRegistration is { } cr) panel.Children.Add(Center("س.ت: " + cr, fs - 1, FontWeights.Normal));
        if (m.Seller.Address is { } seller) panel.Children.Add(Center(seller, fs - 1.5, FontWeights.Normal));

        panel.Children.Add(Dashed());
        panel.Children.Add(Center(m.TitleAr, fs + 2, FontWeights.Bold));
        panel.Children.Add(Center(m.TitleEn, fs - 1.5, FontWeights.Normal));
        // The status note is drawn in the red Danger brush and bold so it stands out from the rest
        // of the receipt.
        if (m.StatusNote is { } note) panel.Children.Add(new TextBlock
        {
            Text = note, Foreground = Danger, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 4),
        });
        if (m.ReplacesNote is { } replaces) panel.Children.Add(Center(replaces, fs - 1, FontWeights.Normal));

        panel.Children.Add(Dashed());
        panel.Children.Add(Pair("الرقم", m.Number, fs, ltr: true));
        // The due row needs both a label and a date; either one alone prints nothing.
        if (m.DueLabel is { } dueLabel && m.DueDate is { } dueDate)
            panel.Children.Add(Pair(dueLabel, Display.Date(dueDate), fs, ltr: true));
        // The issue time is converted to local time and formatted with the invariant culture, so
        // the digits do not follow the machine's regional settings.
        panel.Children.Add(Pair("التاريخ", Display.Date(m.IssueDate) + "  " + m.IssuedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), fs, ltr: true));
        panel.Children.Add(Pair("السداد", Display.Of(m.Settlement), fs));
        if (m.PaymentNote is { } pay) panel.Children.Add(Pair("الدفع", pay, fs));
        // A null SupplierInvoiceNumber labels the party as customer, any non-null value, even
        // empty, as supplier; the name falls back from Buyer.Name to BuyerName.
        panel.Children.Add(Pair(m.SupplierInvoiceNumber is null ? "العميل" : "المورد",
                                 m.Buyer?.Name ?? m.BuyerName, fs));
        if (m.Buyer?.VatNumber is { } bvat) panel.Children.Add(Pair("رقمه الضريبي", bvat, fs, ltr: true));
        // Unlike the label choice above, this row needs a non-empty supplier number.
        if (m.SupplierInvoiceNumber is { Length: > 0 } supinv) panel.Children.Add(Pair("فاتورة المورد", supinv, fs, ltr: true));

        panel.Children.Add(Dashed());
        foreach (var l in m.Lines)
        {
            panel.Children.Add(new TextBlock
            {
                Text = l.Description, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            });
            // Quantity 2, unit price 15 with tax included and discount 3 give the label "2 ×
            // 15.00*  خصم 3.00"; both sides flow left to right and the value is the line total.
            panel.Children.Add(Pair(
                Q(l.Quantity) + " × " + M(l.UnitPrice) + (l.PriceIncludesTax ? "*" : "") +
                (l.Discount != 0 ? "  خصم " + M(l.Discount) : ""),
                M(l.Total), fs, ltr: true, labelLtr: true));
        }

        panel.Children.Add(Dashed());
        panel.Children.Add(Pair("الخاضع للضريبة", M(m.TotalNet), fs, ltr: true));
        if (m.TotalDiscount != 0) panel.Children.Add(Pair("الخصومات", M(m.TotalDiscount), fs, ltr: true));
        panel.Children.Add(Pair("ضريبة القيمة المضافة", M(m.TotalTax), fs, ltr: true));
        // The grand total is 3 points larger, and the bold weight is set on the row itself so both
        // its label and value inherit it.
        var grand = Pair("الإجمالي", M(m.GrandTotal) + " " + CurrencyName(m.CurrencyCode), fs + 3, ltr: true);
        TextElement.SetFontWeight(grand, FontWeights.Bold);
        panel.Children.Add(grand);

        // Arabic total words — SAR only.
        if (m.CurrencyCode == "SAR" && (settings?.ShowAmountInWords ?? true))
            panel.Children.Add(Center(AmountInWords.Sar(m.GrandTotal), fs - 1.5, FontWeights.Normal));

        // The asterisk footnote is printed only when at least one line carries the asterisk.
        if (m.Lines.Any(l => l.PriceIncludesTax)) panel.Children.Add(Center("* السعر شامل الضريبة", fs - 2, FontWeights.Normal));

        if (m.QrPayload is { } payload)
        {
            var qr = QrImage(payload, narrow ? 118 : 150);
            qr.HorizontalAlignment = HorizontalAlignment.Center;
            qr.Margin = new Thickness(0, 6, 0, 4);
            panel.Children.Add(qr);
        }

        // Notes print only when non-blank; the footer uses the default thanks text when there are
        // no settings or FooterText is blank.
        if (!string.IsNullOrWhiteSpace(m.Notes)) panel.Children.Add(Center(m.Notes!, fs - 1, FontWeights.Normal));
        panel.Children.Add(Center(string.IsNullOrWhiteSpace(settings?.FooterText) ? "شكراً لتعاملكم معنا" : settings!.FooterText, fs, FontWeights.SemiBold));
        // An empty 18-unit border leaves blank paper below the footer in the measured height.
        panel.Children.Add(new Border { Height = 18 });
        return panel;
    }

    /// <summary>
    /// Comma-separated family names give WPF a fallback font when the first is unavailable.
    /// </summary>
    static readonly Media.FontFamily Font = new("Segoe UI, Tahoma");
    static readonly Media.Brush Danger = new Media.SolidColorBrush(Media.Color.FromRgb(198, 40, 40));

    /// <summary>SAR prints as "ريال"; any other code is printed unchanged.</summary>
    static string CurrencyName(string code) => code == "SAR" ? "ريال" : code;

    /// <summary>
    /// A 1-unit line dashed 3 on, 2 off, with 5 units of space above and below.
    /// </summary>
    static FrameworkElement Dashed() => new Rectangle
    {
        Height = 1, Stroke = Brushes.Black, StrokeThickness = 1, StrokeDashArray = new Media.DoubleCollection { 3, 2 },
        Margin = new Thickness(0, 5, 0, 5), SnapsToDevicePixels = true,
    };

    /// <summary>label | value on one line: the value docks to one side and the label fills the
    /// rest. ltr and labelLtr set the flow direction of each side.</summary>
    static FrameworkElement Pair(string label, string value, double size, bool ltr = false, bool labelLtr = false)
    {
        // LastChildFill makes the label, added second, take all width the docked value does not
        // use.
        var grid = new DockPanel { Margin = new Thickness(0, 1, 0, 1), LastChildFill = true };
        var val = new TextBlock
        {
            Text = value, FontSize = size, FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            Margin = new Thickness(6, 0, 0, 0),
        };
        // The value docks to one side at its natural width; under the receipt's right-to-left flow
        // the layout is mirrored, so Right lands on the visual left.
        DockPanel.SetDock(val, Dock.Right);
        grid.Children.Add(val);
        // Only the label wraps, so a long label grows downward while the value stays on one line.
        grid.Children.Add(new TextBlock
        {
            Text = label, FontSize = size, TextWrapping = TextWrapping.Wrap,
            FlowDirection = labelLtr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            TextAlignment = labelLtr ? TextAlignment.Right : TextAlignment.Left,
        });
        return grid;
    }
}
