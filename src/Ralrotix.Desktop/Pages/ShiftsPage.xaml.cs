/*
 * Only loads the page's XAML-declared component tree.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class ShiftsPage : UserControl
{
    public ShiftsPage() => InitializeComponent();
}
