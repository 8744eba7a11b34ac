using System.Windows;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.Windows;

/// <summary>نافذة الاتصال عند أول تشغيل: تسأل هل الجهاز مستقل أم متصل بجهاز رئيسي.</summary>
public sealed class ConnectionSetupDialog : ConnectionWindow
{
    public bool FirstRun
    {
        // The state lives only in the text's visibility; there is no separate field.
        get => FirstRunText.Visibility == Visibility.Visible;
        set
        {
            FirstRunText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Content = value ? "متابعة" : "إغلاق";
            // On first run it shows in the taskbar and centres on screen rather than over an
            // owner.
            ShowInTaskbar = value;
            WindowStartupLocation = value ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        }
    }
}
