/*
 * Backs the recovery screen: the user types a recovery key and restores either a chosen archive
 * file or a cloud backup, after activating a license first when one is required and no cloud
 * identity exists. The two constructor flags are stored and passed unchanged to
 * RestoreFlow.RestoreAsync on every restore. A cloud restore downloads the archive and then runs
 * the same file restore with the typed key. The can-execute predicates require a recovery key that
 * passes RecoveryKey.IsValid, so neither restore starts with an empty or malformed key.
 */
using System.Collections.ObjectModel;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// شاشة استرداد البيانات — تظهر حين لا تُفتح قاعدة البيانات (ترحيل فاشل أو ملف تالف):
/// مكان التطبيق لم يعد شاشة فارغة، بل إصلاحاً للمشكلة نفسها.
/// </summary>
public sealed class RestoreViewModel : BusyViewModel
{
    /// <summary>
    /// Set once in the constructor and forwarded unchanged to every RestoreFlow call.
    /// </summary>
    private readonly bool _databaseOpen;
    private readonly bool _hasData;

    private string _recoveryKey = "";
    private string _licenseKey = "";
    private string _file = "";

    public RestoreViewModel(bool databaseOpen, bool hasData)
    {
        _databaseOpen = databaseOpen;
        _hasData = hasData;

        BrowseCommand = new RelayCommand(() =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "نسخة زيرون الاحتياطية|*.megalbak" };
            if (dlg.ShowDialog() == true) File = dlg.FileName;
        });
        // Enabled only while the chosen path exists on disk and the typed key passes
        // RecoveryKey.IsValid.
        RestoreFileCommand = new AsyncCommand(() => RestoreAsync(_file), () => !IsBusy && System.IO.File.Exists(_file) && Ralrotix.Application.Backup.RecoveryKey.IsValid(_recoveryKey));

        // التفعيل: لمن لم يُفعّل ترخيصه في التثبيت الجديد.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => !IsBusy && LicenseManager.Instance.Enforced && !string.IsNullOrWhiteSpace(_licenseKey));

        LoadCloudCommand = new AsyncCommand(LoadCloudAsync, () => !IsBusy && CloudAvailable);
        RestoreCloudCommand = new AsyncCommand(RestoreCloudAsync,
            () => !IsBusy && _selectedCloud is not null && Ralrotix.Application.Backup.RecoveryKey.IsValid(_recoveryKey));

        // When the cloud is unavailable the reason is shown from the start, and LoadAsync skips
        // listing.
        CloudNote = CloudAvailable ? null : CloudBackupClient.UnavailableReason;
    }

    public string RecoveryKeyInput { get => _recoveryKey; set => Set(ref _recoveryKey, value); }
    public string LicenseKey { get => _licenseKey; set => Set(ref _licenseKey, value); }
    public string File { get => _file; set => Set(ref _file, value); }

    /// <summary>الجهاز معروف لدى الخادم (مُفعَّل من قبل) → يستعيد الهوية من السحابة.</summary>
    public bool CloudAvailable => CloudBackupClient.Available;

    /// <summary>لا تفعيل محفوظ في هذا الجهاز → يجب إدخال المفتاح أولاً.</summary>
    public bool NeedsActivation => LicenseManager.Instance.Enforced && !CloudAvailable;
    public ObservableCollection<CloudBackup> CloudBackups { get; } = new();

    private CloudBackup? _selectedCloud;
    public CloudBackup? SelectedCloud { get => _selectedCloud; set => Set(ref _selectedCloud, value); }

    private string? _cloudNote;
    public string? CloudNote { get => _cloudNote; private set => Set(ref _cloudNote, value); }

    public RelayCommand BrowseCommand { get; }
    public AsyncCommand RestoreFileCommand { get; }
    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand LoadCloudCommand { get; }
    public AsyncCommand RestoreCloudCommand { get; }

    /// <summary>
    /// Lists cloud backups only when the cloud client is available; otherwise it returns an already
    /// completed task.
    /// </summary>
    public Task LoadAsync() => CloudAvailable ? LoadCloudAsync() : Task.CompletedTask;

    private async Task ActivateAsync()
    {
        // On success the license field is cleared and CloudAvailable and NeedsActivation are
        // raised, since both are computed from external state rather than stored, before the cloud
        // list loads.
        if (!await RunAsync(() => LicenseManager.Instance.ActivateAsync(LicenseKey), busy: false)) return;
        LicenseKey = "";
        OnPropertyChanged(nameof(CloudAvailable));
        OnPropertyChanged(nameof(NeedsActivation));
        await LoadCloudAsync();
    }

    private async Task LoadCloudAsync()
    {
        try
        {
            var list = await CloudBackupClient.ListAsync();
            CloudBackups.Clear();
            foreach (var b in list) CloudBackups.Add(b);
            // The first entry is preselected, or null for an empty list, so a valid key is enough
            // to enable RestoreCloudCommand.
            SelectedCloud = list.FirstOrDefault();
            // The note is cleared when backups exist; any exception while listing ends up in
            // CloudNote instead.
            CloudNote = list.Count == 0 ? "لا توجد نسخ على الخادم لهذا الترخيص." : null;
        }
        catch (Exception ex) { CloudNote = ErrorPresenter.Unwrap(ex).Message; }
    }

    private async Task RestoreCloudAsync()
    {
        string? file = null;
        // A failed download ends the method before any restore is attempted.
        if (!await RunAsync(async () => { file = await CloudBackupClient.DownloadAsync(_selectedCloud!); }, busy: false)) return;
        await RestoreAsync(file!);
    }

    private async Task RestoreAsync(string file)
    {
        // Unlike the backup page, the typed key is used directly, without comparing it with the
        // archive's key id.
        await RunAsync(() => RestoreFlow.RestoreAsync(file, RecoveryKeyInput,
            currentDatabaseOpen: _databaseOpen, hasCurrentData: _hasData), busy: false);
    }
}
