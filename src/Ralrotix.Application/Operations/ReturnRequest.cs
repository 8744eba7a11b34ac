using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Operations;

/// <summary>A line of a sales return: the line number on the original invoice and the quantity returned.</summary>
public sealed record ReturnLineRequest(int OriginalLineNo, decimal Quantity);

/// <summary>A sales return against a posted invoice, settled per <paramref name="Settlement"/>.</summary>
public sealed record ReturnRequest(
    Guid OriginalInvoiceId, DateOnly IssueDate, SettlementType Settlement,
    IReadOnlyList<ReturnLineRequest> Lines, string IdempotencyKey, string? Reason = null, string? Notes = null);
