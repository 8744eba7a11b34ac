using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ralrotix.Application;
using Ralrotix.Application.EInvoicing;

namespace Ralrotix.Desktop.Infrastructure
{
	/// <summary>
	/// The installation's invoice-chain standing with the e-invoicing server, over the cloud-backup channel. The owner key is derived from this database's instance id, so a copy restored from another installation's backup is recognised as a different owner.
	/// </summary>
	public static class EInvoiceChainClient
	{
		private static DateTimeOffset _lastReport = DateTimeOffset.MinValue;
		/// <summary>
		/// With -1 and MinValue, the first GuardAsync call always reports, because the ten-minute
		/// window has already expired.
		/// </summary>
		private static long _lastReportedIcv = -1;

		/// <summary>Stable for this copy of the database only; null when the instance id is unknown.</summary>
		private static string? OwnerKey()
		{
			var id = AppHost.InstanceId;
			if (id == null) return null;
			// Only a SHA-256 digest of the prefixed instance id leaves the machine, as 64
			// lowercase hex characters, so the server can compare owners without seeing the raw
			// id.
			return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("ralrotix-db|" + id.Value.ToString("D"))));
		}

		/// <summary>
		/// The owner is null when the instance id is unknown. activated_at is sent in UTC, to the
		/// second, with a trailing Z.
		/// </summary>
		private static object Body(EInvoiceWatermark w) => new
		{
			serial = w.Serial,
			vat = w.Vat,
			last_icv = w.LastIcv,
			last_hash = w.LastHash,
			numbers = w.Numbers,
			owner = OwnerKey(),
			activated_at = w.ActivatedAt?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
		};

		/// <summary>
		/// يرسل طلباً إلى خادم الفوترة الإلكترونية ويعيد البيانات عند النجاح، أو خطأً برمز ورسالة موحّدة.
		/// </summary>
		private static async Task<(JsonNode? Data, ServerError? Error)> SendAsync(HttpRequestMessage req)
		{
			try
			{
				using var res = await CloudBackupClient.Http.SendAsync(req);
				var text = await res.Content.ReadAsStringAsync();
				JsonNode? root = null;
				try { root = JsonNode.Parse(text); }
				catch (System.Text.Json.JsonException) { }
				if (root?["ok"]?.GetValue<bool>() == true) return (root, null);
				// A body that is not JSON, or has no error code, falls back to the HTTP status,
				// for example http_502.
				var code = root?["error"]?["code"]?.GetValue<string>() ?? "http_" + (int)res.StatusCode;
				return (null, new ServerError(code, root?["error"]?["message"]?.GetValue<string>() ?? $"رد غير متوقع من خادم ميجال ({(int)res.StatusCode})."));
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
			{
				// Network failures and timeouts both map to "offline", which IsConflict rejects,
				// so they never put issuing on hold.
				return (null, new ServerError("offline", "تعذّر الاتصال بخادم ميجال. تأكد من الإنترنت ثم حاول مرة أخرى."));
			}
		}

		public static bool Available => CloudBackupClient.Available;

		// Conflicts that put issuing on hold; any other code means the call did not go through.
		public static bool IsConflict(string code) =>
			code == "einvoice_owner_conflict" ||
			code == "einvoice_behind" ||
			code == "einvoice_forked" ||
			code == "einvoice_other_device";

		public sealed record ServerError(string Code, string Message);

		public static async Task<(EInvoiceWatermark? Chain, ServerError? Error, bool OwnerIsMe)> GetAsync(EInvoiceWatermark local)
		{
			// A null VAT is sent as an empty value.
			using var req = CloudBackupClient.Request(HttpMethod.Get, "/api/v1/einvoice/chain?serial=" + Uri.EscapeDataString(local.Serial) + "&vat=" + Uri.EscapeDataString(local.Vat ?? ""));
			var (data, err) = await SendAsync(req);
			if (err != null) return (null, err, false);
			// Missing or null fields are tolerated: they read as absent rather than failing the check.
			var numbers = new Dictionary<string, long>();
			if (data!["numbers"] is JsonObject nums) foreach (var (k, v) in nums) if (v != null) numbers[k] = v.GetValue<long>();
			var latestSerial = data!["latest_serial"]?.GetValue<string>();
			var latestAt = ParseUtc(data["latest_activated_at"]?.GetValue<string>());
			// No chain but a latest_serial gives a placeholder with ICV 0 and an empty hash.
			// Neither gives no watermark and no error.
			if (data["chain"] is not JsonObject ch)
				return latestSerial == null
					? (null, null, false)
					: (new EInvoiceWatermark(latestSerial, 0, "", numbers) { LatestSerial = latestSerial, LatestActivatedAt = latestAt }, null, false);
			// Inside chain, serial, last_icv and last_hash must be present. A missing owner_is_me
			// reads as false.
			return (new EInvoiceWatermark(ch["serial"]!.GetValue<string>(), ch["last_icv"]!.GetValue<long>(), ch["last_hash"]!.GetValue<string>(), numbers)
			{
				LatestSerial = latestSerial, LatestActivatedAt = latestAt, ActivatedAt = ParseUtc(ch["activated_at"]?.GetValue<string>()),
			}, null, ch["owner_is_me"]?.GetValue<bool>() ?? false);
		}

		/// <summary>
		/// Reports this installation's chain head to the server; returns the server's error, or null on success.
		/// </summary>
		public static async Task<ServerError?> ReportAsync(EInvoiceWatermark local)
		{
			using var req = CloudBackupClient.Request(HttpMethod.Post, "/api/v1/einvoice/report");
			req.Content = JsonContent.Create(Body(local));
			return (await SendAsync(req)).Error;
		}

		/// <summary>
		/// Claims the chain for this installation; returns the server's error, or null on success.
		/// </summary>
		public static async Task<ServerError?> ClaimAsync(EInvoiceWatermark local)
		{
			using var req = CloudBackupClient.Request(HttpMethod.Post, "/api/v1/einvoice/claim");
			req.Content = JsonContent.Create(Body(local));
			return (await SendAsync(req)).Error;
		}

		/// <summary>
		/// Parses a server timestamp, reading it as UTC when it carries no offset; null when absent or unreadable.
		/// </summary>
		private static DateTimeOffset? ParseUtc(string? s) =>
			DateTimeOffset.TryParse(s?.Replace(' ', 'T'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var v) ? v : null;

		/// <summary>
		/// Reports the local chain head and puts issuing on hold when the server answers with a conflict. Best effort.
		/// </summary>
		public static async Task GuardAsync()
		{
			if (!Available || !AppHost.Session.IsAuthenticated) return;
			var local = await AppHost.Run<EInvoiceRestoreService, EInvoiceWatermark?>(s => s.LocalWatermarkAsync());
			// Without a VAT there is no chain to report.
			if (local?.Vat == null) return;
			// Already on hold: nothing to report until it is resolved.
			if ((await AppHost.Run<EInvoiceRestoreService, EInvoiceHoldView>(s => s.GetHoldAsync())).Held) return;
			// The same head reported within the last ten minutes is not sent again.
			if (local.LastIcv == _lastReportedIcv && DateTimeOffset.UtcNow - _lastReport < TimeSpan.FromMinutes(10)) return;
			var err = await ReportAsync(local);
			// Only a successful report updates the dedupe state, so a failed one is retried on the
			// next call.
			if (err == null) { _lastReport = DateTimeOffset.UtcNow; _lastReportedIcv = local.LastIcv; return; }
			// Errors that are not conflicts, such as offline or http_502, are dropped without
			// holding issuing.
			if (IsConflict(err.Code))
			{
				FileLog.Info("E-invoicing held by server: " + err.Code);
				await AppHost.Run<EInvoiceRestoreService>(s => s.HoldAsync(err.Message));
			}
		}
	}
}
