/*
 * Only loads the controls defined in this page's XAML.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class PrintTemplatesPage : UserControl
{
    public PrintTemplatesPage() => InitializeComponent();
}
