/*
 * Keeps a bank reconciliation in Draft while statement lines are added and paired with journal
 * lines, then locks it on completion. A match either links one journal line to one statement line
 * of equal amount, or stands without a statement line as part of an offsetting group or as an
 * opening balance item. Complete only checks that every statement line has a match and that the
 * caller-supplied difference is zero. After that, EnsureDraft makes every mutating method throw
 * except LinkCreatedEntry.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Banking;

/// <summary>
/// تسوية بنكية شهرية: كشف السطور يُطابق بقيود دفاتر الحساب. التسوية مكتملة
/// حين يتساوى رصيد الدفاتر المطابق مع الكشف المعدّل (+ إيداعات + معلّقة
/// − شيكات) ولا سطر بلا مطابقة.
/// </summary>
public sealed class BankReconciliation : TenantEntity
{
    public string Number { get; private set; } = default!;
    public Guid BankAccountId { get; private set; }
    public Guid AccountId { get; private set; }
    public DateOnly StatementDate { get; private set; }
    public decimal StatementBalance { get; private set; }
    /// <summary>
    /// Set to Draft by the constructor and changed only by Complete.
    /// </summary>
    public ReconciliationStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public Guid? CompletedBy { get; private set; }
    /// <summary>رصيد الدفاتر وقت الإقفال (لقطة لأغراض الأثر).</summary>
    public decimal? BookBalance { get; private set; }
    public string? Notes { get; private set; }

    private readonly List<BankStatementLine> _lines = new();
    /// <summary>
    /// Each match carries a JournalLineId; the statement line id is null for Offset and Opening
    /// matches.
    /// </summary>
    private readonly List<BankMatch> _matches = new();
    /// <summary>
    /// Re-sorted by LineNo and copied on each read, so callers cannot change the internal list.
    /// </summary>
    public IReadOnlyList<BankStatementLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();
    public IReadOnlyList<BankMatch> Matches => _matches.ToList();

    public bool IsDraft => Status == ReconciliationStatus.Draft;

    private BankReconciliation() { }

    public BankReconciliation(Guid tenantId, string number, Guid bankAccountId, Guid accountId,
        DateOnly statementDate, decimal statementBalance, Guid createdBy, DateTimeOffset now)
        : base(tenantId)
    {
        Number = Guard.Required(number, "رقم التسوية", 30);
        BankAccountId = bankAccountId;
        AccountId = accountId;
        StatementDate = statementDate;
        StatementBalance = MoneyMath.Round(statementBalance);
        Status = ReconciliationStatus.Draft; CreatedAt = now; CreatedBy = createdBy;
    }

    private void EnsureDraft()
    {
        if (!IsDraft) throw new DomainException("bank.reconciliation_completed",
            $"التسوية {Number} مكتملة ولا تُعدَّل.");
    }

    /// <summary>تعديل بيانات الكشف قبل إدخال الأسطر.</summary>
    public void UpdateStatement(DateOnly date, decimal balance, string? notes)
    {
        EnsureDraft();
        // Moving the statement date earlier than any existing line is refused. This keeps the rule
        // AddLine also enforces: no line is dated after StatementDate.
        if (_lines.Any(l => l.Date > date))
            throw new DomainException("bank.line_after_date", "توجد أسطر في الكشف بعد تاريخ الكشف الجديد.");
        StatementDate = date;
        StatementBalance = MoneyMath.Round(balance);
        Notes = Guard.Optional(notes?.Trim(), "الملاحظات", 500);
        Touch();
    }

    public BankStatementLine AddLine(DateOnly date, string description, string reference, decimal amount)
    {
        EnsureDraft();
        if (date > StatementDate)
            throw new DomainException("bank.line_after_date",
                $"تاريخ السطر {date:yyyy-MM-dd} بعد تاريخ الكشف.");
        var line = new BankStatementLine(TenantId, Id,
            _lines.Count == 0 ? 1 : _lines.Max(l => l.LineNo) + 1, date, description, reference, amount);
        _lines.Add(line); Touch();
        return line;
    }

    public BankStatementLine RemoveLine(Guid lineId)
    {
        EnsureDraft();
        var line = _lines.FirstOrDefault(l => l.Id == lineId)
            ?? throw new DomainException("bank.line_not_found", "سطر الكشف غير موجود.");
        // A line that already produced an entry through LinkCreatedEntry cannot be removed.
        if (line.CreatedEntryId is not null)
            throw new DomainException("bank.line_has_entry",
                "أُنشئ قيد من هذا السطر؛ اعكس القيد أولاً أو أبقِ السطر.");
        // The line's matches are dropped first so no match is left pointing at a removed line.
        _matches.RemoveAll(m => m.StatementLineId == lineId);
        _lines.Remove(line); Touch();
        return line;
    }

    public bool IsLineMatched(Guid lineId) => _matches.Any(m => m.StatementLineId == lineId);

    public void Match(Guid statementLineId, Guid journalLineId, decimal journalAmount)
    {
        EnsureDraft();
        var line = _lines.FirstOrDefault(l => l.Id == statementLineId)
            ?? throw new DomainException("bank.line_not_found", "سطر الكشف غير موجود.");
        // Matching is one to one. A statement line takes at most one match, and the next check
        // stops a journal line from being matched under any kind twice.
        if (IsLineMatched(statementLineId))
            throw new DomainException("bank.line_matched", $"سطر الكشف {line.LineNo} مطابق مسبقاً.");
        if (_matches.Any(m => m.JournalLineId == journalLineId))
            throw new DomainException("bank.journal_matched", "قيد الأستاذ مطابق مسبقاً.");
        // Only the journal amount is rounded, and it must equal the line's Amount exactly, sign
        // included; a -250 line accepts only a journal amount that rounds to -250.
        if (MoneyMath.Round(journalAmount) != line.Amount)
            throw new DomainException("bank.amount_mismatch",
                $"المبلغ لا يتطابق: الكشف {line.Amount:N2} والدفاتر {journalAmount:N2}.");
        _matches.Add(new BankMatch(TenantId, Id, journalLineId, statementLineId, line.Amount, BankMatchKind.Statement));
        Touch();
    }

    /// <summary>
    /// إلغاء حركة متقابلة: قيدان (أو أكثر) مجموع مدينهما−دائنهما صفر لا يظهران
    /// في الكشف — مثل قيد وعكسه المنشأ يدوياً — نطابقهما معاً بلا سطر كشف.
    /// </summary>
    public void ClearOffsetting(IReadOnlyList<(Guid JournalLineId, decimal Amount)> lines)
    {
        EnsureDraft();
        if (lines.Count < 2)
            throw new DomainException("bank.offset_count", "اختر قيدين متقابلين على الأقل.");
        // The chosen amounts must cancel out, e.g. +500 and -500, or 500, -300 and -200.
        if (MoneyMath.Round(lines.Sum(l => l.Amount)) != 0)
            throw new DomainException("bank.offset_sum",
                "مجموع الأسطر المختارة يجب أن يكون صفراً (قيد وعكسه).");
        // The whole call is rejected if any chosen journal line already has a match.
        if (lines.Any(l => _matches.Any(m => m.JournalLineId == l.JournalLineId)))
            throw new DomainException("bank.journal_matched", "أحد الأسطر مطابق مسبقاً.");
        foreach (var l in lines)
            _matches.Add(new BankMatch(TenantId, Id, l.JournalLineId, null,
                MoneyMath.Round(l.Amount), BankMatchKind.Offset));
        Touch();
    }

    /// <summary>
    /// رصيد افتتاحي قبل فترة الكشف (أُدخل عند تسجيل الحساب): الأسطر تُطابق
    /// كدخل افتتاحي في أول تسوية (منضبط — يُطابق الرصيد دائماً).
    /// </summary>
    public void ClearOpening(IReadOnlyList<(Guid JournalLineId, decimal Amount)> lines)
    {
        EnsureDraft();
        // Journal lines that are already matched are skipped rather than rejected, so repeating
        // the call adds only the new ones. Unlike ClearOffsetting there is no count or sum check,
        // and an empty list adds nothing.
        foreach (var l in lines.Where(l => _matches.All(m => m.JournalLineId != l.JournalLineId)))
            _matches.Add(new BankMatch(TenantId, Id, l.JournalLineId, null,
                MoneyMath.Round(l.Amount), BankMatchKind.Opening));
        Touch();
    }

    public void Unmatch(Guid journalLineId)
    {
        EnsureDraft();
        var match = _matches.FirstOrDefault(m => m.JournalLineId == journalLineId)
            ?? throw new DomainException("bank.match_not_found", "المطابقة غير موجودة.");
        // A Statement match is removed alone. For Offset or Opening, every match of that kind in
        // this reconciliation is removed, so unmatching one offset line also clears any other
        // offset pairs.
        if (match.Kind == BankMatchKind.Statement)
            _matches.Remove(match);
        else // إلغاء الحركة المتقابلة يلغى قيديها معاً
            _matches.RemoveAll(m => m.Kind == match.Kind);
        Touch();
    }

    /// <summary>ربط قيد تسويةٍ مُنشأ (رسوم/فوائد) بسطر الكشف.</summary>
    public void LinkCreatedEntry(Guid statementLineId, Guid entryId)
        => (_lines.FirstOrDefault(l => l.Id == statementLineId)
            ?? throw new DomainException("bank.line_not_found", "سطر الكشف غير موجود.")).LinkCreatedEntry(entryId);

    public void Complete(decimal bookBalance, decimal difference, Guid userId, DateTimeOffset now)
    {
        EnsureDraft();
        // Collects the LineNo of each statement line without a match, so the error can list them,
        // e.g. "3، 7".
        var unmatched = _lines.Where(l => !IsLineMatched(l.Id)).Select(l => l.LineNo).ToList();
        if (unmatched.Count > 0)
            throw new DomainException("bank.unmatched_lines",
                $"أسطر الكشف غير المطابقة: {string.Join("، ", unmatched)}. طابقها أو أنشئ لها قيداً.");
        // The difference is computed by the caller and must be exactly zero; no tolerance is
        // applied here.
        if (difference != 0)
            throw new DomainException("bank.difference",
                $"يوجد فرق {difference:N2} بين رصيد الدفاتر ورصيد الكشف المعدّل.");
        // The book balance is stored only here, as the figure recorded at completion.
        BookBalance = MoneyMath.Round(bookBalance);
        Status = ReconciliationStatus.Completed;
        CompletedAt = now; CompletedBy = userId;
        Touch();
    }
}
