using Ralrotix.Domain.Banking;

namespace Ralrotix.Application.Operations;

/// <summary>Request to create or update a bank account master record.</summary>
public sealed record BankAccountInput(
    string Name,
    string BankName,
    string AccountNumber,
    string Iban);

/// <summary>Read model of a bank account and its master data.</summary>
public sealed record BankAccountView(
    Guid Id,
    Guid AccountId,
    string AccountCode,
    string Name,
    string BankName,
    string AccountNumber,
    string Iban,
    bool IsActive,
    bool IsDefault,
    decimal Balance);

/// <summary>One bank-statement extract line (bank side of reconciliation).</summary>
public sealed record BankStatementRow(
    int RowNumber,
    DateOnly Date,
    string Description,
    string Reference,
    decimal Amount);

/// <summary>Rows plus human-readable skip diagnostics for one imported statement.</summary>
public sealed record StatementParseResult(
    IReadOnlyList<BankStatementRow> Rows,
    IReadOnlyList<string> Skipped);

/// <summary>One reconciliation-workspace row — a book-side money movement.</summary>
public sealed record BookLineView(
    Guid LineId,
    Guid EntryId,
    string Number,
    DateOnly Date,
    string Description,
    decimal Amount,
    bool IsCleared,
    Guid? StatementLineId,
    BankMatchKind? Kind);
