using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Vehicles; the layout is in XAML.</summary>
public partial class VehiclesPage : UserControl
{
    public VehiclesPage()
    {
        InitializeComponent();
    }
}
