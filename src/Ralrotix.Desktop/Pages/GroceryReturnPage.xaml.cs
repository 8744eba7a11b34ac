/*
 * Code-behind that only loads the control's XAML layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class GroceryReturnPage : UserControl
{
    public GroceryReturnPage()
    {
        InitializeComponent();
    }
}
