/*
 * Wires the invoice editor's scan box, suggestion list and lines grid to its view model: keys move
 * or close suggestions or add a scanned line, a clicked suggestion is added, and focus returns to
 * the scan box after each add.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Pages;

public partial class InvoiceEditorPage : UserControl
{
    public InvoiceEditorPage()
    {
        InitializeComponent();
        // Focus is set on Loaded, once the control is in the visual tree and can take it.
        Loaded += (_, _) => ScanInput.Focus();
    }

    private InvoiceEditorViewModel? Vm =>
        DataContext as InvoiceEditorViewModel;

    private async void Scan_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        switch (e.Key)
        {
            case Key.Escape:
                // Escape is consumed only when it closes the suggestions; otherwise it reaches
                // outer handlers.
                if (vm.IsSuggestionsOpen)
                {
                    vm.CloseSuggestions();
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                // Handled must be set before the await, because the async void handler returns to
                // the event system at the first await.
                e.Handled = true;
                await vm.AddScannedAsync();
                ScanInput.Focus();
                break;
            case Key.Up:
                vm.MoveSuggestion(-1);
                e.Handled = true;
                break;
            case Key.Down:
                vm.MoveSuggestion(1);
                e.Handled = true;
                break;
            case Key.PageUp:
                vm.MoveSuggestion(-8);
                e.Handled = true;
                break;
            case Key.PageDown:
                vm.MoveSuggestion(8);
                e.Handled = true;
                break;
        }
    }


    private void SuggestList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (SuggestList.SelectedItem is { } item)
            SuggestList.ScrollIntoView(item);
    }

    private void SuggestList_Click(object? sender, MouseButtonEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        // The click source may be text or a border inside the item, so climb to the ListBoxItem to
        // read its suggestion.
        if (FindParent<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is ProductSuggestion s)
        {
            vm.AddSuggestion(s);
            ScanInput.Focus();
        }
    }

    private void LinesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LinesGrid.SelectedItem is { } item)
            LinesGrid.ScrollIntoView(item);
    }

    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
        {
            // Visual elements follow their visual parent; content elements such as Run have none,
            // so their logical parent is used.
            d = (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return d as T;
    }
}
