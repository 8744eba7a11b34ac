using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Trial balance; the layout is in XAML.</summary>
public partial class TrialBalancePage : UserControl
{
    public TrialBalancePage()
    {
        InitializeComponent();
    }
}
