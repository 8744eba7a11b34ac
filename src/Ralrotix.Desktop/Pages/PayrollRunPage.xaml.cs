/*
 * Only loads the page's XAML; it has no handlers of its own.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class PayrollRunPage : UserControl
{
    public PayrollRunPage() => InitializeComponent();
}
