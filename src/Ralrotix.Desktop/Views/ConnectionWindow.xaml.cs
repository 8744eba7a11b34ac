using System.Windows;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Views;

/// <summary>إعداد الاتصال: جهاز مستقل أو متصل بالجهاز الرئيسي (ConnectionViewModel).</summary>
public partial class ConnectionWindow : Window
{
    public ConnectionWindow()
    {
        InitializeComponent();
        // Each window gets a fresh ConnectionViewModel, so unsaved edits never carry over between
        // openings.
        DataContext = new ConnectionViewModel();
    }
}
