/*
 * Record types carry a journal entry into posting and back out: input lines with debit and credit
 * amounts and optional dimensions, a posting result, and a per-line view with both entry-currency
 * and base-currency amounts.
 */
using Ralrotix.Domain.Accounting;

namespace Ralrotix.Application.Accounting;

public sealed record JournalLineInput(
    Guid AccountId,
    decimal Debit,
    decimal Credit,
    string? Description = null,
    Guid? CostCenterId = null,
    Guid? ProjectId = null);

public sealed record JournalInput(
    DateOnly DocumentDate,
    DateOnly PostingDate,
    string Description,
    IReadOnlyList<JournalLineInput> Lines,
    string? Reference = null,
    string? CurrencyCode = null,
    decimal? ExchangeRate = null,
    Guid? BranchId = null,
    string? IdempotencyKey = null);

public sealed record PostResult(Guid EntryId, string Number, bool AlreadyExisted)
{
    /// <summary>
    /// Entry sits outside the positional parameters and is init-only, so a result can be built with
    /// just the id and number and leave it null.
    /// </summary>
    public JournalEntry? Entry { get; init; }
}

public sealed record JournalLineView(
    int LineNo,
    Guid AccountId,
    decimal Debit,            // entry currency
    decimal Credit,           // entry currency
    decimal DebitBase,        // local currency
    decimal CreditBase,       // local currency
    string? Description,
    Guid? CostCenterId,
    Guid? ProjectId,
    bool IsRounding);
