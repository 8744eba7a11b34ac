/*
 * Focuses the number box on load and lets F3 anywhere in the page run the browse command when it
 * can execute. Enter in the number box awaits the view model's find, but only for a non-blank
 * invoice number.
 */
using Ralrotix.Desktop.ViewModels;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralrotix.Desktop.Pages;

public partial class ReturnEditorPage : UserControl
{
    public ReturnEditorPage()
    {
        InitializeComponent();

        Loaded += (_, _) => NumberInput.Focus();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F3 && DataContext is ReturnEditorViewModel vm && vm.BrowseCommand.CanExecute(null))
            {
                e.Handled = true;
                vm.BrowseCommand.Execute(null);
            }
        };
    }

    private async void Number_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ReturnEditorViewModel vm)
        {
            return;
        }

        e.Handled = true;
        // Whitespace-only input skips the search, yet the Enter key has already been marked
        // handled.
        if (vm.InvoiceNumber.Trim().Length > 0)
        {
            await vm.FindAsync();
        }
    }
}
