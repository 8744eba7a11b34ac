/*
 * Only loads the component tree that the page's XAML defines.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class LicensePage : UserControl
{
    public LicensePage() => InitializeComponent();
}
