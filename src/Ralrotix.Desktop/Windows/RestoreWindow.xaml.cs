using System.Windows;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Windows;

/// <summary>استعادة نسخة احتياطية من ملف أو من الخادم (RestoreViewModel).</summary>
public partial class RestoreWindow : Window
{
    public RestoreWindow(RestoreViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Loading starts only once the window is shown, so the dialog appears before the data
        // arrives.
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
