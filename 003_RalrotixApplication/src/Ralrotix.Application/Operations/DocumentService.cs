using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Contacts;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.InventoryM.Movement;

namespace Ralrotix.Application.Operations;

/// <summary>صف قائمة المستندات.</summary>
public sealed record DocumentSummary(
    Guid Id, string Number, DateOnly Date, string PartyName, SettlementType Settlement,
    decimal TotalNet, decimal TotalTax, decimal GrandTotal, decimal TotalCost, string Kind,
    DocumentStatus Status = DocumentStatus.Active, string? CancelReason = null,
    Guid? ReplacedById = null, Guid? ReplacesId = null);
