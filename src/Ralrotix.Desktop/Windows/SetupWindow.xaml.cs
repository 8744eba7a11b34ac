/*
 * Hosts the new-tenant wizard. Finish hands both password boxes to the view model, which decides
 * success; only then does it show the owner's login name and close with DialogResult true.
 */
using System.Windows;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Windows;

/// <summary>معالج المنشأة الجديدة (SetupViewModel): ثلاث خطوات ثم إنشاء المنشأة وحساب المالك.</summary>
public partial class SetupWindow : Window
{
    private readonly SetupViewModel _vm = new();

    public SetupWindow()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (!await _vm.FinishAsync(PasswordInput.Password, ConfirmInput.Password)) return;
        ErrorPresenter.Info($"أُنشئت المنشأة «{_vm.TradeName}». ادخل باسم المستخدم «{_vm.OwnerUserName}» وكلمة المرور التي اخترتها.");
        DialogResult = true;
    }
}
