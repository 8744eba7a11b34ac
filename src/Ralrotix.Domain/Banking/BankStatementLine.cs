/*
 * Models two kinds of reconciliation rows: imported bank statement lines, and matches that tie a
 * journal line to a reconciliation and, optionally, to one statement line. Both constructors are
 * internal, so only code inside the domain assembly can create these rows.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Banking;

public sealed class BankStatementLine : TenantEntity
{
    public Guid ReconciliationId { get; private set; }
    public int LineNo { get; private set; }
    public DateOnly Date { get; private set; }
    public string Description { get; private set; } = null!;
    public string? Reference { get; private set; }
    public decimal Amount { get; private set; }
    public Guid? CreatedEntryId { get; private set; }

    private BankStatementLine() { }

    internal BankStatementLine(Guid tenantId, Guid reconciliationId, int lineNo, DateOnly date,
        string description, string? reference, decimal amount) : base(tenantId)
    {
        // Amounts are signed and only zero is refused. The check runs on the amount as passed,
        // before it is rounded.
        if (amount == 0) throw new DomainException("bank.line_zero", "مبلغ سطر الكشف لا يكون صفراً.");
        ReconciliationId = reconciliationId;
        LineNo = lineNo;
        Date = date;
        // A blank description is replaced by a dash, so Required can fail here only when the text
        // is longer than 300 characters.
        Description = Guard.Required(string.IsNullOrWhiteSpace(description) ? "—" : description.Trim(), "البيان", 300);
        Reference = Guard.Optional(reference?.Trim(), "المرجع", 100);
        // Rounds to 2 places with midpoints away from zero: 10.005 becomes 10.01 and -10.005
        // becomes -10.01.
        Amount = MoneyMath.Round(amount);
    }

    /// <summary>
    /// Records the journal entry created from this line and bumps the version.
    /// </summary>
    internal void LinkCreatedEntry(Guid entryId) { CreatedEntryId = entryId; Touch(); }
}

public sealed class BankMatch : TenantEntity
{
    public Guid ReconciliationId { get; private set; }
    public Guid JournalLineId { get; private set; }
    public Guid? StatementLineId { get; private set; }
    public decimal Amount { get; private set; }
    public BankMatchKind Kind { get; private set; }

    private BankMatch() { }

    internal BankMatch(Guid tenantId, Guid reconciliationId, Guid journalLineId, Guid? statementLineId,
        decimal amount, BankMatchKind kind) : base(tenantId)
    {
        ReconciliationId = reconciliationId;
        JournalLineId = journalLineId;
        // Null means the match is tied to no specific statement line. The amount and kind are
        // stored exactly as given.
        StatementLineId = statementLineId;
        Amount = amount;
        Kind = kind;
    }
}
