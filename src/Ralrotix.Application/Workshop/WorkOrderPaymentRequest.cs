using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Workshop;

/// <summary>
/// One-click payment receipt on a completed work order — the customer settles the open
/// balance against the treasury account of the chosen method.
/// </summary>
public sealed record WorkOrderPaymentRequest(
    DateOnly Date,
    SettlementType Method,
    decimal Amount,
    string IdempotencyKey,
    Guid? TreasuryAccountId = null);   // overrides the method-default treasury account (e.g. a specific credit-card code)
