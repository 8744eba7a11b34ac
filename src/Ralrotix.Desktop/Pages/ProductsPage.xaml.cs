/*
 * Only initializes the page from its XAML, with no extra logic.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class ProductsPage : UserControl
{
    public ProductsPage() => InitializeComponent();
}
