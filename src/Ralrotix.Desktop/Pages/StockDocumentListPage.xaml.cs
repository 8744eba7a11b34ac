/*
 * Only loads the controls that this page's XAML declares.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class StockDocumentListPage : UserControl
{
    public StockDocumentListPage() => InitializeComponent();
}
