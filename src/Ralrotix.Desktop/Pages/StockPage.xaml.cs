/*
 * Only initializes the page from its XAML, adding no behaviour.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class StockPage : UserControl
{
    public StockPage() => InitializeComponent();
}
