using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Deklaracja VAT; układ w XAML.</summary>
public partial class VatReturnPage : UserControl
{
    public VatReturnPage()
    {
        InitializeComponent();
    }
}
