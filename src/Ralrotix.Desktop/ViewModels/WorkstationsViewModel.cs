/*
 * Lists the registered workstations and lets a user with `users.manage` approve, block or rename
 * them. Approving requires choosing one of three profiles, which defaults to the selected row's
 * current profile. Each successful action reloads the list and restores the selection by id. A
 * separate command opens the connection dialog for users with `settings.manage`.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Workstations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Workstations;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>أجهزة العمل واعتمادها.</summary>
public sealed class WorkstationsViewModel : PageViewModel
{
    public ObservableCollection<WorkstationView> Rows { get; } = [];
    public IReadOnlyList<ProfileOption> Profiles { get; } =
    [
        new(WorkstationProfile.PointOfSale, WorkstationProfiles.Label(WorkstationProfile.PointOfSale)),
        new(WorkstationProfile.ReadOnly, WorkstationProfiles.Label(WorkstationProfile.ReadOnly)),
        new(WorkstationProfile.Full, WorkstationProfiles.Label(WorkstationProfile.Full)),
    ];

    private WorkstationView? selected;
    private ProfileOption? profile;

    public WorkstationsViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        ApproveCommand = new AsyncCommand(ApproveAsync, () => CanManage && selected is not null && profile is not null);
        // A device cannot block itself, and blocking is not offered for a device that is already
        // blocked.
        BlockCommand = new AsyncCommand(BlockAsync, () => CanManage && selected is { IsThisDevice: false, Status: not WorkstationStatus.Blocked });
        RenameCommand = new AsyncCommand(RenameAsync, () => CanManage && selected is not null);
        // The connection dialog is modal and owned by the main window; it needs the settings
        // permission, not the user-management one.
        ConnectionCommand = new RelayCommand(() =>
            new ConnectionWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog(),
            () => Session.Can("settings.manage"));
    }

    public override string Title => "الأجهزة";

    private bool CanManage => Session.Can("users.manage");

    public WorkstationView? Selected
    {
        get => selected;
        set
        {
            if (!Set(ref selected, value)) return;
            // الملف المقترح من نوع الجهاز تلقائياً، ويبقى للمحاسب أن يغيّره.
            Profile = value is null ? null : Profiles.First(p => p.Value == value.Profile);
        }
    }

    public ProfileOption? Profile { get => profile; set => Set(ref profile, value); }

    /// <summary>أين هذا الجهاز: متصل بخادم أم مستقل (يرى قاعدته المحلية فقط).</summary>
    public string ConnectionText
    {
        get
        {
            var mode = ConnectionSettings.Current.Describe();
            var ws = AppHost.Workstation;
            return mode + (ws is null ? "" : $"   ·   هذا الجهاز: {ws.Name} ({WorkstationProfiles.Label(ws.Profile)})");
        }
    }

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand ApproveCommand { get; }
    public AsyncCommand BlockCommand { get; }
    public AsyncCommand RenameCommand { get; }
    public RelayCommand ConnectionCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The selection is re-found by id after reloading. If that device is gone, `Selected`
        // becomes null and `Profile` is cleared. Reselecting also resets `Profile` to the row's
        // stored value.
        var current = selected?.Id;
        var rows = await AppHost.Run<WorkstationService, IReadOnlyList<WorkstationView>>(
            s => s.ListAsync(LicenseManager.Instance.DeviceId));
        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => r.Id == current);
    });

    private async Task ApproveAsync()
    {
        // The id and profile are copied first, because the reload that follows replaces the
        // selected row.
        var id = selected!.Id;
        var profile = this.profile!.Value;
        if (await RunAsync(() => AppHost.Run<WorkstationService>(s => s.ApproveAsync(id, profile))))
            await LoadAsync();
    }

    private async Task BlockAsync()
    {
        var ws = selected!;
        if (!ErrorPresenter.ConfirmDanger(
                $"إيقاف الجهاز «{ws.Name}»؟ لن يستطيع أي مستخدم الدخول منه حتى تعيد تفعيله.", "إيقاف جهاز"))
            return;
        if (await RunAsync(() => AppHost.Run<WorkstationService>(s => s.BlockAsync(ws.Id, LicenseManager.Instance.DeviceId))))
            await LoadAsync();
    }

    private async Task RenameAsync()
    {
        var ws = selected!;
        var name = PromptWindow.Ask("اسم الجهاز", $"الاسم الحالي: {ws.Name}", "الاسم الجديد (مثل: كاشير 1، المحاسب)");
        // A null result means the prompt was cancelled.
        if (name is null) return;
        if (await RunAsync(() => AppHost.Run<WorkstationService>(s => s.RenameAsync(ws.Id, name.Text))))
            await LoadAsync();
    }

    public sealed record ProfileOption(WorkstationProfile Value, string Name);
}
