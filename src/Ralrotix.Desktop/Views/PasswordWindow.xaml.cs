using System.Windows;

namespace Ralrotix.Desktop.Views;

/// <summary>كلمة مرور جديدة مع تأكيدها (والحالية إن طُلبت). null عند الإلغاء.</summary>
public partial class PasswordWindow : Window
{
    private bool _requireCurrent;

    private PasswordWindow() => InitializeComponent();

    public static (string? Current, string New)? Ask(string title, string message, bool requireCurrent = false)
    {
        var w = new PasswordWindow { Title = title, Owner = RalrotixDialog.OwnerWindow(), _requireCurrent = requireCurrent };
        w.MessageText.Text = message;
        w.CurrentPanel.Visibility = requireCurrent ? Visibility.Visible : Visibility.Collapsed;
        w.Loaded += (_, _) => (requireCurrent ? w.CurrentInput : w.NewInput).Focus();
        // Cancelling or closing the window returns null, not a tuple.
        if (w.ShowDialog() != true) return null;
        // Current is null unless requireCurrent was set, because its field stays hidden otherwise.
        return (requireCurrent ? w.CurrentInput.Password : null, w.NewInput.Password);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order and show only the first failure. An empty new password is rejected
        // before the match test, so two empty fields never pass.
        if (_requireCurrent && CurrentInput.Password.Length == 0) { ErrorText.Text = "أدخل كلمة المرور الحالية."; return; }
        if (NewInput.Password.Length == 0) { ErrorText.Text = "أدخل كلمة المرور الجديدة."; return; }
        if (NewInput.Password != ConfirmInput.Password) { ErrorText.Text = "كلمتا المرور غير متطابقتين."; return; }
        DialogResult = true;
    }
}
