/*
 * Immutable records that carry the input for posting a purchase invoice and the outcome of posting
 * or editing a document.
 */
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Request to post a purchase invoice.
/// </summary>
public sealed record PurchaseInvoiceRequest(
    DateOnly IssueDate,
    Guid SupplierId,
    string SupplierInvoiceNumber,
    SettlementType Settlement,
    Guid WarehouseId,
    IReadOnlyList<DocumentLineRequest> Lines,
    string IdempotencyKey,
    decimal DocumentDiscount = 0m,
    string? Notes = null,
    DateOnly? DueDate = null,
    Guid? PurchaseOrderId = null);

/// <summary>
/// As a positional record it compares by value, so results with equal Id, Number, GrandTotal and
/// AlreadyExisted are equal.
/// </summary>
public sealed record DocumentPostResult(Guid Id, string Number, decimal GrandTotal, bool AlreadyExisted);

/// <summary>
/// Carries the new document's identity and total together with the Id and Number of a cancelled
/// document.
/// </summary>
public sealed record DocumentEditResult(
    Guid Id, string Number, decimal GrandTotal,
    Guid CancelledId, string CancelledNumber, bool AlreadyExisted);
