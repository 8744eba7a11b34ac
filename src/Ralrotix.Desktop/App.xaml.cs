/*
 * Runs the desktop application's startup and shutdown. It sets the Saudi Arabic culture as the
 * default for new threads and allows only one running instance through a named mutex. It then
 * loads user settings and the theme and starts the host; if the host fails, it shows the error,
 * offers the restore window and shuts down. On success it starts the background services, then
 * opens the shell at once for a restored session, or after connection setup, login and the license
 * gate. OnExit stops token refresh and disposes the host.
 */
using System.Globalization;
using System.Windows;
using Ralrotix.Application.Backup;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Infrastructure.Updates;
using Ralrotix.Persistence;

namespace Ralrotix.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned in OnStartup before AppHost.Start, and read by other code such as the backup
    /// manager; the null-forgiving default means anything reading it earlier gets null.
    /// </summary>
    public static UserSettings Settings { get; private set; } = null!;

    /// <summary>
    /// Held in a static field so the mutex stays referenced for the whole process; another instance
    /// can acquire it only after this process releases or abandons it.
    /// </summary>
    private static Mutex? _singleInstance;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("ar-SA");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("ar-SA");
        FileLog.Info($"--- Ralrotix Desktop {BackupManager.AppVersion} starting ---");

        // The Global prefix makes the name visible across all Windows sessions, so a second user
        // session is refused too.
        _singleInstance = new Mutex(false, "Global\\RalrotixDesktop_Singleton");
        // A zero timeout tests ownership without blocking: false means another process already
        // holds the mutex.
        if (!_singleInstance.WaitOne(TimeSpan.Zero))
        {
            MessageBox.Show("برنامج ميجال المحاسبي يعمل بالفعل. أغلق النسخة المفتوحة قبل فتح نسخة جديدة.",
                "ميجال المحاسبي", MessageBoxButton.OK, MessageBoxImage.Information);
            FileLog.Info("--- Second instance refused ---");
            Shutdown();
            return;
        }

        Settings = UserSettings.Load();
        ThemeManager.Apply(Settings.Theme);
        if (!AppHost.Start(out var startError))
        {
            MessageBox.Show(StartupErrorMessage(startError!), "ميجال المحاسبي — تعذّر بدء التشغيل",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Offered even when no database file exists; hasData tells the restore view whether
            // there is current data to replace.
            new Windows.RestoreWindow(new ViewModels.RestoreViewModel(databaseOpen: false, hasData: File.Exists(AppPaths.Database))).ShowDialog();
            Shutdown();
            return;
        }

        AppHost.Session.Restore();
        // Every backup outcome, whether success, failure or a cloud retry, makes the license
        // manager reevaluate.
        BackupManager.Changed += () => LicenseManager.Instance.Reevaluate();
        CapacityStatus.Instance.Reload();
        DeviceLockWatcher.Instance.Check();
        BackupManager.ScheduleAutoBackup();
        AccessTokenRefresher.Start();
        // The scheduler runs only on a machine that is not in server mode.
        if (!AppHost.IsServerMode)
            SchedulerRunner.Start();
        UpdateManager.Instance.CheckInBackground();

        if (AppHost.Session.IsAuthenticated)
        {
            new Windows.ShellWindow().Show();
            return;
        }

        if (AppHost.MustConnect)
            new Windows.ConnectionSetupDialog { FirstRun = true }.ShowDialog();
        if (AppHost.MustConnect && AppHost.IsServerMode) return; // the dialog saved server mode and restarted the program
        // A non-null login result leads through the license gate to the shell; a cancelled login
        // shuts the application down.
        if (AppHost.ShowLogin() is not null)
        {
            new Windows.LicenseWindow { IsStartupGate = true }.ShowDialog();
            new Windows.ShellWindow().Show();
        }
        else
        {
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        FileLog.Info("--- Ralrotix Desktop exiting ---");
        AccessTokenRefresher.Stop();
        AppHost.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// BackupException messages are already written for the user; any other startup exception gets
    /// the same fixed explanatory message, whatever its cause.
    /// </summary>
    private static string StartupErrorMessage(Exception ex)
    {
        if (ex is BackupException)
            return ex.Message;

        return "هذه النسخة من ميجال المحاسبي أقدم من قاعدة البيانات الموجودة فيها تغييرات وصفية تتطلب نسخة أحدث من البرنامج. لا تُعدّل قاعدة البيانات تلقائيًا في هذه النسخة حتى لا نحطم مخطط البيانات. استخدم نسخة أحدث من حزمة الوصفات، أو اطلب بناء الترقية اليدوي اللازم قبل تشغيل هذه النسخة.";
    }
}
