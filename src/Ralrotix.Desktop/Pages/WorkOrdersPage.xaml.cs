using System.Windows.Controls;
using System.Windows.Input;

namespace Ralrotix.Desktop.Pages;

/// <summary>Work order list; a double-click in the grid opens the selected order.</summary>
public partial class WorkOrdersPage : UserControl
{
    public WorkOrdersPage()
    {
        InitializeComponent();
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ViewModels.WorkOrdersViewModel vm && vm.OpenCommand.CanExecute(null))
        {
            vm.OpenCommand.Execute(null);
        }
    }
}
