using Ralrotix.Application.Common;
using Ralrotix.Application.Workstations;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>سعة الترخيص: عدد الأجهزة المسموح بها كما في الترخيص الحالي.</summary>
public sealed class CapacityStatus
{
    public static CapacityStatus Instance { get; } = new();

    /// <summary>null: لا ترخيص (أو نسخة تطوير).</summary>
    public int? MaxDevices { get; private set; }

    /// <summary>
    /// A license without claims, or no license at all, leaves MaxDevices null.
    /// </summary>
    public void Reload() => MaxDevices = LicenseManager.Instance.Reevaluate().Claims?.MaxDevices;
}

/// <summary>
/// يتحقق كل 5 دقائق، ما دام مستخدم داخلاً، أن المدير لم يوقف هذا الجهاز (الإدارة ← الأجهزة)؛ إن أُوقف يُغلق البرنامج.
/// </summary>
public sealed class DeviceLockWatcher
{
    public static DeviceLockWatcher Instance { get; } = new();
    private int _started;

    public void Check()
    {
        // Only the first call starts the loop; later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // PeriodicTimer's first tick comes after one full period, so the first check runs 5
            // minutes after start.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            while (await timer.WaitForNextTickAsync())
            {
                var s = AppHost.Session;
                // Skipping instead of exiting keeps the loop alive across logout and login.
                if (!s.IsAuthenticated) continue;
                // Failures other than a block, such as network errors, are logged and the loop
                // continues without closing the program.
                try
                {
                    var lm = LicenseManager.Instance;
                    await AppHost.Run((WorkstationService w) => w.CheckInAsync(s.TenantId, s.UserId, App.Settings.LastUserName ?? "",
                        s.Permissions, lm.DeviceId, lm.DeviceName, lm.AppVersion));
                }
                catch (ValidationException ex) when (ex.Code == "workstation.blocked")
                {
                    FileLog.Info("Workstation blocked by an administrator");
                    // Shutdown must run on the UI thread. Current can be null while the process is
                    // already exiting.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ErrorPresenter.Warn(ex.Message);
                        System.Windows.Application.Current.Shutdown();
                    });
                    // Ends the loop; the timer is disposed by its using declaration.
                    return;
                }
                catch (Exception ex) { FileLog.Error("Device lock check", ex); }
            }
        });
    }
}

/// <summary>
/// يجدّد رمز الترخيص من الخادم مرة عند الإقلاع (قبل الدخول)، فيُعرف الإيقاف أو التجديد مبكراً؛
/// ثم تتولى دورة LicenseManager.StartBackground التجديد الدوري.
/// </summary>
public static class AccessTokenRefresher
{
    private static CancellationTokenSource? _cts;

    public static void Start()
    {
        var lm = LicenseManager.Instance;
        // _cts doubles as the started flag. Stop never clears it, so any Start after Stop does
        // nothing.
        if (!lm.Enforced || lm.Token is null || _cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            // WaitAsync cancels only the wait; RefreshAsync itself keeps running until it
            // finishes.
            try { await lm.RefreshAsync().WaitAsync(ct); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { FileLog.Error("Access token refresh", ex); }
        }, ct);
    }

    public static void Stop() => _cts?.Cancel();
}

/// <summary>
/// الأعمال المجدولة لقاعدة هذا الجهاز (الجهاز المستقل فقط؛ في وضع الخادم يتولاها الجهاز الرئيسي): النسخ الاحتياطي التلقائي.
/// </summary>
public static class SchedulerRunner
{
    /// <summary>
    /// ScheduleAutoBackup starts its loop at most once per process; repeated calls return
    /// immediately.
    /// </summary>
    public static void Start() => BackupManager.ScheduleAutoBackup();
}
