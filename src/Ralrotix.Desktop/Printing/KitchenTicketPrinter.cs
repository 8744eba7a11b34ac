/*
 * Prints a kitchen ticket as a fixed-width, right-to-left stack: a bold header, the current local
 * time, a rule line, then one large wrapped text block per line. The panel never enters a window,
 * so it is measured and arranged by hand before PrintVisual. The dialog is never shown, so output
 * goes to the queue that a new PrintDialog defaults to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralrotix.Desktop.Printing;

/// <summary>Kitchen/prep ticket — a thermal-width sheet with bold Arabic lines.</summary>
public static class KitchenTicketPrinter
{
    /// <summary>
    /// 272 device-independent units at 96 per inch is about 72 mm.
    /// </summary>
    private const double Width = 272d; // 72mm thermal

    public static void Print(string header, IReadOnlyList<string> lines)
    {
        var sheet = new StackPanel
        {
            Width = Width, Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(6),
        };
        sheet.Children.Add(new TextBlock
        {
            Text = header, FontSize = 16, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
            FontFamily = new FontFamily("Segoe UI, Tahoma"),
        });
        sheet.Children.Add(new TextBlock
        {
            Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm"), FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
        });
        sheet.Children.Add(new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 0, 0, 6) });
        // An empty list still prints the header, time and rule.
        foreach (var line in lines)
            sheet.Children.Add(new TextBlock
            {
                Text = line, FontSize = 17, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
                FontFamily = new FontFamily("Segoe UI, Tahoma"),
            });
        // Without Measure and Arrange the off-screen panel has no size and would print blank; the
        // extra 12 covers the 6-unit margin on each side.
        sheet.Measure(new Size(Width + 12, double.PositiveInfinity));
        sheet.Arrange(new Rect(sheet.DesiredSize));
        sheet.UpdateLayout();
        new PrintDialog().PrintVisual(sheet, "تذكرة تحضير");
    }
}
