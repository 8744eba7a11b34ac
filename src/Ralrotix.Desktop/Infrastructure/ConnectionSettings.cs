using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralrotix.Persistence;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>
/// كيف يتصل هذا الجهاز بالبيانات: قاعدة محلية على هذا الجهاز، أو خادم على
/// شبكة المحل المحلية. كلمة السر تُحفظ محمية بـ DPAPI لمستخدم ويندوز الحالي،
/// فلا تُخزَّن نصاً عادياً.
/// </summary>
public sealed class ConnectionSettings
{
    /// <summary>Mode: "local" (القديمة، ملف على هذا الجهاز) أو "server" (خادم على الشبكة).</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "local";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 5432;

    [JsonPropertyName("database")]
    public string Database { get; set; } = "ralrotix";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "ralrotix_app";

    [JsonPropertyName("password")]
    public string? PasswordProtected { get; set; }

    [JsonPropertyName("server_name")]
    public string? ServerName { get; set; }

    [JsonIgnore]
    public bool IsServer => Mode == "server";

    /// <summary>كلمة السر مفكوكة؛ إن تعذّر فكّها على هذا الجهاز ترجع فاضية.</summary>
    [JsonIgnore]
    public string? Password
    {
        get
        {
            if (string.IsNullOrEmpty(PasswordProtected))
            {
                return "";
            }
            try
            {
                // This only succeeds for the same Windows user with the same entropy. A file
                // copied from another user or machine lands in the catch and yields an empty
                // password.
                byte[] raw = ProtectedData.Unprotect(
                    Convert.FromBase64String(PasswordProtected), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch (CryptographicException)
            {
                return "";
            }
        }
        set => PasswordProtected = Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? ""), Entropy, DataProtectionScope.CurrentUser));
    }

    public ServerEndpoint Endpoint()
        => new(Host.Trim(), Port, Database.Trim(), Username.Trim(), Password);

    public string Describe() => IsServer
        ? "متصل بالجهاز الرئيسي: " + (string.IsNullOrWhiteSpace(ServerName) ? Host : ServerName)
        : "قاعدة محلية مشفّرة";

    public static string FilePath => Path.Combine(AppPaths.Root, "connection.json");

    /// <summary>بدون الملف أو عند تعذّر قراءته يرجع الإعداد الافتراضي (قاعدة محلية).</summary>
    public static ConnectionSettings Load()
    {
        try
        {
            // A missing file, or JSON that is literally null, gives the local default.
            Current = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ConnectionSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            FileLog.Error("Connection settings", ex);
            Current = new();
        }
        return Current;
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.Root);
        // Writing to a temp file and then moving it means a failed write leaves the previous
        // connection.json intact. A half-written file would instead fail to parse and drop Load
        // back to local mode.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
        // Current changes only after the file has been replaced, so a throw above leaves it
        // untouched.
        Current = this;
    }

    /// <summary>
    /// A password saved under one entropy value cannot be unprotected with another, so changing
    /// this makes every stored password read back empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalvaNo.Connection.v1");

    /// <summary>الإعداد اللي يعتمد عليه الاتصال هذا التشغيل، يثبت عند الإقلاع.</summary>
    public static ConnectionSettings Current { get; private set; } = new();
}

/// <summary>
/// جهاز رئيسي ردّ على نداء الكشف في الشبكة المحلية.
/// </summary>
public sealed record DiscoveredServer(
    string Name,
    string Host,
    int Port,
    string Database,
    string? Version)
{
    public string Display => $"{Name}  —  {Host}:{Port}";
}

/// <summary>
/// كشف الجهاز الرئيسي في الشبكة المحلية: يُبث نداء UDP، والجهاز الرئيسي يرد
/// بمعلومات الاتصال، فيظهر للعميل دون كتابة عنوانه.
/// </summary>
public static class LanDiscovery
{
    public const int Port = 47809;
    public const string Probe = "RALROTIX-DISCOVER 1";

    /// <summary>الأجهزة اللي ردت خلال المهلة المعطاة، مرتبة بالاسم.</summary>
    public static async Task<IReadOnlyList<DiscoveredServer>> FindAsync(TimeSpan wait)
    {
        var found = new Dictionary<string, DiscoveredServer>();
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // Port 0 lets the OS pick a free port. Servers reply to that port, and the receive loop
        // below listens on it.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        byte[] payload = Encoding.UTF8.GetBytes(Probe);
        foreach (IPAddress target in BroadcastAddresses())
        {
            try
            {
                await udp.SendAsync(payload, payload.Length, new IPEndPoint(target, Port));
            }
            catch (SocketException ex)
            {
                // واجهة ما فيها شبكة (واي فاي مقفول، VPN) مو عطل يقف الكشف كله
                FileLog.Error("Discovery send " + target, ex);
            }
        }

        using var cts = new CancellationTokenSource(wait);
        while (!cts.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try
            {
                got = await udp.ReceiveAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket failure ends listening but still returns whatever was found so far.
                break;
            }
            try
            {
                using JsonDocument doc = JsonDocument.Parse(got.Buffer);
                JsonElement root = doc.RootElement;
                // A missing "ralrotix" key throws KeyNotFoundException, and a non-string value
                // throws InvalidOperationException. Both are caught below, so the packet is
                // skipped.
                if (root.GetProperty("ralrotix").GetString() != "server")
                {
                    continue;
                }
                // Replies without "product" are treated as accounting.
                string product = root.TryGetProperty("product", out JsonElement p)
                    ? p.GetString() ?? "accounting" : "accounting";
                if (product != "accounting")
                {
                    // رد من منتج آخر على نفس المنفذ؛ قاعدته ليست قاعدتنا.
                    continue;
                }
                // The host comes from the packet's source address, not its contents. Keying by
                // host collapses repeat replies, such as one per broadcast address, into one
                // entry, and the last reply wins.
                string host = got.RemoteEndPoint.Address.ToString();
                found[host] = new DiscoveredServer(
                    Name: root.TryGetProperty("name", out JsonElement nm) ? nm.GetString() ?? host : host,
                    Host: host,
                    Port: root.TryGetProperty("port", out JsonElement port) ? port.GetInt32() : 5432,
                    Database: root.TryGetProperty("database", out JsonElement db) ? db.GetString() ?? "ralrotix" : "ralrotix",
                    Version: root.TryGetProperty("version", out JsonElement v) ? v.ToString() : null);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // حزمة غريبة على المنفذ من أي برنامج ثاني، تُتجاهل
            }
        }
        return found.Values.OrderBy(s => s.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// عناوين البث: العام، وعنوان البث لكل شبكة IPv4 على كل كرت شبكة فعّال.
    /// </summary>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // The global broadcast is sent first. Per-subnet addresses follow for interfaces it may
        // not reach.
        yield return IPAddress.Broadcast;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }
            foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork
                    || IPAddress.IsLoopback(addr.Address) || addr.IPv4Mask is null)
                {
                    continue;
                }
                byte[] ip = addr.Address.GetAddressBytes();
                byte[] mask = addr.IPv4Mask.GetAddressBytes();
                var bcast = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    bcast[i] = (byte)(ip[i] | ~mask[i]);
                }
                yield return new IPAddress(bcast);
            }
        }
    }
}
