/*
 * Keeps keyboard focus on the scan box when the page loads, each time it becomes visible, and
 * after every scan or shortcut. Enter submits the current scan to the view model. F4, F7, F9, F10
 * and F11 run their mapped commands.
 */
using Ralrotix.Desktop.ViewModels;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralrotix.Desktop.Pages;

public partial class PosPage : UserControl
{
    public PosPage()
    {
        InitializeComponent();

        Loaded += (_, _) => FocusScan();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                FocusScan();
            }
        };
    }

    private PosViewModel? Vm => DataContext as PosViewModel;

    private void FocusScan()
    {
        // Focus is deferred through the dispatcher so it runs after the current event and layout
        // work. The visibility check skips it if the box is hidden by then.
        Dispatcher.InvokeAsync(() =>
        {
            if (ScanBox.IsVisible)
            {
                ScanBox.Focus();
            }
        });
    }

    private void Scan_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Vm is not { } vm)
        {
            return;
        }

        e.Handled = true;
        vm.SubmitScan();
        FocusScan();
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }

        ICommand? command = e.Key switch
        {
            Key.F9 => vm.PayCashCommand,
            Key.F10 => vm.PayCardCommand,
            Key.F11 => vm.PayMixedCommand,
            Key.F7 => vm.HoldCommand,
            Key.F4 => vm.QtyCommand,
            _ => null,
        };

        // F10 is reported as a system key.
        if (command is null && e.Key == Key.System && e.SystemKey == Key.F10)
        {
            command = vm.PayCardCommand;
        }

        if (command is null)
        {
            return;
        }

        // The key is marked handled even when the command cannot execute, so a mapped function key
        // never reaches other controls.
        e.Handled = true;
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }

        FocusScan();
    }
}
