/*
 * Main window. It registers itself as the application's main window and starts the view model
 * after the first render. On close it asks for confirmation when the view model reports unsaved
 * data, and shutting it ends the whole application.
 */
using System.ComponentModel;
using System.Windows;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Windows;

/// <summary>النافذة الرئيسية: الشريط الجانبي والتبويبات وشريط الحالة (MainViewModel).</summary>
public partial class ShellWindow : Window
{
    private readonly MainViewModel _vm;

    public ShellWindow()
    {
        InitializeComponent();
        System.Windows.Application.Current.MainWindow = this;
        DataContext = _vm = new MainViewModel();
        ContentRendered += (_, _) => _vm.Start();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        var pending = _vm.PendingWarnings;
        // The pending warnings are joined one per line, and declining the confirmation cancels the
        // close.
        if (pending.Count > 0 && !ErrorPresenter.Confirm(string.Join("\n", pending) + "\n\nإغلاق البرنامج وفقدان هذه البيانات؟", "بيانات غير محفوظة"))
            e.Cancel = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        System.Windows.Application.Current.Shutdown();
    }
}
