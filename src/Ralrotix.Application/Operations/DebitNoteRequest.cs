using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Αίτημα έκδοσης χρεωστικού προς ένα αρχικό παραστατικό.
/// </summary>
public sealed record DebitNoteRequest(
    Guid OriginalInvoiceId,
    DateOnly IssueDate,
    SettlementType Settlement,
    IReadOnlyList<DebitNoteLineInput> Lines,
    string Reason,
    string IdempotencyKey,
    string? Notes = null,
    DebitNoteType Type = DebitNoteType.PriceDifference);
