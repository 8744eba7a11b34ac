using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Zlecenie serwisowe; układ w XAML.</summary>
public partial class WorkOrderPage : UserControl
{
    public WorkOrderPage()
    {
        InitializeComponent();
    }
}
