using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Application.Operations;

/// <summary>A line unit selection: code and factor.</summary>
public sealed record LineUnit(string Code, decimal Factor);

/// <summary>A line to invoice.</summary>
public sealed record DocumentLineRequest(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineDiscount = 0m,
    string? Description = null,
    Guid? PackagingId = null,
    LineUnit? Unit = null);

/// <summary>Everything needed to invoice a sale.</summary>
public sealed record SalesInvoiceRequest(
    SalesInvoiceKind Kind,
    DateOnly IssueDate,
    Guid? CustomerId,
    SettlementType Settlement,
    Guid WarehouseId,
    IReadOnlyList<DocumentLineRequest> Lines,
    string IdempotencyKey,
    decimal DocumentDiscount = 0m,
    string? Notes = null,
    DateOnly? DueDate = null,
    string? WalkInCustomerName = null,
    Guid? QuotationId = null,
    Guid? SalesOrderId = null,
    Guid? PosShiftId = null,
    decimal? MixedCardAmount = null);
