/*
 * Holds two tenant-scoped records: an audit entry whose sequence, timestamp, payload and both hash
 * strings are supplied by the caller and stored unchanged, and a keyed counter that hands out
 * increasing numbers starting at 1.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Auditing;

/// <summary>سجل تدقيق مشابك (hash chain) مخزّن في قاعدة بيانات المستأجر.</summary>
public sealed class AuditLog : TenantEntity
{
    public long Sequence { get; private set; }
    public DateTimeOffset OccurredAt { get; private set; }
    public Guid? UserId { get; private set; }
    public string Action { get; private set; } = default!;
    public string EntityType { get; private set; } = default!;
    public Guid? EntityId { get; private set; }
    public string? DataJson { get; private set; }
    public string? PreviousHash { get; private set; }
    public string Hash { get; private set; } = default!;

    private AuditLog() { }

    /// <summary>
    /// Every value, including Hash and PreviousHash, is assigned as given; nothing is computed or
    /// checked here.
    /// </summary>
    public AuditLog(Guid tenantId, long sequence, DateTimeOffset occurredAt, Guid? userId,
        string action, string entityType, Guid? entityId, string dataJson,
        string previousHash, string hash) : base(tenantId)
    {
        Sequence = sequence; OccurredAt = occurredAt; UserId = userId;
        Action = action; EntityType = entityType; EntityId = entityId;
        DataJson = dataJson; PreviousHash = previousHash; Hash = hash;
    }
}

/// <summary>تسلسل أرقام التسجيل داخل قاعدة بيانات المستأجر.</summary>
public sealed class NumberSequence : TenantEntity
{
    public string Key { get; private set; } = default!;
    public long NextValue { get; private set; }

    private NumberSequence() { }

    public NumberSequence(Guid tenantId, string key) : base(tenantId)
    {
        Key = key; NextValue = 1;
    }

    /// <summary>يضبط القيمة القادمة بعد آخر رقم استُخدم يدوياً (ترحيل مستورد).</summary>
    public bool EnsureAfter(long lastUsed)
    {
        // Returns false and leaves the counter alone when it is already past lastUsed; e.g.
        // NextValue 10 with lastUsed 7 stays 10, while lastUsed 12 moves it to 13 and returns
        // true.
        if (NextValue > lastUsed) return false;
        NextValue = lastUsed + 1;
        Touch();
        return true;
    }

    public long Take()
    {
        // Hands out the current value, then advances by one, so a new sequence yields 1, then 2,
        // and so on.
        var n = NextValue; NextValue++; Touch();
        return n;
    }
}
