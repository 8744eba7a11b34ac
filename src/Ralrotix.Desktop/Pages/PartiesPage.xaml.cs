/*
 * Only loads the page's XAML-defined controls; no behaviour is added.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class PartiesPage : UserControl
{
    public PartiesPage() => InitializeComponent();
}
