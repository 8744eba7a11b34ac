namespace Ralrotix.Application.Auditing;

/// <summary>Result of a full audit-chain walk.</summary>
public sealed record AuditChainReport(bool IsValid, long RecordsChecked, long? FirstBrokenSequence);
