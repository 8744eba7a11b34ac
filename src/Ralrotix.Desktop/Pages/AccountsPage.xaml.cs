/*
 * Code-behind that loads the page markup and copies the tree view's selected node into the bound
 * accounts view model.
 */
using System.Windows;
using System.Windows.Controls;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Pages;

public partial class AccountsPage
{
    public AccountsPage() => InitializeComponent();
    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A cleared selection or a non-AccountNode item sets Selected to null; any other
        // DataContext is ignored.
        if (DataContext is AccountsViewModel vm) vm.Selected = e.NewValue as AccountNode;
    }
}
