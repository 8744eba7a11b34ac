using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.EInvoicing;

/// <summary>The submissions screen's read model.</summary>
public sealed record EInvoiceView(
    Guid Id,
    EInvoiceKind Kind,
    Guid DocumentId,
    string DocumentNumber,
    DateOnly IssueDate,
    bool Simplified,
    long Icv,
    decimal Total,
    decimal Tax,
    EInvoiceStatus Status,
    string? Messages,
    int Attempts,
    DateTimeOffset? SubmittedAt,
    // The submitted invoice's UUID and what it references.
    Guid InvoiceUuid = default,
    Guid? ResubmissionOf = null,
    bool Superseded = false,
    string TypeName = "",
    // What the issued XML says, shown next to the database's copies so a mismatch is visible.
    string? XmlTypeCode = null,
    string? XmlOriginalNumber = null,
    // The referenced invoice's own number, resolved for display.
    string? OriginalNumber = null,
    string? XmlMismatch = null);
