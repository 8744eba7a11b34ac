/*
 * Routes F2, F6, F8 and F9 to view-model commands and F3 to the search box with its text selected;
 * other keys, or a missing view model, pass through.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Pages;

public partial class FsCashierPage : UserControl
{
    public FsCashierPage()
    {
        InitializeComponent();
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not FsCashierViewModel vm) return;
        var cmd = e.Key switch
        {
            Key.F2 => vm.ChooseTableCommand,
            Key.F6 => vm.OpenOrdersCommand,
            Key.F8 => vm.SendCommand,
            Key.F9 => vm.PayCommand,
            _ => null,
        };
        if (e.Key == Key.F3)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        if (cmd == null) return;
        if (cmd.CanExecute(null)) cmd.Execute(null);
        // A mapped key is marked handled even when CanExecute is false, so it still goes no
        // further.
        e.Handled = true;
    }
}
