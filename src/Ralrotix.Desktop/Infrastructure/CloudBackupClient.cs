/*
 * Sends backup files to the licence server's backup API, lists the backups stored there, and
 * downloads one back. Request builds every call and adds the licence token and device id headers,
 * and all calls share one HttpClient. Each public operation runs inside Guard, which turns network
 * and timeout failures into BackupException. Server replies pass through ReadJsonAsync, which
 * returns the JSON only when "ok" is true and throws otherwise.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralrotix.Application.Backup;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>
/// عميل النسخ الاحتياطي في السحابة. الخادم يعرف العميل من رمز الترخيص ومعرّف الجهاز.
/// </summary>
public static class CloudBackupClient
{
    /// <summary>
    /// متاح فقط حين يكون الترخيص مفعّلاً وله رمز على هذا الجهاز.
    /// </summary>
    public static bool Available
        => LicenseManager.Instance.Enforced && LicenseManager.Instance.Token != null;

    /// <summary>
    /// When enforcement is on but no token exists, the text asks the user to activate the licence;
    /// when enforcement is off, it says cloud backup belongs to the sale edition. Request uses it
    /// as its exception message.
    /// </summary>
    public static string UnavailableReason
        => LicenseManager.Instance.Enforced
            ? "فعّل الترخيص على هذا الجهاز (الإدارة ← الترخيص) لاستخدام النسخ السحابي."
            : "النسخ السحابي متاح في نسخة البيع بعد تفعيل الترخيص.";

    internal static HttpRequestMessage Request(HttpMethod method, string path)
    {
        LicenseManager lic = LicenseManager.Instance;
        if (lic.Token == null)
        {
            throw new BackupException(UnavailableReason);
        }
        // Trailing slashes are trimmed from the server URL, so a URL ending in "/" joined with
        // "/api/v1/backups" gives one slash, not two.
        var req = new HttpRequestMessage(method, lic.ServerUrl.TrimEnd('/') + path);
        req.Headers.Add("X-Ralrotix-Token", lic.Token);
        req.Headers.Add("X-Ralrotix-Device", lic.DeviceId);
        return req;
    }

    /// <summary>عميل HTTP واحد مشترك بمهلة 15 دقيقة.</summary>
    internal static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(15),
    };

    /// <summary>
    /// رد الخادم بصيغة موحّدة ({ ok:true, ... } أو { ok:false, error:{ message } })؛
    /// أي رد آخر يصير BackupException برسالة مفهومة.
    /// </summary>
    private static async Task<JsonNode> ReadJsonAsync(HttpResponseMessage resp)
    {
        // The whole body is read as text first. A non-JSON body, such as a proxy's HTML error
        // page, leaves node null and falls through to the error path.
        string body = await resp.Content.ReadAsStringAsync();
        JsonNode? node = null;
        try
        {
            node = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            // يُعالج أدناه كخطأ HTTP بلا تفاصيل
        }
        // Only a literal true passes this check; a missing "ok" or a null root goes to the error
        // path.
        if (node?["ok"]?.GetValue<bool>() == true)
        {
            return node;
        }
        string? message = node?["error"]?["message"]?.GetValue<string>();
        // The message is chosen in this order: the server's error.message, then a size message for
        // 413, then the status code. For example, an HTML 502 reply gives "(502)".
        throw new BackupException(message ?? (resp.StatusCode == HttpStatusCode.RequestEntityTooLarge
            ? "حجم النسخة أكبر مما يقبله الخادم."
            : $"رد غير متوقع من الخادم ({(int)resp.StatusCode})."));
    }

    /// <summary>
    /// أخطاء الشبكة والمهلة تظهر برسالة مفهومة بدل نص الاستثناء الأصلي.
    /// </summary>
    private static async Task<T> Guard<T>(Func<Task<T>> f)
    {
        // BackupException thrown inside f passes through unchanged, because only
        // HttpRequestException and TaskCanceledException are caught. The second also covers the
        // 15-minute Http timeout.
        try
        {
            return await f();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new BackupException("تعذّر الاتصال بخادم نوريكس. تأكد من الإنترنت ثم حاول مرة أخرى.");
        }
    }

    /// <summary>
    /// The file is opened twice: once to hash it as a stream, then again as the request body.
    /// </summary>
    public static Task UploadAsync(string file, BackupManifest m)
        => Guard(async () =>
        {
            // البصمة تُحسب تدفقاً، فالملف لا يُحمَّل كله في الذاكرة.
            string shaHex;
            using (FileStream f = File.OpenRead(file))
            {
                byte[] sha = await SHA256.HashDataAsync(f);
                shaHex = Convert.ToHexStringLower(sha);
            }
            byte[] meta = JsonSerializer.SerializeToUtf8Bytes(new
            {
                tenant = m.Tenant,
                app_version = m.AppVersion,
                schema_version = m.SchemaVersion,
                kind = m.Kind,
                created_at = m.CreatedAt.ToString("o", CultureInfo.InvariantCulture),
            });

            using var req = Request(HttpMethod.Post, "/api/v1/backups");
            req.Headers.Add("X-Ralrotix-Sha256", shaHex);
            // The JSON metadata is sent as unpadded base64url so it fits in a header: '=' is
            // trimmed, '+' becomes '-' and '/' becomes '_'.
            req.Headers.Add("X-Ralrotix-Meta", Convert.ToBase64String(meta).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_'));
            using FileStream body = File.OpenRead(file);
            req.Content = new StreamContent(body);
            req.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");
            // The length is taken from the open file, so the server receives the exact byte count
            // with the request.
            req.Content.Headers.ContentLength = body.Length;

            using HttpResponseMessage resp = await Http.SendAsync(req);
            // The returned JSON is not used; this call only throws when the reply is not ok.
            await ReadJsonAsync(resp);
            FileLog.Info("Backup uploaded: " + Path.GetFileName(file));
            // The value true is returned only so the lambda fits Guard<T>.
            return true;
        });

    /// <summary>نسخ العميل في السحابة.</summary>
    public static Task<IReadOnlyList<CloudBackup>> ListAsync()
        => Guard(async () =>
        {
            using HttpRequestMessage req = Request(HttpMethod.Get, "/api/v1/backups");
            using HttpResponseMessage resp = await Http.SendAsync(req);
            JsonNode root = await ReadJsonAsync(resp);
            var list = new List<CloudBackup>();
            // A reply without "backups" gives an empty list instead of an error.
            JsonArray arr = root["backups"]?.AsArray() ?? new JsonArray();
            foreach (JsonNode? n in arr)
            {
                if (n == null)
                {
                    continue;
                }
                // id, size, sha256 and key_id are read as required fields; the others may be
                // absent, and kind then defaults to "auto".
                list.Add(new CloudBackup(
                    Id: n["id"]!.GetValue<long>(),
                    Size: n["size"]!.GetValue<long>(),
                    Sha256: n["sha256"]!.GetValue<string>(),
                    KeyId: n["key_id"]!.GetValue<string>(),
                    Tenant: n["tenant"]?.GetValue<string>(),
                    AppVersion: n["app_version"]?.GetValue<string>(),
                    SchemaVersion: n["schema_version"]?.GetValue<int>(),
                    Kind: n["kind"]?.GetValue<string>() ?? "auto",
                    DeviceName: n["device_name"]?.GetValue<string>(),
                    UploadedAt: ParseUtc(n["uploaded_at"]?.GetValue<string>())));
            }
            return (IReadOnlyList<CloudBackup>)list;
        });

    /// <summary>
    /// A space between date and time is replaced with 'T', and a time without an offset is taken as
    /// UTC. A null or unparsable value becomes the current UTC time.
    /// </summary>
    private static DateTimeOffset ParseUtc(string? s)
        => DateTimeOffset.TryParse(s?.Replace(' ', 'T'), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset v) ? v : DateTimeOffset.UtcNow;

    /// <summary>
    /// التنزيل يُلفّ بالتحقق: الملف يثبت مكانه بعد ما تتطابق بصمته، فملف ناقص
    /// لا يوصل للتطبيق أبداً.
    /// </summary>
    public static Task<string> DownloadAsync(CloudBackup b)
        => Guard(async () =>
        {
            Directory.CreateDirectory(AppPaths.Backups);
            // The name comes from the upload time in local time. Two backups uploaded in the same
            // second get the same name, and the later download replaces the earlier file.
            string dest = Path.Combine(AppPaths.Backups,
                "ralrotix-" + b.UploadedAt.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-cloud" + BackupManager.Extension);
            // Bytes are written to the ".part" file first, so dest only appears after the hash
            // matches.
            string tmp = dest + ".part";

            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory.
            using (HttpRequestMessage req = Request(HttpMethod.Get, $"/api/v1/backups/{b.Id}/download"))
            using (HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
            {
                // An error status or a non-binary content type means the server sent JSON;
                // ReadJsonAsync turns its error into a BackupException.
                if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentType?.MediaType != "application/octet-stream")
                {
                    await ReadJsonAsync(resp);
                }
                using (Stream s = await resp.Content.ReadAsStreamAsync())
                using (FileStream f = File.Create(tmp))
                {
                    await s.CopyToAsync(f);
                }
                string got;
                using (FileStream f = File.OpenRead(tmp))
                {
                    byte[] sha = await SHA256.HashDataAsync(f);
                    got = Convert.ToHexStringLower(sha);
                }
                // Ordinal, case-sensitive comparison of the lowercase hex hash with the hash from
                // the listing.
                if (got != b.Sha256)
                {
                    BackupManager.TryDelete(tmp);
                    throw new BackupException(
                        "وصل ملف النسخة ناقصاً (البصمة لا تطابق). أعد المحاولة.");
                }
                // overwrite replaces any existing file with the same name.
                File.Move(tmp, dest, overwrite: true);
                return dest;
            }
        });
}
