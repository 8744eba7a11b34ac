/*
 * Only initializes the controls declared in this page's XAML.
 */
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

public partial class PartyStatementPage : UserControl
{
    public PartyStatementPage() => InitializeComponent();
}
