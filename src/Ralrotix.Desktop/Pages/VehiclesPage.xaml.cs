using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Pojazdy; układ w XAML.</summary>
public partial class VehiclesPage : UserControl
{
    public VehiclesPage()
    {
        InitializeComponent();
    }
}
