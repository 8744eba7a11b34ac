/*
 * Only builds this page from its XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class StockCountPage : UserControl
{
    public StockCountPage() => InitializeComponent();
}
