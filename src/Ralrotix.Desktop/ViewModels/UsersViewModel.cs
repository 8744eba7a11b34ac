/*
 * Manages branch users through one form. With a user selected in the grid the form edits that
 * user; with nothing selected it prepares a new one. Creation goes through the public CreateAsync,
 * which the view calls with both password box values. Update, password reset, own password change
 * and the activation toggle run through commands. Each service call goes through RunAsync, and a
 * successful change reloads the list, which re-selects the same user by Id and refills the form
 * from saved data.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Identity;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Identity;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>إدارة مستخدمي الفرع:</summary>
public sealed class UsersViewModel : PageViewModel
{
    public override string Title => "المستخدمون والصلاحيات";
    public bool CanManage => Session.Can("users.manage");

    public ObservableCollection<UserRow> Rows { get; } = new();
    public IReadOnlyList<RoleOption> RoleOptions { get; }

    // ── اختيار المستخدم ←— نموذج التعديل ────────────────────────────────────────
    private UserRow? _selected;
    public UserRow? Selected
    {
        get => _selected;
        set
        {
            // A selected user's fields are copied into the form. The role shown is the first
            // RoleOptions entry, in SystemRoles.Definitions order, whose code the user holds,
            // keeping the current role if none matches. Clearing the selection empties the form
            // and defaults the role to cashier.
            if (!Set(ref _selected, value)) return;
            if (value is { } u)
            {
                NewUserName = u.UserName;
                NewDisplayName = u.DisplayName;
                NewEmail = u.Data.Email ?? "";
                NewPhone = u.Data.Phone ?? "";
                NewRole = RoleOptions.FirstOrDefault(r => u.Data.Roles.Contains(r.Code)) ?? NewRole;
            }
            else
            {
                NewUserName = NewDisplayName = NewEmail = NewPhone = "";
                NewRole = RoleOptions.FirstOrDefault(r => r.Code == "cashier");
            }
            OnPropertyChanged(nameof(ToggleText));
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(IsCreating));
            OnPropertyChanged(nameof(FormTitle));
            // Asks command bindings to re-run their CanExecute checks, since several depend on
            // Selected.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsEditing => Selected is not null;
    public bool IsCreating => Selected is null;
    public string FormTitle => Selected is { } u ? $"تعديل المستخدم «{u.UserName}»" : "إضافة مستخدم";
    /// <summary>
    /// Reads as activate only for a selected inactive user; with no selection it reads as
    /// deactivate.
    /// </summary>
    public string ToggleText => Selected?.Data.IsActive == false ? "تفعيل المستخدم" : "إيقاف المستخدم";

    // ── نموذج المستخدم (إنشاء/تعديل) ─────────────────────────────────────
    private string _userName = "", _displayName = "", _email = "", _phone = "";
    public string NewUserName { get => _userName; set => Set(ref _userName, value); }
    public string NewDisplayName { get => _displayName; set => Set(ref _displayName, value); }
    public string NewEmail { get => _email; set => Set(ref _email, value); }
    public string NewPhone { get => _phone; set => Set(ref _phone, value); }
    private RoleOption? _role;
    public RoleOption? NewRole { get => _role; set => Set(ref _role, value); }

    public AsyncCommand ToggleActiveCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public AsyncCommand ResetPasswordCommand { get; }
    public AsyncCommand ChangeOwnPasswordCommand { get; }

    public UsersViewModel(INavigator navigator) : base(navigator)
    {
        RoleOptions = SystemRoles.Definitions.Select(d => new RoleOption(d.Code, d.NameAr)).ToList();
        _role = RoleOptions.FirstOrDefault(r => r.Code == "cashier");
        ToggleActiveCommand = new AsyncCommand(ToggleActiveAsync, () => CanManage && Selected is not null);
        // Save is only for an existing user; new users go through CreateAsync.
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage && IsEditing);
        NewCommand = new RelayCommand(() => Selected = null);
        // Users cannot reset their own password here; ChangeOwnPasswordCommand, which asks for the
        // current password, covers that.
        ResetPasswordCommand = new AsyncCommand(ResetPasswordAsync,
            () => CanManage && Selected is not null && Selected.Data.Id != Session.UserId);
        ChangeOwnPasswordCommand = new AsyncCommand(ChangeOwnPasswordAsync);
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var keep = Selected?.Data.Id;
        var users = await AppHost.Run<UserAdminService, IReadOnlyList<UserSummary>>(s => s.ListAsync());
        Rows.Clear();
        foreach (var u in users) Rows.Add(new UserRow(u));
        // Re-selecting through the setter refills the form, so unsaved edits give way to stored
        // values. If the user is no longer listed, the form resets for a new user.
        Selected = Rows.FirstOrDefault(r => r.Data.Id == keep);
    });

    private static string? Opt(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// إنشاء مستخدم من النموذج. يُرجع نجاح العملية لتفريغ مربعات كلمة المرور
    /// من جهة العرض بعد النجاح فقط.
    /// </summary>
    public async Task<bool> CreateAsync(string password, string confirm)
    {
        // Returns false on any failure so the view keeps the password boxes. The two passwords are
        // compared here before the service sees them, and the one chosen role is sent as a
        // single-element list.
        if (NewRole is null) { ErrorPresenter.Warn("اختر الدور."); return false; }
        if (password != confirm)
        {
            ErrorPresenter.Warn("كلمتا المرور غير متطابقتين.");
            return false;
        }
        var cmd = new CreateUserCommand(NewUserName.Trim(), NewDisplayName.Trim(), Opt(NewEmail), Opt(NewPhone), password,
            new[] { NewRole.Code });
        var ok = await RunAsync(() => AppHost.Run<UserAdminService, Guid>(s => s.CreateUserAsync(cmd)));
        if (!ok) return false;
        ErrorPresenter.Info($"تم إنشاء المستخدم «{cmd.UserName}» بدور {NewRole.Name}.");
        // تفريغ النموذج بعد النجاح
        NewUserName = NewDisplayName = NewEmail = NewPhone = "";
        await LoadAsync();
        return true;
    }

    private async Task SaveAsync()
    {
        if (Selected is not { } row) return;
        if (NewRole is null) { ErrorPresenter.Warn("اختر الدور."); return; }
        // The user name is not sent, so edits to NewUserName have no effect on update.
        var cmd = new UpdateUserCommand(row.Data.Id, NewDisplayName.Trim(), Opt(NewEmail), Opt(NewPhone),
            new[] { NewRole.Code });
        var ok = await RunAsync(() => AppHost.Run<UserAdminService>(s => s.UpdateUserAsync(cmd)));
        if (!ok) return;
        ErrorPresenter.Info($"تم حفظ بيانات المستخدم «{row.UserName}».\nتغيير الدور يسري عند دخوله التالي.");
        await LoadAsync();
    }

    private async Task ResetPasswordAsync()
    {
        if (Selected is not { } row) return;
        var pwd = PasswordWindow.Ask($"إعادة تعيين كلمة مرور «{row.UserName}»",
            "أدخل كلمة مرور جديدة لهذا المستخدم (10 أحرف على الأقل، حروف وأرقام). سيُفك قفل حسابه إن كان مقفلاً.");
        // Cancelling the dialog returns before any call. Otherwise the list reloads whether or not
        // the reset succeeded.
        if (pwd is null) return;
        if (await RunAsync(() => AppHost.Run<UserAdminService>(s => s.ResetPasswordAsync(row.Data.Id, pwd.Value.New))))
            ErrorPresenter.Info($"تم تعيين كلمة المرور الجديدة للمستخدم «{row.UserName}». أبلغه بها بطريقة آمنة.");
        await LoadAsync();
    }

    private async Task ChangeOwnPasswordAsync()
    {
        var pwd = PasswordWindow.Ask("تغيير كلمة مروري",
            "أدخل كلمة المرور الحالية ثم الجديدة (10 أحرف على الأقل، حروف وأرقام).", requireCurrent: true);
        if (pwd is null) return;
        // Current is non-null here because the dialog was opened with requireCurrent.
        if (await RunAsync(() => AppHost.Run<UserAdminService>(s => s.ChangeOwnPasswordAsync(pwd.Value.Current!, pwd.Value.New))))
            ErrorPresenter.Info("تم تغيير كلمة مرورك. استخدمها في الدخول القادم.");
    }

    private async Task ToggleActiveAsync()
    {
        var row = Selected;
        if (row is null) return;
        // Id and target state are read before the confirmation, so the call acts on the row the
        // user confirmed. activate is the opposite of the current IsActive.
        var id = row.Data.Id;
        var activate = !row.Data.IsActive;
        if (!ErrorPresenter.Confirm($"{(activate ? "تفعيل" : "إيقاف")} المستخدم «{row.UserName}»؟")) return;
        var ok = await RunAsync(() => AppHost.Run<UserAdminService>(s => s.SetActiveAsync(id, activate)));
        if (ok) await LoadAsync();
    }
}
