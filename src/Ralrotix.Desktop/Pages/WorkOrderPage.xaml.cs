using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Service work order; the layout is in XAML.</summary>
public partial class WorkOrderPage : UserControl
{
    public WorkOrderPage()
    {
        InitializeComponent();
    }
}
