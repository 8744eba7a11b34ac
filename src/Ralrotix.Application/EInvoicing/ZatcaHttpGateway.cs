using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// بوابة «فاتورة» لدى الهيئة عبر HTTP (Accept-Version: V2). لكل بيئة عنوانها
/// (developer-portal / simulation / core)، و<paramref name="baseAddressOverride"/> يوجّه كل البيئات
/// إلى خادم آخر مع إبقاء المسار e-invoicing/{البيئة}/ (مثل http://127.0.0.1:PORT/ للاختبار).
/// </summary>
public sealed class ZatcaHttpGateway(HttpClient http, string? baseAddressOverride = null) : IZatcaGateway
{
    private const string Fatoora = "https://gw-fatoora.zatca.gov.sa/";

    private Uri Address(ZatcaEnvironment env, string path) => new(new Uri(baseAddressOverride ?? Fatoora), "e-invoicing/" + env switch
    {
        ZatcaEnvironment.Simulation => "simulation",
        ZatcaEnvironment.Production => "core",
        _ => "developer-portal",
    } + "/" + path);

    public Task<ZatcaCsid> ComplianceCsidAsync(ZatcaEnvironment env, string csrBase64, string otp, CancellationToken ct = default)
        => CsidAsync(env, "compliance", new { csr = csrBase64 }, null, null, ("OTP", otp), ct);

    public Task<ZatcaSubmitResult> ComplianceCheckAsync(ZatcaEnvironment env, string token, string secret, string hash, Guid uuid,
        string invoiceBase64, CancellationToken ct = default)
        => SubmitAsync(env, "compliance/invoices", token, secret, hash, uuid, invoiceBase64, null, ct);

    public Task<ZatcaCsid> ProductionCsidAsync(ZatcaEnvironment env, string token, string secret, string complianceRequestId,
        CancellationToken ct = default)
        => CsidAsync(env, "production/csids", new { compliance_request_id = complianceRequestId }, token, secret, null, ct);

    public Task<ZatcaSubmitResult> ReportAsync(ZatcaEnvironment env, string token, string secret, string hash, Guid uuid,
        string invoiceBase64, CancellationToken ct = default)
        => SubmitAsync(env, "invoices/reporting/single", token, secret, hash, uuid, invoiceBase64, null, ct);

    public Task<ZatcaSubmitResult> ClearAsync(ZatcaEnvironment env, string token, string secret, string hash, Guid uuid,
        string invoiceBase64, CancellationToken ct = default)
        => SubmitAsync(env, "invoices/clearance/single", token, secret, hash, uuid, invoiceBase64, ("Clearance-Status", "1"), ct);

    private async Task<ZatcaCsid> CsidAsync(ZatcaEnvironment env, string path, object body, string? token, string? secret,
        (string, string)? header, CancellationToken ct)
    {
        var (status, text) = await SendAsync(env, path, body, token, secret, header, ct);
        // Any status other than 200 below 500 is treated as a request rejection.
        if (status != 200) throw new ZatcaRequestException(status, Problem(status, text));
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // requestID uses ToString so both numeric and string values work. A missing key or
            // non-string token or secret throws and is caught below. dispositionMessage is
            // optional.
            return new ZatcaCsid(root.GetProperty("requestID").ToString(), root.GetProperty("binarySecurityToken").GetString()!,
                root.GetProperty("secret").GetString()!,
                root.TryGetProperty("dispositionMessage", out var d) ? d.ToString() : "");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ZatcaRequestException(status, "ردّ الهيئة على طلب الشهادة غير مقروء.");
        }
    }

    private async Task<ZatcaSubmitResult> SubmitAsync(ZatcaEnvironment env, string path, string token, string secret, string hash,
        Guid uuid, string invoiceBase64, (string, string)? header, CancellationToken ct)
    {
        var (status, text) = await SendAsync(env, path, new { invoiceHash = hash, uuid = uuid.ToString(), invoice = invoiceBase64 },
            token, secret, header, ct);
        ZatcaSubmitResult? result = null;
        // An unreadable body leaves result null. A success status then returns a blank result
        // carrying only the HTTP status.
        try { result = JsonSerializer.Deserialize<ZatcaSubmitResult>(text); } catch (JsonException) { }
        // 400 بلا نتائج تحقق = الطلب نفسه مرفوض لا الفاتورة.
        if (status is 200 or 202 or 303 or 409 || status == 400 && result?.Validation is not null)
            return (result ?? new ZatcaSubmitResult()) with { HttpStatus = status };
        // Reached for 401, 404, other statuses, and 400 without validation results.
        throw new ZatcaRequestException(status, Problem(status, text));
    }

    private async Task<(int Status, string Body)> SendAsync(ZatcaEnvironment env, string path, object body, string? token,
        string? secret, (string Name, string Value)? header, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Address(env, path)) { Content = JsonContent.Create(body) };
        request.Headers.Add("Accept-Version", "V2");
        request.Headers.Add("Accept-Language", "en");
        if (header is { } h) request.Headers.Add(h.Name, h.Value);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":" + secret)));
        try
        {
            using var response = await http.SendAsync(request, ct);
            var status = (int)response.StatusCode;
            // Throwing here escapes the catch clauses below, so 5xx stays retryable rather than
            // becoming a request error.
            if (status >= 500)
                throw new ZatcaUnavailableException($"خدمة الهيئة غير متاحة حالياً (HTTP {status}). يُعاد الإرسال لاحقاً.");
            return (status, await response.Content.ReadAsStringAsync(ct));
        }
        catch (HttpRequestException ex)
        {
            throw new ZatcaUnavailableException("تعذر الاتصال ببوابة «فاتورة»: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new ZatcaUnavailableException("انتهت مهلة الاتصال ببوابة «فاتورة».", ex);
        }
    }

    /// <summary>رسائل الخطأ في ردّ الهيئة أياً كان شكله (code/message، errors، validationResults).</summary>
    private static string Problem(int status, string body)
    {
        var text = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            text = string.Join("؛ ", Messages(doc.RootElement, null));
        }
        catch (JsonException)
        {
            // A non-JSON body is shown raw, cut to 300 characters.
            text = body.Length > 300 ? body[..300] : body;
        }
        return status == 401 && text.Length == 0
            ? "رفضت الهيئة بيانات الاعتماد (الشهادة والرمز السري) (HTTP 401)."
            : $"رفضت الهيئة الطلب (HTTP {status})" + (text.Length > 0 ? ": " + text : ".");
    }

    /// <summary>
    /// Only strings under "message" or "errors" are collected, and array items inherit the parent
    /// name. {"errors":["a","b"],"code":"X"} yields "a" and "b".
    /// </summary>
    private static IEnumerable<string> Messages(JsonElement e, string? name) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().SelectMany(p => Messages(p.Value, p.Name)),
        JsonValueKind.Array => e.EnumerateArray().SelectMany(x => Messages(x, name)),
        JsonValueKind.String when name is "message" or "errors" => [e.GetString()!],
        _ => [],
    };
}
