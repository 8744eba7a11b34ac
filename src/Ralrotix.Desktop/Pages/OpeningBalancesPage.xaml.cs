/*
 * Only builds the page from its XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class OpeningBalancesPage : UserControl
{
    public OpeningBalancesPage() => InitializeComponent();
}
