/*
 * Runs the login window. Once the view model has loaded, it opens the setup wizard if no tenant
 * exists, or else focuses the password box when a user name is already filled. A successful login
 * closes the window with DialogResult true.
 */
using System.Windows;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.Windows;

/// <summary>الدخول (LoginViewModel)؛ ومنها: منشأة جديدة، استعادة نسخة، إعداد الاتصال.</summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm = new();

    public LoginWindow()
    {
        InitializeComponent();
        AppTitle.Text = AppInfo.AppName;
        DataContext = _vm;
        Loaded += async (_, _) =>
        {
            await _vm.LoadAsync();
            // Calling Setup_Click directly sends an empty database straight into creating the
            // first tenant.
            if (_vm.Tenants.Count == 0) Setup_Click(this, new RoutedEventArgs());
            else if (_vm.UserName.Length > 0) PasswordInput.Focus();
            else UserInput.Focus();
        };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The password is read from the control, not bound; a failed attempt clears it.
        if (await _vm.LoginAsync(PasswordInput.Password)) DialogResult = true;
        else PasswordInput.Clear();
    }

    private async void Setup_Click(object sender, RoutedEventArgs e)
    {
        if (new SetupWindow { Owner = this }.ShowDialog() != true) return;
        // Reloads so the new tenant appears, then pre-fills the last user name saved in settings.
        await _vm.LoadAsync();
        _vm.UserName = App.Settings.LastUserName ?? "";
        PasswordInput.Focus();
    }

    private void Restore_Click(object sender, RoutedEventArgs e) =>
        new RestoreWindow(new RestoreViewModel(databaseOpen: true, hasData: _vm.Tenants.Count > 0)) { Owner = this }.ShowDialog();

    private void Connection_Click(object sender, RoutedEventArgs e) => new ConnectionWindow { Owner = this }.ShowDialog();
}
