using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Application.Operations;

/// <summary>صف قائمة المستندات.</summary>
public sealed record DocumentSummary(
    Guid Id, string Number, DateOnly Date, string PartyName, SettlementType Settlement,
    decimal TotalNet, decimal TotalTax, decimal GrandTotal, decimal TotalCost, string Kind,
    DocumentStatus Status = DocumentStatus.Posted, string? CancelReason = null,
    Guid? ReplacedById = null, Guid? ReplacesId = null);
