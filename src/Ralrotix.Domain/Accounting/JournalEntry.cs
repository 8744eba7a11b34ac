/*
 * Models a double-entry journal entry that starts as a draft, collects debit or credit lines,
 * converts each line into the base currency at the header's exchange rate, and cannot be changed
 * after posting. CreateDraft checks the currencies and the rate. AddLine, AddBaseRoundingLine,
 * ClearLines, UpdateHeader and MarkPosted each call EnsureDraft first, so they work only while
 * Status is Draft. MarkPosted runs Validate before it stamps the number, the period and the
 * poster. A posted entry is corrected by CreateReversalDraft, which builds a new draft with every
 * line's sides swapped, together with MarkReversed on the original.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Accounting;

public sealed class JournalEntry : TenantEntity
{
    /// <summary>
    /// Each line takes LineNo = Count + 1 when it is added. Because ClearLines empties this list,
    /// numbering starts again at 1 after a clear.
    /// </summary>
    private readonly List<JournalLine> _lines = new();

    public string Number { get; private set; } = null!;
    public DateOnly DocumentDate { get; private set; }
    public DateOnly PostingDate { get; private set; }
    public JournalStatus Status { get; private set; }
    public JournalSource Source { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? Reference { get; private set; }
    public string Description { get; private set; } = null!;
    public string CurrencyCode { get; private set; } = null!;
    public string BaseCurrencyCode { get; private set; } = null!;
    public decimal ExchangeRate { get; private set; }
    public Guid? BranchId { get; private set; }
    public Guid? FiscalPeriodId { get; private set; }
    public string? IdempotencyKey { get; private set; }
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid? PostedBy { get; private set; }
    public DateTimeOffset? PostedAt { get; private set; }
    public Guid? ReversalOfId { get; private set; }
    public Guid? ReversedById { get; private set; }

    /// <summary>
    /// Returns a new sorted copy on every access, so callers cannot change _lines through it.
    /// CreateReversalDraft walks this copy, so reversal lines keep the original order.
    /// </summary>
    public IReadOnlyList<JournalLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();

    /// <summary>
    /// These totals are recomputed on every read. Rounding lines carry 0 in Debit and Credit, so
    /// they change only the base totals below.
    /// </summary>
    public decimal TotalDebit => _lines.Sum(l => l.Debit);
    public decimal TotalCredit => _lines.Sum(l => l.Credit);
    public decimal TotalDebitBase => _lines.Sum(l => l.DebitBase);
    public decimal TotalCreditBase => _lines.Sum(l => l.CreditBase);

    private JournalEntry() { }

    private JournalEntry(Guid tenantId) : base(tenantId) { }

    public static JournalEntry CreateDraft(Guid tenantId, DateOnly documentDate, DateOnly postingDate,
        string description, string currencyCode, string baseCurrencyCode, decimal exchangeRate,
        JournalSource source, Guid createdBy, DateTimeOffset now,
        Guid? sourceId = null, string? reference = null, Guid? branchId = null, string? idempotencyKey = null)
    {
        // Both codes pass through Guard.Currency, and the returned values, not the raw arguments,
        // are compared and stored.
        var currency = Guard.Currency(currencyCode);
        var baseCurrency = Guard.Currency(baseCurrencyCode);
        // The rate is checked before RoundRate, so the equal-to-1 rule for same-currency entries
        // applies to the value the caller passed in.
        if (exchangeRate <= 0) throw new DomainException("journal.rate", "سعر الصرف يجب أن يكون أكبر من صفر.");
        if (currency == baseCurrency && exchangeRate != 1m)
            throw new DomainException("journal.rate_base", "سعر الصرف للعملة الأساسية يجب أن يساوي 1.");

        // Number keeps its null! placeholder until MarkPosted assigns it.
        return new JournalEntry(tenantId)
        {
            DocumentDate = documentDate,
            PostingDate = postingDate,
            Description = Guard.Required(description, "البيان", 500),
            CurrencyCode = currency,
            BaseCurrencyCode = baseCurrency,
            ExchangeRate = MoneyMath.RoundRate(exchangeRate),
            Source = source,
            SourceId = sourceId,
            Reference = Guard.Optional(reference, "المرجع", 100),
            BranchId = branchId,
            IdempotencyKey = Guard.Optional(idempotencyKey, "مفتاح عدم التكرار", 100),
            CreatedBy = createdBy,
            CreatedAt = now,
            Status = JournalStatus.Draft
        };
    }

    private void EnsureDraft()
    {
        if (Status != JournalStatus.Draft)
            throw new DomainException("journal.immutable", "القيد مرحل ولا يمكن تعديله أو حذفه. استخدم قيداً عكسياً للتصحيح.");
    }

    public JournalLine AddLine(Guid accountId, decimal debit, decimal credit,
        string? description = null, Guid? costCenterId = null, Guid? projectId = null, Guid? partyId = null)
    {
        // Runs before the amount checks, so a posted entry rejects every new line, valid or not.
        EnsureDraft();
        if (debit < 0 || credit < 0)
            throw new DomainException("journal.line_negative", "لا تُقبل مبالغ سالبة في سطر القيد.");
        // Exactly one side must be positive. For example, (100, 0) passes, while (0, 0) and (50,
        // 50) both throw.
        if ((debit > 0) == (credit > 0))
            throw new DomainException("journal.line_side", "كل سطر يجب أن يكون مديناً أو دائناً فقط، وبمبلغ أكبر من صفر.");
        // For example, 10.005 fails this check, while 10.05 passes.
        if (!MoneyMath.HasAtMostScale(debit, 2) || !MoneyMath.HasAtMostScale(credit, 2))
            throw new DomainException("journal.line_scale", "المبالغ تقبل منزلتين عشريتين كحد أقصى.");

        // Base amounts are fixed here from the ExchangeRate in effect when the line is added, and
        // UpdateHeader does not recompute them. For example, a debit of 800 at rate 3.75 stores
        // DebitBase 3000.
        var line = new JournalLine(TenantId, Id, _lines.Count + 1, accountId,
            debit, credit,
            MoneyMath.Round(debit * ExchangeRate), MoneyMath.Round(credit * ExchangeRate),
            Guard.Optional(description, "بيان السطر", 300), costCenterId, projectId, false, partyId);
        _lines.Add(line);
        Touch();
        return line;
    }

    /// <summary>
    /// الفرق بين إجمالي المدين وإجمالي الدائن بالعملة الأساسية الناتج عن تقريب التحويل بسعر الصرف.
    /// يُعالَج بسطر فرق تقريب واحد بحد أقصى هللة لكل سطر.
    /// </summary>
    public decimal BaseRoundingDifference => TotalDebitBase - TotalCreditBase;

    /// <summary>
    /// Returns early when the base totals already agree, so a second call after a rounding line has
    /// been added does nothing. The tolerance is 0.01 per line, counted before the new line is
    /// added. For example, with 3 lines and a base difference of +0.02, the limit is 0.03, so a
    /// rounding line crediting 0.02 in base only is added. Its transaction amounts are 0, so
    /// TotalDebit and TotalCredit stay the same.
    /// </summary>
    public void AddBaseRoundingLine(Guid roundingAccountId)
    {
        EnsureDraft();
        var diff = BaseRoundingDifference;
        if (diff == 0m) return;
        if (TotalDebit != TotalCredit)
            throw new DomainException("journal.unbalanced", "القيد غير متوازن بعملة القيد.");
        var max = 0.01m * _lines.Count;            // هللة لكل سطر
        if (Math.Abs(diff) > max)
            throw new DomainException("journal.base_diff", "فرق التحويل للعملة الأساسية يتجاوز حد التقريب المسموح.");
        // الفرق موجب = المدين أكبر في العملة الأساسية → السطر الإضافي يكون دائناً والعكس.
        _lines.Add(new JournalLine(TenantId, Id, _lines.Count + 1, roundingAccountId,
            0m, 0m, diff < 0 ? -diff : 0m, diff > 0 ? diff : 0m,
            "فرق تقريب العملة", null, null, true, null));
        Touch();
    }

    /// <summary>
    /// Only the lines are removed. The header, including the rate, stays as it was.
    /// </summary>
    public void ClearLines()
    {
        EnsureDraft();
        _lines.Clear();
        Touch();
    }

    /// <summary>
    /// The new currency is checked against the stored BaseCurrencyCode, which cannot change after
    /// CreateDraft. Source, SourceId and IdempotencyKey are also left as they are.
    /// </summary>
    public void UpdateHeader(DateOnly documentDate, DateOnly postingDate, string description, string? reference,
        string currencyCode, decimal exchangeRate, Guid? branchId)
    {
        EnsureDraft();
        var currency = Guard.Currency(currencyCode);
        if (exchangeRate <= 0) throw new DomainException("journal.rate", "سعر الصرف يجب أن يكون أكبر من صفر.");
        if (currency == BaseCurrencyCode && exchangeRate != 1m)
            throw new DomainException("journal.rate_base", "سعر الصرف للعملة الأساسية يجب أن يساوي 1.");
        CurrencyCode = currency;
        ExchangeRate = MoneyMath.RoundRate(exchangeRate);
        BranchId = branchId;
        DocumentDate = documentDate;
        PostingDate = postingDate;
        Description = Guard.Required(description, "البيان", 500);
        Reference = Guard.Optional(reference, "المرجع", 100);
        Touch();
    }

    /// <summary>
    /// The checks run in order: line count first, then balance in the entry's currency, then
    /// balance in base. The first failure is the one reported.
    /// </summary>
    public void Validate()
    {
        // Rounding lines are not counted here, so one ordinary line plus a rounding line still
        // fails this check.
        if (_lines.Count(l => !l.IsRounding) < 2)
            throw new DomainException("journal.min_lines", "القيد يجب أن يحتوي على سطرين على الأقل.");
        if (TotalDebit != TotalCredit)
            throw new DomainException("journal.unbalanced",
                $"القيد غير متوازن: إجمالي المدين {TotalDebit:N2} لا يساوي إجمالي الدائن {TotalCredit:N2}.");
        if (TotalDebitBase != TotalCreditBase)
            throw new DomainException("journal.unbalanced_base", "القيد غير متوازن بالعملة الأساسية.");
    }

    /// <summary>
    /// EnsureDraft and Validate both run before any assignment, so a failure leaves the entry
    /// unchanged. The number and the fiscal period come from the caller.
    /// </summary>
    public void MarkPosted(string number, Guid fiscalPeriodId, Guid userId, DateTimeOffset now)
    {
        EnsureDraft();
        Validate();
        Number = Guard.Required(number, "رقم القيد", 30);
        FiscalPeriodId = fiscalPeriodId;
        PostedBy = userId;
        PostedAt = now;
        Status = JournalStatus.Posted;
        Touch();
    }

    /// <summary>
    /// Only Posted entries pass this check, so drafts and entries already reversed are refused. The
    /// reversal uses postingDate as both of its dates and keeps the original currency and rate. Its
    /// idempotency key is built from this entry's Id, so every reversal request for the same entry
    /// carries the same key.
    /// </summary>
    public JournalEntry CreateReversalDraft(DateOnly postingDate, string reason, Guid userId, DateTimeOffset now)
    {
        if (Status != JournalStatus.Posted)
            throw new DomainException("journal.reverse_state", "لا يمكن عكس إلا قيد مرحل غير معكوس.");
        var reversal = CreateDraft(TenantId, postingDate, postingDate,
            $"عكس القيد {Number}: {Guard.Required(reason, "سبب العكس", 300)}",
            CurrencyCode, BaseCurrencyCode, ExchangeRate,
            JournalSource.Reversal, userId, now, sourceId: Id, reference: Number, branchId: BranchId,
            idempotencyKey: $"reversal:{Id}");
        // Set after CreateDraft, because CreateDraft has no parameter for it.
        reversal.ReversalOfId = Id;
        // Swaps Debit with Credit and DebitBase with CreditBase, rounding lines included, so the
        // reversal mirrors the original's base totals without being converted again. For example,
        // a debit of 800 with base 3000 becomes a credit of 800 with base 3000.
        foreach (var line in Lines)
            reversal._lines.Add(new JournalLine(TenantId, reversal.Id, reversal._lines.Count + 1, line.AccountId,
                line.Credit, line.Debit, line.CreditBase, line.DebitBase,
                line.Description, line.CostCenterId, line.ProjectId, line.IsRounding, line.PartyId));
        return reversal;
    }

    /// <summary>
    /// Only the status and ReversedById change here. The reversal entry itself is linked through
    /// its own ReversalOfId.
    /// </summary>
    public void MarkReversed(Guid reversalEntryId)
    {
        if (Status != JournalStatus.Posted)
            throw new DomainException("journal.reverse_state", "لا يمكن عكس إلا قيد مرحل غير معكوس.");
        Status = JournalStatus.Reversed;
        ReversedById = reversalEntryId;
        Touch();
    }
}

/// <summary>
/// One side of a journal entry, held in both the entry's currency and the base currency. Its
/// constructor is internal, and in this file lines are built only by JournalEntry after its checks.
/// </summary>
public sealed class JournalLine : TenantEntity
{
    public Guid JournalEntryId { get; private set; }
    public int LineNo { get; private set; }
    public Guid AccountId { get; private set; }
    public decimal Debit { get; private set; }
    public decimal Credit { get; private set; }
    public decimal DebitBase { get; private set; }
    public decimal CreditBase { get; private set; }
    public string? Description { get; private set; }
    public Guid? CostCenterId { get; private set; }
    public Guid? ProjectId { get; private set; }
    public bool IsRounding { get; private set; }
    public Guid? PartyId { get; private set; }

    private JournalLine() { }

    /// <summary>
    /// Assigns the values without checking them. Sign, scale and one-sided rules are enforced by
    /// JournalEntry.AddLine, while rounding lines pass 0 for both transaction amounts.
    /// </summary>
    internal JournalLine(Guid tenantId, Guid journalEntryId, int lineNo, Guid accountId,
        decimal debit, decimal credit, decimal debitBase, decimal creditBase,
        string? description, Guid? costCenterId, Guid? projectId, bool isRounding, Guid? partyId) : base(tenantId)
    {
        JournalEntryId = journalEntryId; LineNo = lineNo; AccountId = accountId;
        Debit = debit; Credit = credit; DebitBase = debitBase; CreditBase = creditBase;
        Description = description; CostCenterId = costCenterId; ProjectId = projectId;
        IsRounding = isRounding; PartyId = partyId;
    }
}
