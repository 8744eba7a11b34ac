using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Application.Operations;

/// <summary>طلب سند قبض/صرف.</summary>
public sealed record VoucherRequest(
    VoucherDirection Direction, DateOnly Date, SettlementType Method, VoucherTarget Target,
    Guid? PartyId, Guid? AccountId, decimal Amount, string Description, string IdempotencyKey,
    decimal VatAmount = 0m, string? Reference = null, Guid? TreasuryAccountId = null);
