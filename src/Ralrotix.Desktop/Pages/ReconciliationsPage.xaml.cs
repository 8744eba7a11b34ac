/*
 * Loads the XAML and handles a grid double-click by running the bound view model's open command.
 * The command runs only when CanExecute allows it; with any other DataContext the click does
 * nothing.
 */
using Ralrotix.Desktop.ViewModels;

using System.Windows;
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class ReconciliationsPage : UserControl
{
    public ReconciliationsPage() => InitializeComponent();

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is ReconciliationsViewModel vm && vm.OpenCommand.CanExecute(null))
        {
            vm.OpenCommand.Execute(null);
        }
    }
}
