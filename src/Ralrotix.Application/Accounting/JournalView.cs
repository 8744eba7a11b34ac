/*
 * Two immutable record shapes for reading journals: a full view with currency and lines, and a
 * lighter summary without them.
 */
using Ralrotix.Domain.Accounting;

namespace Ralrotix.Application.Accounting;

/// <summary>
/// Record equality compares Lines by reference, so two views holding equal but separate lists are
/// not equal.
/// </summary>
public sealed record JournalView(
    Guid Id,
    string Number,
    JournalStatus Status,
    JournalSource Source,
    DateOnly DocumentDate,
    DateOnly PostingDate,
    string Description,
    string Reference,
    string CurrencyCode,
    decimal ExchangeRate,
    decimal TotalDebit,
    decimal TotalCredit,
    Guid? ReversalOfId,
    Guid? ReversedById,
    IReadOnlyList<JournalLineView> Lines);

/// <summary>
/// Omits currency, exchange rate, credit total and lines.
/// </summary>
public sealed record JournalSummary(
    Guid Id,
    string Number,
    JournalStatus Status,
    JournalSource Source,
    DateOnly DocumentDate,
    DateOnly PostingDate,
    string Description,
    string Reference,
    decimal TotalDebit,
    Guid? ReversalOfId,
    Guid? ReversedById);
