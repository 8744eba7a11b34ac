using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>VAT return; the layout is in XAML.</summary>
public partial class VatReturnPage : UserControl
{
    public VatReturnPage()
    {
        InitializeComponent();
    }
}
