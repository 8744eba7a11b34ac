using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Zestawienie obrotów i sald; układ w XAML.</summary>
public partial class TrialBalancePage : UserControl
{
    public TrialBalancePage()
    {
        InitializeComponent();
    }
}
