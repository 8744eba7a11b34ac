using System.Windows;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Windows;

/// <summary>
/// شاشة الترخيص في نافذة. بوابة الإقلاع (<see cref="IsStartupGate"/>) تُغلق نفسها فوراً إن كان الترخيص
/// يسمح بالترحيل أو لم يكن مفروضاً (نسخة تطوير).
/// </summary>
public partial class LicenseWindow : Window, INavigator
{
    private readonly LicenseViewModel _vm;

    public LicenseWindow()
    {
        InitializeComponent();
        _vm = new LicenseViewModel(this);
        PageHost.Content = _vm;
        Loaded += async (_, _) =>
        {
            var lm = LicenseManager.Instance;
            // The gate closes before loading anything when the license is not enforced or
            // Reevaluate allows posting.
            if (IsStartupGate && (!lm.Enforced || lm.Reevaluate().CanPost)) { Close(); return; }
            // Load failures are shown to the user instead of escaping the async event handler.
            try { await _vm.LoadAsync(); }
            catch (Exception ex) { ErrorPresenter.Show(ex); }
        };
    }

    /// <summary>
    /// It is read in Loaded, so it must be set before the window is shown.
    /// </summary>
    public bool IsStartupGate { get; set; }

    /// <summary>
    /// Navigation requests are ignored; only closing a page closes this window.
    /// </summary>
    public void Navigate(PageViewModel page) { }
    public void NavigateTo(string key) { }
    public void Close(PageViewModel page) => Close();
}
