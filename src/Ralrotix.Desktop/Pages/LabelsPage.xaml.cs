/*
 * Focuses the filter box when the page loads. Enter in that box calls the view model's
 * add-from-search and then refocuses the box. Double-clicking a result runs the add command, but
 * only when it can execute.
 */
using Ralrotix.Desktop.ViewModels;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralrotix.Desktop.Pages;

public partial class LabelsPage : UserControl
{
    public LabelsPage()
    {
        InitializeComponent();
        Loaded += (_, _) => FilterInput.Focus();
    }

    private LabelsViewModel? Vm => DataContext as LabelsViewModel;

    private void Filter_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm is not { } vm)
        {
            return;
        }

        // Marking Enter handled stops the key from reaching any other handler after the add.
        e.Handled = true;
        vm.AddFromSearch();
        FilterInput.Focus();
    }

    private void Results_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is { } vm && vm.AddCommand.CanExecute(null))
        {
            vm.AddCommand.Execute(null);
        }
    }
}
