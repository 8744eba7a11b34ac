using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Warehouses; the layout is in XAML.</summary>
public partial class WarehousesPage : UserControl
{
    public WarehousesPage()
    {
        InitializeComponent();
    }
}
