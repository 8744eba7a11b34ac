/*
 * Drives the backup page: the recovery key (masked display, copy, save to file, confirmation),
 * backup settings written straight to App.Settings, the local and cloud backup lists, and creating
 * and restoring backups. The constructor wires every command and subscribes to
 * BackupManager.Changed, whose handler moves onto the UI dispatcher to reload the local list and
 * status text. LoadAsync makes sure a recovery key exists before anything shows it, then fills the
 * lists. Each restore path ends in RestoreFileAsync, which gets the archive's key from KeyFor; a
 * cloud restore first downloads the archive to a local file.
 */
using System.Collections.ObjectModel;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

public sealed class BackupViewModel : PageViewModel
{
    /// <summary>
    /// Flipped only by RevealCommand; RecoveryKeyText and RevealLabel are computed from it, so both
    /// are raised on every toggle.
    /// </summary>
    private bool _revealKey;

    public ObservableCollection<LocalBackup> LocalBackups { get; } = new();
    public ObservableCollection<CloudBackup> CloudBackups { get; } = new();

    public BackupViewModel(INavigator navigator) : base(navigator)
    {
        // The IsBusy checks in these can-execute predicates keep new work from starting while
        // RunAsync work is in progress.
        BackupNowCommand = new AsyncCommand(BackupNowAsync, () => !IsBusy);
        RevealCommand = new RelayCommand(() => { _revealKey = !_revealKey; OnPropertyChanged(nameof(RecoveryKeyText)); OnPropertyChanged(nameof(RevealLabel)); });
        CopyKeyCommand = new RelayCommand(() =>
        {
            // Copies the full key whatever the reveal state, and creates one if none is stored
            // yet.
            System.Windows.Clipboard.SetText(RecoveryKeyStore.GetOrCreate());
            ErrorPresenter.Info("نُسخ مفتاح الاسترداد. الصقه في مكان آمن خارج هذا الجهاز.");
        });
        SaveKeyCommand = new RelayCommand(SaveKeyFile);
        // The predicate requires a selection, so the action relies on _selectedLocal being set
        // when it runs.
        RestoreLocalCommand = new AsyncCommand(() => RestoreFileAsync(_selectedLocal!.Path), () => _selectedLocal is not null && !IsBusy);
        RestoreFileCommand = new AsyncCommand(PickAndRestoreAsync, () => !IsBusy);
        OpenFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.Backups));
        // Refresh is offered only while the cloud client reports itself available; otherwise
        // CloudNote shows the reason.
        RefreshCloudCommand = new AsyncCommand(LoadCloudAsync, () => CloudAvailable && !IsBusy);
        RestoreCloudCommand = new AsyncCommand(RestoreCloudAsync, () => _selectedCloud is not null && !IsBusy);
        ChooseMirrorCommand = new RelayCommand(ChooseMirror);
        ClearMirrorCommand = new RelayCommand(() =>
        {
            // With the folder null, MirrorFolder falls back to its placeholder and BackupNowAsync
            // adds no mirror success line.
            App.Settings.BackupMirrorFolder = null;
            App.Settings.Save();
            OnPropertyChanged(nameof(MirrorFolder));
        });

        BackupManager.Changed += OnChanged;
    }

    public override string Title => "النسخ الاحتياطي";

    /// <summary>
    /// BackupManager.Changed may be raised off the UI thread, and the bound ObservableCollection
    /// must change on the dispatcher thread; when Application.Current is null nothing is scheduled.
    /// </summary>
    private void OnChanged() => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
    {
        ReloadLocal();
        OnPropertyChanged(nameof(LastBackupText));
        OnPropertyChanged(nameof(LastBackupError));
    });

    public override async Task LoadAsync()
    {
        // Called for its side effect, so a key exists before RecoveryKeyText is raised and read.
        RecoveryKeyStore.GetOrCreate();
        OnPropertyChanged(nameof(RecoveryKeyText));
        ReloadLocal();
        if (CloudAvailable) await LoadCloudAsync();
        else CloudNote = CloudBackupClient.UnavailableReason;
    }

    // ---------- مفتاح الاسترداد ----------
    public string RecoveryKeyText
    {
        get
        {
            // Masked form: a fixed dotted prefix plus the key's last five characters, so a key
            // ending in "ABCDE" shows its mask followed by "ABCDE".
            var key = RecoveryKeyStore.GetOrCreate();
            // نخفيه خلف نقاط افتراضياً — يُكشف بزر صريح.
            return _revealKey ? key : "MGLR-•••••-•••••-•••••-•••••-" + key[^5..];
        }
    }

    public string RevealLabel => _revealKey ? "إخفاء" : "إظهار";

    /// <summary>
    /// Persisted on every set; KeyNotConfirmed is raised too because it is computed from this
    /// value.
    /// </summary>
    public bool KeyConfirmed
    {
        get => App.Settings.RecoveryKeyConfirmed;
        set
        {
            App.Settings.RecoveryKeyConfirmed = value;
            App.Settings.Save();
            OnPropertyChanged(nameof(KeyConfirmed));
            OnPropertyChanged(nameof(KeyNotConfirmed));
        }
    }

    public bool KeyNotConfirmed => !KeyConfirmed;

    private void SaveKeyFile()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "ملف نصي|*.txt",
            FileName = "مفتاح-استرداد-زيرون.txt",
        };
        // A cancelled dialog returns before the key is read or any file is written.
        if (sfd.ShowDialog() != true) return;

        var key = RecoveryKeyStore.GetOrCreate();
        // The text file holds the tenant name, machine name, today's date and the full key,
        // written as UTF-8 with CRLF line breaks.
        System.IO.File.WriteAllText(sfd.FileName,
            "زيرون المحاسبي — مفتاح استرداد النسخ الاحتياطية\r\n\r\n" +
            $"المنشأة: {Session.TenantName}\r\n" +
            $"الجهاز: {Environment.MachineName}\r\n" +
            $"التاريخ: {DateTime.Now:yyyy/MM/dd}\r\n\r\n" +
            $"المفتاح:  {key}\r\n\r\n" +
            "احفظ هذا الملف خارج الجهاز (ذاكرة خارجية، بريدك، أو اطبعه). بدونه لا يمكن فتح النسخ الاحتياطية على جهاز جديد،\r\n" +
            "ولا تستطيع زيرون استعادته لك: النسخ مشفّرة على جهازك قبل رفعها.\r\n", System.Text.Encoding.UTF8);

        ErrorPresenter.Info("حُفظ الملف. انقله الآن إلى مكان آمن خارج هذا الجهاز ثم أكّد بالعلامة في الشاشة.");
    }

    // ---------- الإعدادات ----------
    public bool AutoBackup
    {
        get => App.Settings.AutoBackup;
        set { App.Settings.AutoBackup = value; App.Settings.Save(); OnPropertyChanged(nameof(AutoBackup)); }
    }

    public int BackupKeep
    {
        get => App.Settings.BackupKeep;
        set
        {
            // Out-of-range input is clamped before saving: 0 becomes 1 and 500 becomes 365; the
            // change notification makes the UI show the clamped value.
            App.Settings.BackupKeep = Math.Clamp(value, 1, 365);
            App.Settings.Save();
            OnPropertyChanged(nameof(BackupKeep));
        }
    }

    public bool CloudBackup
    {
        get => App.Settings.CloudBackup;
        set { App.Settings.CloudBackup = value; App.Settings.Save(); OnPropertyChanged(nameof(CloudBackup)); }
    }

    public string MirrorFolder => App.Settings.BackupMirrorFolder ?? "— لا يوجد —";

    private void ChooseMirror()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "اختر مجلداً إضافياً للنسخ (ذاكرة USB أو OneDrive أو مجلد شبكة)" };
        if (dlg.ShowDialog() != true) return;
        App.Settings.BackupMirrorFolder = dlg.FolderName;
        App.Settings.Save();
        OnPropertyChanged(nameof(MirrorFolder));
    }

    // ---------- الوضع الحالي ----------
    public string LastBackupText
    {
        get
        {
            // With no recorded backup only the placeholder is shown; the last-upload and
            // pending-upload suffixes are each added only when their setting is present.
            if (App.Settings.LastBackupAt is null) return "لم تُؤخذ أي نسخة بعد.";
            var t = App.Settings.LastBackupAt.Value;
            var cloud = App.Settings.LastCloudBackupAt is { } c ? $"   —   آخر رفع للخادم: {c:yyyy/MM/dd HH:mm}" : "";
            var pending = string.IsNullOrEmpty(App.Settings.CloudPendingFile) ? "" : "   —   نسخة بانتظار الرفع للخادم (محاولة كل ساعة)";
            return $"آخر نسخة: {t:yyyy/MM/dd HH:mm}{cloud}{pending}";
        }
    }

    public string? LastBackupError => App.Settings.LastBackupError;

    public string BackupsFolder => AppPaths.Backups;

    private string? _lastResult;
    public string? LastResult { get => _lastResult; private set => Set(ref _lastResult, value); }

    // ---------- أوامر ----------
    public AsyncCommand BackupNowCommand { get; }
    public RelayCommand RevealCommand { get; }
    public RelayCommand CopyKeyCommand { get; }
    public RelayCommand SaveKeyCommand { get; }
    public AsyncCommand RestoreLocalCommand { get; }
    public AsyncCommand RestoreFileCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public AsyncCommand RefreshCloudCommand { get; }
    public AsyncCommand RestoreCloudCommand { get; }
    public RelayCommand ChooseMirrorCommand { get; }
    public RelayCommand ClearMirrorCommand { get; }

    private LocalBackup? _selectedLocal;
    public LocalBackup? SelectedLocal { get => _selectedLocal; set => Set(ref _selectedLocal, value); }

    private CloudBackup? _selectedCloud;
    public CloudBackup? SelectedCloud { get => _selectedCloud; set => Set(ref _selectedCloud, value); }

    public bool CloudAvailable => CloudBackupClient.Available;

    private string? _cloudNote;
    public string? CloudNote { get => _cloudNote; private set => Set(ref _cloudNote, value); }

    private void ReloadLocal()
    {
        LocalBackups.Clear();
        foreach (var b in BackupManager.ListLocal()) LocalBackups.Add(b);
    }

    private async Task BackupNowAsync()
    {
        BackupResult? r = null;
        // r is set inside the lambda and read only after RunAsync reports success; a false result
        // skips all follow-up.
        if (!await RunAsync(async () => { r = await BackupManager.CreateAsync("manual"); }, busy: false)) return;

        ReloadLocal();
        OnPropertyChanged(nameof(LastBackupText));
        OnPropertyChanged(nameof(LastBackupError));
        // The size comes from the archive file on disk at r.Path, not from r itself.
        var lines = $"✓ أُنشئت النسخة: {Path.GetFileName(r!.Path)} ({BackupManager.SizeText(new FileInfo(r.Path).Length)})";
        // A mirror error takes the place of the mirror success line, and the success line appears
        // only when a mirror folder is configured.
        if (r.MirrorError is not null) lines += "\n⚠ " + r.MirrorError;
        else if (App.Settings.BackupMirrorFolder is not null) lines += "\n✓ ونُسخت إلى المجلد الإضافي";
        if (r.CloudMessage is not null)
            lines += "\n" + (r.CloudOk ? "✓ " : "⚠ ") + r.CloudMessage;
        LastResult = lines;
        // The cloud list is reloaded only when the upload succeeded.
        if (r.CloudOk) await LoadCloudAsync();

        // This warning repeats after every manual backup until KeyConfirmed is set.
        if (!KeyConfirmed)
            ErrorPresenter.Warn("أُنشئت النسخة، لكنك لم تؤكد حفظ مفتاح الاسترداد بعد.\n" +
                                "بدون المفتاح لا يمكن فتح النسخة على جهاز آخر. احفظه الآن من الشاشة نفسها.");
    }

    private async Task LoadCloudAsync()
    {
        if (!CloudAvailable)
        {
            CloudNote = CloudBackupClient.UnavailableReason;
            return;
        }
        try
        {
            // Any exception goes into CloudNote as its unwrapped message instead of propagating,
            // and on failure the collection keeps its previous contents.
            var list = await CloudBackupClient.ListAsync();
            CloudBackups.Clear();
            foreach (var b in list) CloudBackups.Add(b);
            CloudNote = list.Count == 0 ? "لا توجد نسخ على الخادم بعد." : $"{list.Count} نسخة على الخادم (يُحتفظ بآخرها حسب إعداد الخادم).";
        }
        catch (Exception ex) { CloudNote = ErrorPresenter.Unwrap(ex).Message; }
    }

    private async Task PickAndRestoreAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "نسخة زيرون الاحتياطية|*.megalbak" };
        if (dlg.ShowDialog() != true) return;
        await RestoreFileAsync(dlg.FileName);
    }

    private async Task RestoreFileAsync(string file)
    {
        // A null key means the archive header could not be read or the prompt was cancelled, and
        // the restore is abandoned.
        var key = KeyFor(file);
        if (key is null) return;
        // This page always passes true for both flags, while RestoreViewModel forwards the values
        // it was built with.
        await RunAsync(() => RestoreFlow.RestoreAsync(file, key, currentDatabaseOpen: true, hasCurrentData: true), busy: false);
    }

    private async Task RestoreCloudAsync()
    {
        // The selection is captured before the download awaits, so a selection change during the
        // download does not change which backup is restored.
        var b = _selectedCloud!;
        string? file = null;
        if (!await RunAsync(async () => { file = await CloudBackupClient.DownloadAsync(b); }, busy: false)) return;
        ReloadLocal();
        await RestoreFileAsync(file!);
    }

    /// <summary>المفتاح المناسب للملف: المخزَّن إن طابق النسخة، وإلا نطلب إدخالاً.</summary>
    private static string? KeyFor(string file)
    {
        string keyId;
        // Only BackupException becomes a warning and a null result; any other exception leaves
        // this method.
        try { keyId = Ralrotix.Application.Backup.BackupArchive.ReadKeyId(file); }
        catch (Ralrotix.Application.Backup.BackupException ex) { ErrorPresenter.Warn(ex.Message); return null; }

        var saved = RecoveryKeyStore.Get();
        // The stored key is used only when its hex key id equals the one in the archive; with no
        // stored key or a different id the user is asked instead.
        if (saved is not null && Ralrotix.Application.Backup.RecoveryKey.KeyIdHex(saved) == keyId) return saved;

        var w = PromptWindow.Ask("مفتاح الاسترداد",
            "هذه النسخة مأخوذة بمفتاح استرداد آخر (من جهاز أو تثبيت سابق).\n" +
            "أدخل مفتاح الاسترداد الخاص بها:", "مفتاح الاسترداد (MGLR-…)", asPassword: true);
        // A cancelled prompt yields null, which RestoreFileAsync treats as abandoning the restore.
        return w?.Text;
    }

    private static void OpenFolder(string path)
    {
        // UseShellExecute lets the shell open the folder path; a failure is reported with the path
        // rather than thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorPresenter.Warn("تعذّر فتح المجلد: " + ex.Message + "\n" + path); }
    }
}
