/*
 * Shows a modal message whose icon, colour and buttons follow the DialogKind, and returns true
 * only when Yes is pressed. It also provides the owner lookup that PromptWindow uses.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralrotix.Desktop.Views;

public enum DialogKind { Info, Warning, Question, Danger }

/// <summary>رسالة البرنامج (معلومة، تنبيه، سؤال، تحذير خطِر).</summary>
public partial class RalrotixDialog : Window
{
    private RalrotixDialog() => InitializeComponent();

    public static bool Show(string title, string message, DialogKind kind, bool isQuestion, string yesText, string noText)
    {
        var d = new RalrotixDialog { Title = title, Owner = OwnerWindow() };
        d.MessageText.Text = message;
        d.IconText.Text = kind switch { DialogKind.Warning => "\uE7BA", DialogKind.Question => "\uE9CE", DialogKind.Danger => "\uEA39", _ => "\uE946" };
        // Warning and Danger get a fixed red brush. Info and Question take the Brush.Primary
        // resource.
        d.IconText.Foreground = kind is DialogKind.Warning or DialogKind.Danger ? Brushes.Firebrick : (Brush)d.FindResource("Brush.Primary");
        // For a plain message Yes becomes the single OK button and No is hidden.
        d.YesButton.Content = isQuestion ? yesText : "حسناً";
        d.NoButton.Content = noText;
        d.NoButton.Visibility = isQuestion ? Visibility.Visible : Visibility.Collapsed;
        // For Danger, Enter triggers No rather than Yes.
        if (kind == DialogKind.Danger) { d.YesButton.IsDefault = false; d.NoButton.IsDefault = true; }
        return d.ShowDialog() == true;
    }

    /// <summary>النافذة الظاهرة التي تملك الحوار (النشطة، أو الرئيسية إن ظهرت).</summary>
    internal static Window? OwnerWindow()
    {
        var app = System.Windows.Application.Current;
        if (app is null) return null;
        // Prefers whichever open window is active. It falls back to the main window only while
        // that is visible, and otherwise returns null, so the dialog has no owner.
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
               ?? (app.MainWindow is { IsVisible: true } main ? main : null);
    }

    private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
