using System.Windows;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Views;

/// <summary>اختيار فاتورة مرحّلة (للإرجاع)؛ يرجع معرّفها أو null.</summary>
public partial class InvoiceSearchWindow : Window
{
    private readonly InvoiceSearchViewModel _vm;

    private InvoiceSearchWindow(InvoiceMode mode)
    {
        InitializeComponent();
        DataContext = _vm = new InvoiceSearchViewModel(mode);
        // Searching starts only once the window has loaded, so the grid fills after the window
        // appears.
        Loaded += async (_, _) => await _vm.SearchAsync();
    }

    public static Guid? Pick(InvoiceMode mode)
    {
        var w = new InvoiceSearchWindow(mode) { Owner = RalrotixDialog.OwnerWindow() };
        // The selection is read after the window closes. Cancelling, or closing with no selected
        // row, gives null.
        return w.ShowDialog() == true ? w._vm.Selected?.Id : null;
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        // With no selected row the click does nothing and the dialog stays open.
        if (_vm.Selected is not null) DialogResult = true;
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Pick_Click(sender, e);
}
