/*
 * Lets the user either point this desktop app at a main PostgreSQL server or return it to
 * standalone work on its local database. Fields start from the saved `ConnectionSettings`, and any
 * change to the connection fields clears the last probe result, so saving in server mode needs a
 * fresh successful test. The flow is: discover or type the server, test it (which stores a
 * `ServerProbe`), then save. Saving either migrates the server schema or, when the server is empty
 * and local data exists, backs up and uploads the local database. It then writes the settings and
 * restarts the app.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Ralrotix.Application.Data;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Persistence;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>إعداد الاتصال بجهاز العمل الرئيسي، أو العودة إلى العمل المستقل.</summary>
public sealed class ConnectionViewModel : BusyViewModel
{
    private readonly ConnectionSettings _settings = ConnectionSettings.Load();

    /// <summary>
    /// `transfer` defaults to true, so moving local data is the default whenever `CanTransfer`
    /// allows it.
    /// </summary>
    private bool isServer, transfer = true;
    private string? host, database, username, pairing, serverName, testResult, progress;
    private int port;
    private bool testOk;
    private ServerProbe? probe;
    private DiscoveredServer? selected;

    public ObservableCollection<DiscoveredServer> Servers { get; } = [];

    public ConnectionViewModel()
    {
        isServer = _settings.IsServer;
        host = _settings.Host;
        port = _settings.Port;
        database = _settings.Database;
        username = _settings.Username;
        pairing = _settings.Password;
        serverName = _settings.ServerName ?? "";

        // Each command's can-execute check depends on busy state and fields; `Invalidate` asks WPF
        // to re-query them after edits.
        DiscoverCommand = new AsyncCommand(DiscoverAsync, () => !IsBusy);
        TestCommand = new AsyncCommand(TestAsync, () => !IsBusy && IsServer && !string.IsNullOrWhiteSpace(Host));
        // Server mode can only be saved after `TestAsync` succeeds; local mode needs no test.
        SaveCommand = new AsyncCommand(SaveAsync, () => !IsBusy && (IsLocal || testOk));
    }

    public bool IsServer
    {
        get => isServer;
        set
        {
            // `IsLocal` is derived from `isServer`, so its change is raised by hand here.
            if (Set(ref isServer, value))
            {
                OnPropertyChanged(nameof(IsLocal));
                Invalidate();
            }
        }
    }

    public bool IsLocal
    {
        get => !isServer;
        set => IsServer = !value;
    }

    public string? Host   { get => host;   set { if (Set(ref host, value))   Invalidate(); } }
    public int Port       { get => port;   set { if (Set(ref port, value))   Invalidate(); } }
    public string? Database { get => database; set { if (Set(ref database, value)) Invalidate(); } }
    public string? Username { get => username; set { if (Set(ref username, value)) Invalidate(); } }
    public string? PairingCode { get => pairing; set { if (Set(ref pairing, value)) Invalidate(); } }

    public DiscoveredServer? SelectedServer
    {
        get => selected;
        set
        {
            // A cleared selection leaves the typed fields alone; picking a server fills them, and
            // each setter calls `Invalidate`.
            if (!Set(ref selected, value) || value is null) return;
            Host = value.Host;
            Port = value.Port;
            Database = value.Database;
            // `serverName` is written directly with no change notification, because it is not
            // bound; it is only used as the saved display name.
            serverName = value.Name;
        }
    }

    public string? TestResult { get => testResult; private set => Set(ref testResult, value); }
    public bool TestOk        { get => testOk;     private set => Set(ref testOk, value); }
    public string? Progress   { get => progress;   private set => Set(ref progress, value); }

    /// <summary>
    /// This reads the saved mode, not the toggle being edited, so a machine already saved in server
    /// mode never offers a transfer.
    /// </summary>
    public bool LocalHasData => !_settings.IsServer && File.Exists(AppPaths.Database);
    /// <summary>
    /// A transfer is offered only when the last probe found an empty server database and this
    /// machine has a local database file.
    /// </summary>
    public bool CanTransfer  => probe is { IsEmpty: true } && LocalHasData;

    public bool TransferData
    {
        get => transfer;
        set => Set(ref transfer, value);
    }

    public string CurrentMode => _settings.Describe();

    public AsyncCommand DiscoverCommand { get; }
    public AsyncCommand TestCommand { get; }
    public AsyncCommand SaveCommand { get; }

    /// <summary>
    /// This runs on every edit of a connection field, so a test made against old values can never
    /// enable Save.
    /// </summary>
    private void Invalidate()
    {
        TestOk = false;
        probe = null;
        OnPropertyChanged(nameof(CanTransfer));
        CommandManager.InvalidateRequerySuggested();
    }

    private ServerEndpoint Endpoint() => new(
        Host!.Trim(), Port, Database!.Trim(), Username!.Trim(), PairingCode!.Trim());

    private Task DiscoverAsync() => RunAsync(async () =>
    {
        Servers.Clear();
        // Discovery waits up to three seconds. When exactly one server answers, it is selected
        // automatically, which fills host, port and database.
        Progress = "جارٍ البحث عن الجهاز الرئيسي في الشبكة…";
        var found = await LanDiscovery.FindAsync(TimeSpan.FromSeconds(3));
        foreach (var s in found) Servers.Add(s);
        Progress = Servers.Count == 0
            ? "لم يُعثر على جهاز رئيسي. تأكد أنه يعمل وأن سكربت الإعداد شُغّل عليه، أو اكتب عنوانه (IP) يدوياً."
            : $"عُثر على {Servers.Count}. اختر الجهاز ثم أدخل رمز الربط.";
        if (Servers.Count == 1) SelectedServer = Servers[0];
    });

    private async Task TestAsync()
    {
        TestResult = null;
        if (string.IsNullOrWhiteSpace(PairingCode))
        {
            TestResult = "أدخل رمز الربط الذي ظهر عند إعداد الجهاز الرئيسي.";
            return;
        }

        ServerProbe? result = null;
        string? error = null;
        // The exception is caught inside the lambda, so a failed probe ends up as a readable
        // message in `TestResult` and the method returns early.
        await RunAsync(async () =>
        {
            try { result = await ServerDatabase.ProbeAsync(Endpoint()); }
            catch (Exception ex) { error = ServerDatabase.Explain(ErrorPresenter.Unwrap(ex)); }
        });

        if (error is not null) { TestResult = "✗ " + error; return; }
        probe = result!;

        // When the server schema is newer than this app's, `TestOk` stays false and Save remains
        // disabled in server mode. The probe is still kept, so `CanTransfer` is re-raised.
        if (probe.IsNewer)
        {
            TestResult = $"✗ قاعدة الخادم من إصدار أحدث (V{probe.SchemaVersion}) من هذا البرنامج (V{probe.AppSchemaVersion}). حدّث البرنامج على هذا الجهاز.";
            OnPropertyChanged(nameof(CanTransfer));
            return;
        }

        // An empty server either accepts this machine's data or gets a fresh setup after restart.
        // A non-empty one lists its tenants and keeps local data separate, with nothing merged.
        TestResult =
            $"✓ متصل — PostgreSQL {probe.ServerVersion}\n"
            + (probe.IsEmpty
                ? "قاعدة الخادم فارغة" + (LocalHasData ? ": يمكن نقل بيانات هذا الجهاز إليها." : ": ستُنشئ المنشأة عليها بعد إعادة التشغيل.")
                : "المنشآت على الخادم: " + string.Join("، ", probe.Tenants)
                  + (LocalHasData ? "\nبيانات هذا الجهاز المستقل تبقى محفوظة عليه ولا تُدمج." : ""));
        TestOk = true;
        OnPropertyChanged(nameof(CanTransfer));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SaveAsync()
    {
        if (IsLocal)
        {
            // Only a machine currently saved in server mode needs the switch, and it must be
            // confirmed. Settings are saved before the restart so the new mode takes effect.
            if (!_settings.IsServer) { ErrorPresenter.Info("هذا الجهاز يعمل مستقلاً بالفعل."); return; }
            if (!ErrorPresenter.Confirm(
                    "العودة إلى العمل المستقل على قاعدة هذا الجهاز؟\nلن تظهر بيانات الخادم هنا (تبقى على الجهاز الرئيسي).",
                    "جهاز مستقل")) return;

            _settings.Mode = "local";
            _settings.Save();
            BackupManager.Restart();
            return;
        }

        var endpoint = Endpoint();
        // The transfer decision is taken once here and reused for the final message.
        var transfer = CanTransfer && TransferData;

        if (transfer)
        {
            if (!ErrorPresenter.Confirm(
                    "ستُنقل كل بيانات هذا الجهاز إلى الجهاز الرئيسي، ثم يعمل البرنامج من الخادم.\n"
                    + "• تُؤخذ نسخة احتياطية من بيانات هذا الجهاز أولاً، وتبقى قاعدته كما هي.\n"
                    + "• النقل كامل أو لا شيء: يتحقق من عدد السجلات ومجاميع القيود قبل الاعتماد.\n"
                    + "• إن كانت الفوترة الإلكترونية مفعّلة فستُوقف مؤقتاً حتى تؤكد المتابعة من الخادم.\n\n"
                    + "متابعة؟", "نقل البيانات إلى الخادم"))
                return;

            TransferReport? report = null;
            // The backup comes before the upload, with `replaceExisting: false`.
            // `Progress<string>` posts each stage message back to the context it was created on.
            var ok = await RunAsync(async () =>
            {
                Progress = "نسخة احتياطية من هذا الجهاز…";
                await BackupManager.CreateAsync("manual", uploadToCloud: false);

                Progress = "نقل البيانات…";
                var p = new Progress<string>(m => Progress = m);
                report = await ServerDatabase.UploadAsync(
                    AppPaths.Database, DatabaseKeyStore.GetOrCreate(), endpoint, replaceExisting: false, progress: p);
            });
            // If the backup or upload fails, nothing about the connection is saved and the app
            // keeps its current mode.
            if (!ok) { Progress = null; return; }

            Progress = report!.Summary;
            FileLog.Info("Transferred to server: " + report.Summary);

            // This file records a reason for holding e-invoicing after the transfer, until the
            // user confirms on the server that the standalone machine no longer issues invoices.
            await File.WriteAllTextAsync(AppPaths.EInvoiceHoldPending,
                "reason: نُقلت بيانات المنشأة من جهاز مستقل إلى الجهاز الرئيسي. تأكد أن الجهاز المستقل لم يعد يُصدر فواتير، ثم اختر المتابعة هنا.");
        }
        else
        {
            // Without a transfer, the server schema is migrated before the settings are saved; on
            // failure the settings are left untouched.
            var ok = await RunAsync(() => ServerDatabase.MigrateAsync(endpoint));
            if (!ok) return;
        }

        _settings.Mode = "server";
        _settings.Host = endpoint.Host;
        _settings.Port = endpoint.Port;
        _settings.Database = endpoint.Database;
        _settings.Username = endpoint.Username;
        _settings.Password = endpoint.Password;
        // If no discovered name is set, the host is stored as the server name.
        _settings.ServerName = string.IsNullOrWhiteSpace(serverName) ? endpoint.Host : serverName;
        _settings.Save();

        ErrorPresenter.Info(
            (transfer ? $"تم نقل البيانات ✓\n{Progress}\n\n" : "")
            + "سيُعاد تشغيل البرنامج للعمل من الجهاز الرئيسي.\nأول دخول من هذا الجهاز يسجّله في «الإدارة ← الأجهزة».",
            "الاتصال بالجهاز الرئيسي");
        BackupManager.Restart();
    }
}
