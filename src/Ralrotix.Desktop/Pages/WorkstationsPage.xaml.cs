using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Stanowiska; układ w XAML.</summary>
public partial class WorkstationsPage : UserControl
{
    public WorkstationsPage()
    {
        InitializeComponent();
    }
}
