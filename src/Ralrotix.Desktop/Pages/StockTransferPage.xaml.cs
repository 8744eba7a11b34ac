using Ralrotix.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralrotix.Desktop.Pages;

/// <summary>
/// Stock transfer: a scan box (code/EAN) with a list of product suggestions. Enter adds the scanned
/// item; clicking a suggestion adds that product.
/// </summary>
public partial class StockTransferPage : UserControl
{
    public StockTransferPage()
    {
        InitializeComponent();
        Loaded += (_, _) => ScanInput.Focus();
    }

    private StockTransferViewModel? Vm => DataContext as StockTransferViewModel;

    private void Scan_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                vm.MoveSuggestion(1);
                e.Handled = true;
                break;
            case Key.Up:
                vm.MoveSuggestion(-1);
                e.Handled = true;
                break;
            case Key.Escape when vm.IsSuggestionsOpen:
                vm.CloseSuggestions();
                e.Handled = true;
                break;
            case Key.Enter:
                e.Handled = true;
                vm.AddScanned();
                ScanInput.Focus();
                break;
        }
    }

    private void SuggestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Scrolls the suggestion list to the selected item (also when the selection moves with the arrows from the scan box).
        if (SuggestList.SelectedItem is { } selected)
        {
            SuggestList.ScrollIntoView(selected);
        }
    }

    private void SuggestList_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on a list item — walk up the tree from the clicked element to the list item.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null and not ListBoxItem)
        {
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }

        if (source is ListBoxItem { DataContext: ProductSuggestion suggestion } && Vm is { } vm)
        {
            vm.AddSuggestion(suggestion);
            ScanInput.Focus();
        }
    }
}
