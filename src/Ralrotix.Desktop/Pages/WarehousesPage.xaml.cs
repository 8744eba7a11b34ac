using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Magazyny; układ w XAML.</summary>
public partial class WarehousesPage : UserControl
{
    public WarehousesPage()
    {
        InitializeComponent();
    }
}
