using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Workshop;

/// <summary>
/// One-click invoicing of a completed work order, settled by <paramref name="Settlement"/>.
/// <paramref name="MixedCardAmount"/> is the card share of a mixed settlement.
/// </summary>
public sealed record WorkOrderInvoiceRequest(
    DateOnly Date,
    SettlementType Settlement,
    string IdempotencyKey,
    DateOnly? DueDate = null,
    decimal? MixedCardAmount = null);
