/*
 * Code-behind that loads the page markup and asks the document list view model to open an entry on
 * a row double-click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Pages;

public partial class DocumentListPage
{
    public DocumentListPage() => InitializeComponent();

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements not bound to a DocumentRow are ignored; Open receives no row
        // argument.
        if (e.OriginalSource is FrameworkElement { DataContext: DocumentRow } && DataContext is DocumentListViewModel vm) vm.Open();
    }
}
