/*
 * Keeps this installation's license token, saved key and two timestamps in a machine-scoped
 * encrypted file, and turns them into a LicenseStatus through LicensePolicy.Evaluate. The
 * singleton builds its identity (public key, build date, device id, server URL) once, then loads
 * state and evaluates it. Activate, trial, refresh and deactivate all go through PostAsync, and
 * any token the server returns passes through Accept, which verifies it, persists it and
 * re-evaluates. State swaps happen under _gate, with SaveState directly after them. SetStatus
 * raises Changed only when the visible status differs, and DemandCanPost is the write gate that
 * callers hit before posting.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralrotix.Application.Common;
using Ralrotix.Application.Licensing;
using Microsoft.Win32;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>
/// Manages local licensing state. Licensing is a read-gate, not a lock-out:
/// when the license is missing, expired, or deactivated the UI shows a banner with
/// activation options while posting/editing is blocked at the service boundary.
/// </summary>
public sealed class LicenseManager : ILicenseGate
{
    /// <summary>
    /// Created eagerly, and the constructor is private, so every caller shares this one instance,
    /// its state snapshot and its Changed event.
    /// </summary>
    public static LicenseManager Instance { get; } = new();

    public const string DefaultServer = "https://accounting.licensing.example";
    /// <summary>
    /// This is the minimum spacing between server refreshes in the background loop. The loop wakes
    /// every 10 minutes, so a refresh runs on the first tick that is at least 6 hours after the
    /// previous one.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);
    /// <summary>
    /// Extra entropy mixed into DPAPI protect and unprotect. Both must use the same bytes, so
    /// changing them makes existing license.dat files unreadable, and LoadState then falls back to
    /// an empty state.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalvaNo.License.v1");

    /// <summary>
    /// One client serves all server calls. The 25 second timeout surfaces as TaskCanceledException,
    /// which PostAsync maps to the offline result.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Serialises replacing _state together with the SaveState that follows, so UI calls and the
    /// background loop don't interleave writes.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// State is an immutable record. Updates build a new copy with a with-expression and reassign
    /// the field, so readers outside the lock see either the old snapshot or the new one.
    /// </summary>
    private State _state = new();
    private LicenseStatus _status;

    public event Action? Changed;

    public string ServerUrl { get; }
    public string? PublicKeyPem { get; }
    public string DeviceId { get; }
    public string DeviceName { get; } = Environment.MachineName;
    public string AppVersion { get; } = typeof(LicenseManager).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public DateOnly BuildDate { get; }
    /// <summary>
    /// Without an embedded PEM the build runs unenforced: the background loop and refresh do
    /// nothing, and EnsureEnforced rejects activation and trial.
    /// </summary>
    public bool Enforced => PublicKeyPem is not null;
    public DateTimeOffset? LastCheck => _state.LastCheck is { } s ? DateTimeOffset.FromUnixTimeSeconds(s) : null;
    public string? LastError { get; private set; }
    public LicenseStatus Status => _status;

    private static string StatePath => Path.Combine(AppPaths.Root, "license.dat");
    private static string ServerOverridePath => Path.Combine(AppPaths.Root, "license-server.txt");

    private LicenseManager()
    {
        // Order matters here. The key, build date and device id all feed Evaluate, so they must be
        // set before state is loaded and evaluated at the end.
        PublicKeyPem = LoadEmbedded("Ralrotix.Desktop.Licensing.license-public.pem");
        BuildDate = ReadBuildDate();
        DeviceId = LicenseTokens.DeviceId(MachineGuid());
        ServerUrl = ReadServerUrl();
        _state = LoadState();
        _status = Evaluate();
    }

    /// <summary>
    /// Recomputes status from the stored token and the current clock without side effects. The
    /// stored LastSeen is passed along, so the policy sees the highest time previously recorded on
    /// this device.
    /// </summary>
    private LicenseStatus Evaluate()
    {
        var now = DateTimeOffset.UtcNow;
        return LicensePolicy.Evaluate(
            _state.Token, PublicKeyPem, DeviceId, now,
            _state.LastSeen is { } ls ? DateTimeOffset.FromUnixTimeSeconds(ls) : null,
            BuildDate, "accounting");
    }

    public LicenseStatus Reevaluate()
    {
        LicenseStatus st;
        lock (_gate)
        {
            st = Evaluate();
            // Advance the anti-rollback clock only while the date is plausible.
            var nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // LastSeen only moves forward. It is not advanced when the policy returns the
            // device-date title, or when now is not later than the stored value. For example,
            // stored 1000 and now 1200 saves 1200, while now 900 keeps 1000.
            if (st.Title != "تاريخ الجهاز غير صحيح" && (_state.LastSeen is null || nowSeconds > _state.LastSeen.Value))
            {
                _state = _state with { LastSeen = nowSeconds };
                SaveState(_state);
            }
        }
        // Called outside the lock, so Changed subscribers run without _gate held.
        SetStatus(st);
        return st;
    }

    private void SetStatus(LicenseStatus st)
    {
        // Only Mode, Title and Detail are compared. A status that differs in other fields still
        // replaces _status but raises no event.
        var changed = st.Mode != _status.Mode || st.Title != _status.Title || st.Detail != _status.Detail;
        _status = st;
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Evaluates afresh instead of reading Status, so an expiry crossed since the last Reevaluate
    /// still blocks. It neither saves LastSeen nor raises Changed.
    /// </summary>
    public void DemandCanPost()
    {
        var st = Evaluate();
        if (!st.CanPost)
            throw new LicenseReadOnlyException(
                $"{st.Title}: {st.Detail}\nالبرنامج في وضع القراءة فقط (التقارير والتصدير والنسخ الاحتياطي متاحة). افتح «الإدارة ← الترخيص».");
    }

    // ─────────────────────────────────────────────────── server calls ──

    private async Task<ServerResult> PostAsync(string path, object body)
    {
        try
        {
            // The trailing slash is trimmed from the server URL first, so an override ending in
            // "/" does not produce a double slash.
            using var response = await _http.PostAsJsonAsync(ServerUrl.TrimEnd('/') + path, body);
            var json = await response.Content.ReadAsStringAsync();
            JsonNode? node = null;
            // A non-JSON body leaves node null, which falls through to the http_ code below.
            try { node = JsonNode.Parse(json); } catch (JsonException) { /* non-JSON reply */ }
            // Success only needs ok to be true. The token and key may still be absent, so callers
            // check Token themselves.
            if (node is not null && node["ok"]?.GetValue<bool>() == true)
            {
                return new ServerResult(true, node["token"]?.GetValue<string>(), node["key"]?.GetValue<string>(), null, null);
            }
            // Used when the body carries no error code; for example, HTTP 502 with an HTML body
            // gives "http_502".
            var code = node?["error"]?["code"]?.GetValue<string>() ?? "http_" + (int)response.StatusCode;
            var message = node?["error"]?["message"]?.GetValue<string>()
                ?? $"رد غير متوقع من خادم التراخيص ({(int)response.StatusCode}).";
            return new ServerResult(false, null, null, code, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ServerResult(false, null, null, "offline",
                "تعذّر الاتصال بخادم التراخيص. تأكد من الاتصال بالإنترنت ثم حاول مرة أخرى.");
        }
    }

    private sealed record ServerResult(bool Ok, string? Token, string? Key, string? Code, string? Message);

    /// <summary>
    /// Rejects a token that LicenseTokens.Verify does not accept, before anything is stored. A null
    /// key (from refresh) keeps the saved key. LastCheck becomes now, and LastSeen is raised to now
    /// but never lowered. Reevaluate then publishes the new status.
    /// </summary>
    private void Accept(string token, string? key)
    {
        if (LicenseTokens.Verify(token, PublicKeyPem ?? "") is null)
            throw new ValidationException("license", "خادم التراخيص أعاد رمزاً لا يطابق المفتاح المضمّن في البرنامج. تواصل مع الدعم.");

        lock (_gate)
        {
            _state = _state with
            {
                Token = token,
                Key = key ?? _state.Key,
                LastCheck = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                LastSeen = Math.Max(_state.LastSeen ?? 0, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            };
            SaveState(_state);
        }
        // LastError is cleared only here; RefreshAsync sets it on failure.
        LastError = null;
        Reevaluate();
    }

    private void EnsureEnforced()
    {
        if (!Enforced) throw new ValidationException("license", "هذه نسخة تطوير بلا مفتاح ترخيص مضمّن؛ التفعيل متاح في نسخة البيع.");
    }

    public async Task ActivateAsync(string key)
    {
        EnsureEnforced();
        var r = await PostAsync("/api/v1/activate", new { key = key.Trim(), device = DeviceId, name = DeviceName, version = AppVersion, product = "accounting" });
        if (!r.Ok || r.Token is null)
            throw new ValidationException("license", r.Message ?? "تعذّر الاتصال بخادم التراخيص.");
        // The key is trimmed before sending and stored upper-cased: " abcd-12 " is sent as
        // "abcd-12" and saved as "ABCD-12".
        Accept(r.Token, key.Trim().ToUpperInvariant());
        FileLog.Info("License activated");
    }

    /// <summary>Start the free trial. Returns the issued key (shown once for records).</summary>
    public async Task<string> StartTrialAsync(string name, string email, string phone, string company)
    {
        EnsureEnforced();
        // The contact details are forwarded unvalidated alongside the device identity. The
        // server-issued key is what gets saved.
        var r = await PostAsync("/api/v1/trial", new
        {
            device = DeviceId, name = DeviceName, version = AppVersion,
            contact_name = name, email, phone, company, product = "accounting"
        });
        if (!r.Ok || r.Token is null)
            throw new ValidationException("license", r.Message ?? "تعذّر الاتصال بخادم التراخيص.");
        Accept(r.Token, r.Key);
        FileLog.Info("Trial started");
        return r.Key!;
    }

    /// <summary>
    /// Re-check with the server. Returns false only when the server definitively removed
    /// the device/license (that clears the token). Offline keeps the offline grace window.
    /// </summary>
    public async Task<bool> RefreshAsync()
    {
        // With no enforcement or no token there is nothing to refresh. It returns false with no
        // server call and no re-evaluation.
        if (!Enforced || _state.Token is null) return false;
        var r = await PostAsync("/api/v1/refresh", new { token = _state.Token, device = DeviceId, version = AppVersion, product = "accounting" });
        if (r.Ok && r.Token is not null)
        {
            Accept(r.Token, null);
            return true;
        }
        LastError = r.Message;
        // Only these three codes clear the token. Offline and other errors keep it, leaving the
        // outcome to the policy's evaluation of the stored token.
        if (r.Code is "device_deactivated" or "invalid_token" or "key_not_found")
        {
            lock (_gate)
            {
                _state = _state with { Token = null };
                SaveState(_state);
            }
            FileLog.Info("License removed by server: " + r.Code);
        }
        Reevaluate();
        // Raised unconditionally, so listeners pick up the new LastError even when the status
        // itself is unchanged.
        Changed?.Invoke();
        return false;
    }

    public async Task DeactivateAsync()
    {
        if (_state.Token is null) return;
        var r = await PostAsync("/api/v1/deactivate", new { token = _state.Token, device = DeviceId });
        // invalid_token counts as already gone, so the local token is still cleared. Any other
        // failure, including offline, throws and keeps the token.
        if (!r.Ok && r.Code != "invalid_token")
            throw new ValidationException("license", r.Message ?? "تعذّر الاتصال بخادم التراخيص.");
        lock (_gate)
        {
            _state = _state with { Token = null };
            SaveState(_state);
        }
        FileLog.Info("License deactivated on this device");
        Reevaluate();
    }

    public string? SavedKey => _state.Key;

    public string? Token => _state.Token;

    /// <summary>
    /// Talks to the server at most every <see cref="RefreshEvery"/> while the app runs,
    /// so a deactivation made in the dashboard takes effect without waiting for a restart.
    /// Also re-evaluates locally (expiry / grace boundaries crossing silently) every 10 min.
    /// </summary>
    public void StartBackground()
    {
        if (!Enforced) return;
        // A fire-and-forget loop that runs for the life of the process; each call to
        // StartBackground starts another loop.
        _ = Task.Run(async () =>
        {
            // Starting at MinValue makes the first iteration contact the server immediately.
            var lastServer = DateTimeOffset.MinValue;
            while (true)
            {
                try
                {
                    if (DateTimeOffset.UtcNow - lastServer >= RefreshEvery)
                    {
                        await RefreshAsync();
                        // Set after refresh whatever its result, so an offline failure waits
                        // another 6 hours. If RefreshAsync throws, this line is skipped and the
                        // next tick retries.
                        lastServer = DateTimeOffset.UtcNow;
                    }
                    else
                    {
                        Reevaluate();
                    }
                }
                catch (Exception ex)
                {
                    FileLog.Error("License background", ex);
                }
                await Task.Delay(TimeSpan.FromMinutes(10));
            }
        });
    }

    public string BuyUrl => ServerUrl.TrimEnd('/') + "/accounting";
    /// <summary>
    /// The saved key is URL-escaped. Without a saved key the query is omitted and the bare page is
    /// used.
    /// </summary>
    public string RenewUrl => ServerUrl.TrimEnd('/') + "/renew" + (_state.Key is { } k ? "?key=" + Uri.EscapeDataString(k) : "");
    public string AddDevicesUrl => ServerUrl.TrimEnd('/') + "/renew" + (_state.Key is { } k2 ? "?key=" + Uri.EscapeDataString(k2) + "&choice=devices" : "");
    public string ManageUrl => ServerUrl.TrimEnd('/') + "/manage" + (_state.Key is { } k3 ? "?key=" + Uri.EscapeDataString(k3) : "");

    // ───────────────────────────────────────────────────── persistence ──

    private static State LoadState()
    {
        try
        {
            // A missing file means a fresh install. Any read, decrypt or deserialise failure is
            // logged and also yields an empty state, which drops the token.
            if (!File.Exists(StatePath)) return new State();
            var enc = File.ReadAllBytes(StatePath);
            // LocalMachine scope lets any account on this machine decrypt the file, but a copy
            // moved to another machine cannot be decrypted.
            var json = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<State>(json) ?? new State();
        }
        catch (Exception ex)
        {
            FileLog.Error("License state load", ex);
            return new State();
        }
    }

    private static void SaveState(State s)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            // Writing to a temporary file and then moving it over means a failure mid-write leaves
            // the previous file intact.
            var tmp = StatePath + ".tmp";
            var enc = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(s), Entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(tmp, enc);
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are only logged. The in-memory state is already updated, so the change is
            // lost on the next start.
            FileLog.Error("License state save", ex);
        }
    }

    private sealed record State
    {
        public string? Token { get; init; }
        public string? Key { get; init; }
        /// <summary>
        /// Both timestamps are Unix seconds.
        /// </summary>
        public long? LastSeen { get; init; }
        public long? LastCheck { get; init; }
    }

    private static string? LoadEmbedded(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd().Trim();
        // A resource without a PEM header is treated like a missing one, which makes the build
        // unenforced.
        return text.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal) ? text : null;
    }

    private static DateOnly ReadBuildDate()
    {
        var value = typeof(LicenseManager).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        // Missing or unparseable BuildDate metadata falls back to today's UTC date, evaluated at
        // each start.
        return DateOnly.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d : DateOnly.FromDateTime(DateTime.UtcNow);
    }

    private static string ReadServerUrl()
    {
        try
        {
            if (File.Exists(ServerOverridePath))
            {
                var url = File.ReadAllText(ServerOverridePath).Trim();
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == "https" || uri.Host is "localhost" or "127.0.0.1"))
                    return url;
            }
        }
        catch (IOException) { }
        return DefaultServer;
    }

    /// <summary>
    /// A stable per-installation device id: the Windows MachineGuid when readable,
    /// otherwise a random GUID persisted under AppData (fail-soft — never blocks).
    /// </summary>
    private static string MachineGuid()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Values of 8 characters or fewer are ignored and the file fallback is used.
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 8) return guid;
        }
        catch (Exception ex) { FileLog.Error("MachineGuid", ex); }

        var path = Path.Combine(AppPaths.Root, "device.id");
        // An existing id file is reused so the id stays stable across runs, and it is trimmed to
        // drop a trailing newline. If the file cannot be read or written, the machine name becomes
        // the id.
        try
        {
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            var id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(path, id);
            return id;
        }
        catch (IOException) { return Environment.MachineName; }
    }
}
