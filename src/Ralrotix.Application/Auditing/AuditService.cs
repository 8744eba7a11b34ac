/*
 * Builds a per-tenant, tamper-evident audit chain and checks it again later. WriteAsync takes the
 * tenant's tail from this instance's cache, or else from the repository's last row. It then
 * assigns the next sequence, truncates the time, strips secret properties from the data JSON, and
 * hashes every field together with the previous hash. Finally it adds the row and advances the
 * cache. VerifyChainAsync recomputes the same hash over the stored rows, so ComputeHash's input
 * format has to stay identical for old and new rows. Because the tail is cached per instance, rows
 * added but never saved leave the cache ahead of the store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Auditing;
using Ralrotix.Domain.Common;

namespace Ralrotix.Application.Auditing;

/// <summary>Hash-chained audit log.
/// hash = SHA-256( tenant|sequence|ticks|user|action|entity|entityId|data|prev ). Writing is the
/// caller's SaveChanges; the chain tail is cached here so appending several rows in one UnitOfWork
/// still links correctly.</summary>
public sealed class AuditService
{
    // Secret markers are the security baseline: they are never hashed into an auditable entry.
    // "pin"/"key"/"cvv"/"pan" are matched only on EXACT PROPERTY NAMES below (adding them as
    // substring markers would wrongly wipe ordinary fields: shopping, monkey, cvvb, panel).
    private static readonly string[] SecretMarkers =
        ["password", "secret", "token", "privatekey", "apikey", "otp"];
    /// <summary>
    /// These names are compared after lowercasing, so "PIN" or "Key" is dropped just as "pin" or
    /// "key" is.
    /// </summary>
    private static readonly string[] SecretExactNames = ["pin", "key", "cvv", "pan"];
    /// <summary>
    /// Sanitize's writer reuses this encoder, so the JSON that is hashed and stored keeps non-ASCII
    /// text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    private readonly IAuditLogRepository _repository;
    private readonly IClock _clock;
    /// <summary>
    /// Tail per tenant: the sequence and hash of the last row added by this instance, saved or not.
    /// </summary>
    private readonly Dictionary<Guid, (long Sequence, string Hash)> _last = [];

    public AuditService(IAuditLogRepository repository, IClock clock)
    {
        _repository = repository;
        _clock = clock;
    }

    public async Task WriteAsync(
        Guid tenantId, Guid? userId, string action, string entityType, Guid? entityId,
        object? data = null, CancellationToken ct = default)
    {
        if (!_last.TryGetValue(tenantId, out var tail))
        {
            var head = await _repository.GetLastAsync(tenantId, ct);
            // An empty chain starts at (0, ""), so the first row gets sequence 1 and no previous
            // hash.
            tail = head is null ? (0, string.Empty) : (head.Sequence, head.Hash);
        }

        // Example: if the last stored row has sequence 41, the new row gets 42.
        var sequence = tail.Sequence + 1;
        // Truncate to the millisecond.
        var occurredAt = _clock.UtcNow.ToUniversalTime();
        // One tick is 100 ns, so removing the remainder mod 10000 drops sub-millisecond ticks;
        // 1,234,567 becomes 1,230,000. The hash covers UtcTicks, so the stored time must equal the
        // hashed time exactly.
        occurredAt = new DateTimeOffset(occurredAt.UtcTicks - occurredAt.UtcTicks % 10000, TimeSpan.Zero);
        // Null data stays null and is hashed as an empty field.
        var json = data is null ? null : Sanitize(JsonSerializer.Serialize(data, JsonOptions));
        // An empty tail hash becomes null, matching VerifyChainAsync, which expects the first row
        // to have a null PreviousHash.
        var prev = tail.Hash.Length == 0 ? null : tail.Hash;
        var hash = ComputeHash(tenantId, sequence, occurredAt, userId, action, entityType, entityId, json, prev);

        _repository.Add(new AuditLog(
            tenantId, sequence, occurredAt, userId, action, entityType, entityId, json, prev, hash));
        // The cache moves forward before any save, so a second write in the same unit of work
        // links to this row.
        _last[tenantId] = (sequence, hash);
    }

    /// <summary>Re-verifies the whole chain.</summary>
    public async Task<AuditChainReport> VerifyChainAsync(Guid tenantId, CancellationToken ct = default)
    {
        // Rows are ordered by Sequence, so gaps and duplicates show up as a mismatch with the
        // expected counter.
        var logs = (await _repository.ListAsync(tenantId, ct)).OrderBy(l => l.Sequence).ToList();
        string? previous = null;
        long expected = 1;
        foreach (var log in logs)
        {
            var computed = ComputeHash(
                log.TenantId, log.Sequence, log.OccurredAt, log.UserId,
                log.Action, log.EntityType, log.EntityId, log.DataJson, log.PreviousHash);
            // Three checks run here: a skipped or repeated sequence, a broken link to the prior
            // hash, and altered content.
            if (log.Sequence != expected || log.PreviousHash != previous || computed != log.Hash)
            {
                // Example: for sequences 1, 2 and 4, the check fails at 4 where 3 was expected,
                // and the report is (false, 2, 4).
                return new AuditChainReport(false, expected - 1, log.Sequence);
            }
            previous = log.Hash;
            expected++;
        }

        // An empty chain reports true with a count of 0.
        return new AuditChainReport(true, logs.Count, null);
    }

    internal static string ComputeHash(
        Guid tenantId, long seq, DateTimeOffset at, Guid? userId, string action,
        string entityType, Guid? entityId, string? json, string? prev)
    {
        // Ids use the "N" format, numbers use invariant culture, and nulls become empty strings,
        // so the same values always produce the same text.
        var input = string.Join('|',
            tenantId.ToString("N"), seq.ToString(System.Globalization.CultureInfo.InvariantCulture),
            at.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            userId?.ToString("N") ?? "", action, entityType, entityId?.ToString("N") ?? "",
            json ?? "", prev ?? "");
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    /// <summary>Drops secret-marked properties at any depth before anything is hashed or stored,
    /// and writes the json even when nested (no lossy parse/re-serialize).</summary>
    private static string Sanitize(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read below.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JsonOptions.Encoder }))
        {
            WriteSanitized(document.RootElement, writer);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteSanitized(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    // Example: "userToken" is dropped because it contains "token", while "tokenId"
                    // is kept because it ends in "id". "pin" is dropped, but "pinCode" is kept
                    // because exact names apply only to whole names.
                    var name = property.Name.ToLowerInvariant();
                    if (!SecretExactNames.Contains(name)
                        && !SecretMarkers.Any(m => name.Contains(m, StringComparison.Ordinal)
                                                   && !name.EndsWith("id", StringComparison.Ordinal)))
                    {
                        writer.WritePropertyName(property.Name);
                        // Kept values are filtered by recursion, so secrets nested in objects or
                        // arrays are removed too.
                        WriteSanitized(property.Value, writer);
                    }
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteSanitized(item, writer);
                }
                writer.WriteEndArray();
                break;
            default:
                // Strings, numbers, booleans and null are copied as they are.
                element.WriteTo(writer);
                break;
        }
    }
}
