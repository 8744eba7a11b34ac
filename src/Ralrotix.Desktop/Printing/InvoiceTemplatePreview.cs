/*
 * Shows a scaled, shadowed thumbnail of the first page of an invoice built from fixed sample data
 * and the bound print settings. Setting either dependency property runs Refresh, which rebuilds
 * the whole child tree. Refresh gets the model from Sample, lays it out with InvoiceA4.BuildPages,
 * and shows only page index 0. A null Settings falls back to PrintSettingsView.Default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Printing;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.Printing;

/// <summary>Live thumbnail of how an invoice will look with the current settings.</summary>
public sealed class InvoiceTemplatePreview : Border
{
    /// <summary>
    /// WPF calls this callback only when the value actually changes, so no page is built until
    /// Settings or SellerName is set to a value that differs from its default.
    /// </summary>
    public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register(
        nameof(Settings), typeof(PrintSettingsView), typeof(InvoiceTemplatePreview),
        new PropertyMetadata(null, (d, _) => ((InvoiceTemplatePreview)d).Refresh()));

    /// <summary>
    /// The empty default leaves Sample to substitute its placeholder seller name, which it also
    /// does for any whitespace-only name.
    /// </summary>
    public static readonly DependencyProperty SellerNameProperty = DependencyProperty.Register(
        nameof(SellerName), typeof(string), typeof(InvoiceTemplatePreview),
        new PropertyMetadata("", (d, _) => ((InvoiceTemplatePreview)d).Refresh()));

    public PrintSettingsView? Settings
    {
        get => (PrintSettingsView?)GetValue(SettingsProperty);
        set => SetValue(SettingsProperty, value);
    }

    public string SellerName
    {
        get => (string)GetValue(SellerNameProperty);
        set => SetValue(SellerNameProperty, value);
    }

    private void Refresh()
    {
        // Relies on BuildPages returning at least one page; any later pages of the sample are not
        // shown.
        var page = InvoiceA4.BuildPages(Sample(SellerName), Settings ?? PrintSettingsView.Default)[0];
        // Uniform stretch fits the whole page inside the control, and LeftToRight stops an
        // inherited right-to-left direction from mirroring the page layout.
        Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            FlowDirection = FlowDirection.LeftToRight,
            Child = new Border
            {
                Background = Brushes.White,
                Margin = new Thickness(14),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 2, Opacity = 0.25, Direction = 270,
                },
                Child = page,
            },
        };
    }

    public static InvoicePrintModel Sample(string sellerName)
    {
        var lines = new List<PrintLine>
        {
            new(1, "P-1001", "ورق تصوير A4 (80 جم) — كرتون 5 رزم", "كرتون",
                3, 95m, false, 0m, 285m, 15m, 42.75m, 327.75m),
            new(2, "P-2040", "حبر طابعة ليزر أسود أصلي", "حبة",
                2, 240m, false, 20m, 460m, 15m, 69m, 529m),
            new(3, "S-0007", "خدمة صيانة طابعة (زيارة ميدانية)", "خدمة",
                1, 150m, false, 0m, 150m, 15m, 22.5m, 172.5m),
            new(4, "P-3310", "دباسة مكتبية متوسطة", "حبة",
                4, 18.5m, false, 0m, 74m, 15m, 11.1m, 85.1m),
        };
        // Totals are summed from the lines so that they agree: subtotal 989, discount 20, net 969,
        // tax 145.35, and the grand total passed below as net + tax is 1114.35.
        var subtotal = lines.Sum(l => l.Quantity * l.UnitPrice);
        var discount = lines.Sum(l => l.Discount);
        var net = lines.Sum(l => l.Net);
        var tax = lines.Sum(l => l.Tax);
        // The time is read once, so the issue date and the timestamp refer to the same moment.
        var issued = DateTimeOffset.Now;
        return new InvoicePrintModel(
            "فاتورة ضريبية", "Tax Invoice", "INV-000125",
            DateOnly.FromDateTime(issued.Date), issued, null,
            SettlementType.Cash,
            new PrintParty(string.IsNullOrWhiteSpace(sellerName) ? "اسم منشأتك" : sellerName,
                "300000000000003", "1010000000", "الرياض، حي العليا، شارع الأمير محمد بن عبدالعزيز", "0500000000"),
            new PrintParty("مؤسسة العميل النموذجي التجارية", "310000000000003",
                "4030000000", "جدة، حي الروضة", "0550000000"),
            "مؤسسة العميل النموذجي التجارية", null,
            lines, subtotal, discount, net, tax, net + tax,
            "معاينة ببيانات نموذجية — الفواتير الفعلية تُطبع ببيانات منشأتك وعملائك.",
            "AQ5NZWdhbCBQcmV2aWV3AQ8zMDAwMDAwMDAwMDAwMDM=", false,
            null, null, "SAR", "تاريخ الاستحقاق", null);
    }
}
