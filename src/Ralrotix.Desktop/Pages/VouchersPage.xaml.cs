using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Bony; układ w XAML.</summary>
public partial class VouchersPage : UserControl
{
    public VouchersPage()
    {
        InitializeComponent();
    }
}
