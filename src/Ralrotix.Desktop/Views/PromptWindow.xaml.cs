/*
 * Asks the user for one value in a modal window. The static Ask sets up a private instance, shows
 * it, and returns that instance only when OK passed validation. Callers then read Text and Date
 * from the result; on cancel they get null.
 */
using System.Windows;

namespace Ralrotix.Desktop.Views;

/// <summary>سؤال بحقل نص واحد (واختيارياً تاريخ). null عند الإلغاء.</summary>
public partial class PromptWindow : Window
{
    /// <summary>
    /// _required and _password are set in Ask's initializer before the window shows. _hasDate is
    /// set only when an initial date is given, and it is what makes Date and the OK check look at
    /// the date picker.
    /// </summary>
    private bool _required, _password, _hasDate;

    private PromptWindow() => InitializeComponent();

    /// <summary>
    /// In password mode the value comes untrimmed from the password box. Otherwise leading and
    /// trailing whitespace is dropped.
    /// </summary>
    public string Text => _password ? PasswordInput.Password : Input.Text.Trim();
    public DateTime? Date => _hasDate ? DateInput.SelectedDate : null;

    /// <param name="required">لا يُقبل نص فارغ.</param>
    /// <param name="date">تاريخ ابتدائي: يظهر حقل تاريخ بعنوان <paramref name="dateLabel"/>.</param>
    /// <param name="numeric">أرقام: الحقل من اليسار إلى اليمين.</param>
    public static PromptWindow? Ask(string title, string message, string label, bool required = false,
        DateTime? date = null, string? dateLabel = null, bool multiline = false, bool numeric = false, bool asPassword = false)
    {
        var w = new PromptWindow { Title = title, Owner = RalrotixDialog.OwnerWindow(), _required = required, _password = asPassword };
        w.MessageText.Text = message;
        w.LabelText.Text = label;
        if (asPassword)
        {
            w.Input.Visibility = Visibility.Collapsed;
            w.PasswordInput.Visibility = Visibility.Visible;
        }
        if (multiline)
        {
            w.Input.AcceptsReturn = true;
            w.Input.TextWrapping = TextWrapping.Wrap;
            w.Input.Height = 80;
        }
        if (numeric) w.Input.FlowDirection = FlowDirection.LeftToRight;
        if (date is not null)
        {
            w._hasDate = true;
            w.DatePanel.Visibility = Visibility.Visible;
            w.DateLabel.Text = dateLabel ?? "التاريخ";
            w.DateInput.SelectedDate = date;
        }
        // Focus is deferred to Loaded so it lands on whichever input is visible once the window
        // exists.
        w.Loaded += (_, _) => { if (asPassword) w.PasswordInput.Focus(); else w.Input.Focus(); };
        return w.ShowDialog() == true ? w : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The check goes through Text, so a required field holding only spaces is rejected and the
        // window stays open with the message.
        if (_required && string.IsNullOrWhiteSpace(Text)) { ErrorText.Text = "هذا الحقل مطلوب."; return; }
        // Clearing the pre-filled date also keeps the window open.
        if (_hasDate && DateInput.SelectedDate is null) { ErrorText.Text = "اختر التاريخ."; return; }
        DialogResult = true;
    }
}
