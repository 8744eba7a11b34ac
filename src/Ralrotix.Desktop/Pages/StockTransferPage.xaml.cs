using Ralrotix.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralrotix.Desktop.Pages;

/// <summary>
/// Przesunięcie magazynowe: pole skanowania (kod/EAN) z listą podpowiedzi produktów. Enter dodaje zeskanowaną
/// pozycję, kliknięcie podpowiedzi dodaje wskazany produkt.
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
        // Przewija listę podpowiedzi do wybranej pozycji (także przy zmianie wyboru strzałkami z pola skanowania).
        if (SuggestList.SelectedItem is { } selected)
        {
            SuggestList.ScrollIntoView(selected);
        }
    }

    private void SuggestList_Click(object sender, MouseButtonEventArgs e)
    {
        // Kliknięcie w element listy — przejście w górę drzewa od klikniętego elementu do elementu listy.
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
