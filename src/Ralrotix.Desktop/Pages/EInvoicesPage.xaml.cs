/*
 * Code-behind whose constructor only loads this page's XAML markup.
 */
namespace Ralrotix.Desktop.Pages;

public partial class EInvoicesPage
{
    public EInvoicesPage() => InitializeComponent();
}
