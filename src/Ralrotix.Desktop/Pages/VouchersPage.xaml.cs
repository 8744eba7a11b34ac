using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Vouchers; the layout is in XAML.</summary>
public partial class VouchersPage : UserControl
{
    public VouchersPage()
    {
        InitializeComponent();
    }
}
