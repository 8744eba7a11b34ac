/*
 * Whenever the book grid selection changes, hands the view model a new list of the selected items
 * that are BookLineRow. Selected items of any other type are left out.
 */
using Ralrotix.Desktop.ViewModels;

using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class ReconciliationPage : UserControl
{
    public ReconciliationPage() => InitializeComponent();

    private void Book_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ReconciliationViewModel vm)
        {
            vm.SetSelectedBooks(BookGrid.SelectedItems.OfType<BookLineRow>().ToList());
        }
    }
}
