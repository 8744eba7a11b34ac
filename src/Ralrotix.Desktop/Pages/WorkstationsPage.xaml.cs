using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Workstations; the layout is in XAML.</summary>
public partial class WorkstationsPage : UserControl
{
    public WorkstationsPage()
    {
        InitializeComponent();
    }
}
