/*
 * Hands the two password boxes' text to the view model's CreateAsync and empties both boxes only
 * when it reports success.
 */
using Ralrotix.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralrotix.Desktop.Pages;

/// <summary>Users: creating an account with a password and its confirmation.</summary>
public partial class UsersPage : UserControl
{
    public UsersPage()
    {
        InitializeComponent();
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UsersViewModel vm)
        {
            return;
        }

        // On a false result both boxes keep their text, so the user can correct it and try again.
        if (await vm.CreateAsync(PasswordInput.Password, PasswordConfirmInput.Password))
        {
            PasswordInput.Clear();
            PasswordConfirmInput.Clear();
        }
    }
}
