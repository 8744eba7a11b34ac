namespace Ralrotix.Application.Abstractions;

public interface INumberSequenceRepository
{
    /// <summary>
    /// Numbers are issued per tenant and key. After EnsureAfterAsync(tenant, key, 120), the numbers
    /// issued here continue past 120.
    /// </summary>
    Task<long> NextAsync(Guid tenantId, string key, CancellationToken ct = default);

    /// <summary>The highest number already used in the tenant for each
    /// given key prefix.</summary>
    Task<IReadOnlyDictionary<string, long>> LastUsedAsync(
        Guid tenantId, IReadOnlyCollection<string> prefixes, CancellationToken ct = default);

    /// <summary>Lifts the sequence for <paramref name="key"/> so that it
    /// continues after <paramref name="lastUsed"/>; returns whether it was
    /// changed.</summary>
    Task<bool> EnsureAfterAsync(Guid tenantId, string key, long lastUsed, CancellationToken ct = default);
}
