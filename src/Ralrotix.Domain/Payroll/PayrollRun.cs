/*
 * Holds one calendar month's payroll: one line per eligible employee, with totals summed from the
 * lines on every read. Lines can be added, changed or removed only while the run is Draft.
 * MarkPosted moves a non-empty draft to Posted and records the journal entry. MarkPaid requires
 * Posted. Cancel works from Draft or Posted and stores an optional reversal entry, but is refused
 * once the run is Paid or already Cancelled.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Payroll;

/// <summary>
/// مسيّر الرواتب — الأساس الوحيد لقيود الرواتب.
/// دورة مغلقة مثل السنة المالية: draft → posted → paid، أو cancelled.
/// الإلغاء متاح قبل الصرف.
/// </summary>
public sealed class PayrollRun : TenantEntity
{
    public string Number { get; private set; } = null!;
    public DateOnly PeriodStart { get; private set; }
    public DateOnly PeriodEnd { get; private set; }
    public PayrollStatus Status { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public Guid? PaymentEntryId { get; private set; }
    public Guid? ReversalEntryId { get; private set; }
    public DateOnly? PaidOn { get; private set; }
    public string? Notes { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedBy { get; private set; }

    private readonly List<PayrollLine> _lines = [];
    /// <summary>
    /// Each read returns a new list ordered by employee code with ordinal comparison.
    /// </summary>
    public IReadOnlyList<PayrollLine> Lines => [.. _lines.OrderBy(l => l.EmployeeCode, StringComparer.Ordinal)];

    public decimal TotalGross => _lines.Sum(l => l.Gross);
    public decimal TotalNet => _lines.Sum(l => l.Net);
    public decimal TotalGosiEmployee => _lines.Sum(l => l.GosiEmployee);
    public decimal TotalGosiEmployer => _lines.Sum(l => l.GosiEmployer);
    public decimal TotalAdvances => _lines.Sum(l => l.AdvanceDeduction);
    /// <summary>
    /// Absence and other deductions are reported together. Advances are totalled separately.
    /// </summary>
    public decimal TotalOtherDeductions => _lines.Sum(l => l.AbsenceDeduction + l.OtherDeduction);

    private PayrollRun() { }

    public PayrollRun(Guid tenantId, string number, int year, int month,
        Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // Only the month is checked here. An out-of-range year makes the DateOnly constructor
        // throw ArgumentOutOfRangeException.
        if (month is < 1 or > 12) throw new DomainException("payroll.month", "الشهر غير صالح.");
        Number = Guard.Required(number, "رقم المسير", 30);
        PeriodStart = new DateOnly(year, month, 1);
        // The period ends on the day before the next month's first day. For month 4, that gives
        // the 1st to the 30th.
        PeriodEnd = PeriodStart.AddMonths(1).AddDays(-1);
        Status = PayrollStatus.Draft;
        CreatedAt = now; CreatedBy = createdBy;
    }

    private void EnsureDraft()
    {
        if (Status != PayrollStatus.Draft)
            throw new DomainException("payroll.not_draft", $"المسير {Number} معتمد ولا يُعدَّل.");
    }

    public void AddEmployee(Employee e)
    {
        EnsureDraft();
        // Adding an employee who already has a line is silently ignored rather than treated as an
        // error.
        if (_lines.Any(l => l.EmployeeId == e.Id)) return;
        var days = e.EligibleDays(PeriodStart);
        if (days == 0) return; // لم يكن في خدمة في هذه الفترة
        _lines.Add(new PayrollLine(TenantId, Id, e, days, PeriodEnd));
        Touch();
    }

    public void SetVariables(Guid employeeId, decimal overtime, decimal bonus, decimal absence,
        decimal advance, decimal other, string? notes)
    {
        EnsureDraft();
        Line(employeeId).SetVariables(overtime, bonus, absence, advance, other, notes);
        Touch();
    }

    public void SetGosi(Guid employeeId, decimal employee, decimal employer)
    {
        EnsureDraft();
        Line(employeeId).SetGosi(employee, employer);
        Touch();
    }

    /// <summary>
    /// The removed line is returned to the caller. An employee not in the run makes Line throw.
    /// </summary>
    public PayrollLine RemoveEmployee(Guid employeeId)
    {
        EnsureDraft();
        var line = Line(employeeId);
        _lines.Remove(line);
        Touch();
        return line;
    }

    /// <summary>
    /// A missing employee throws rather than returning null, so every caller can rely on getting a
    /// line.
    /// </summary>
    private PayrollLine Line(Guid employeeId) =>
        _lines.FirstOrDefault(l => l.EmployeeId == employeeId)
        ?? throw new DomainException("payroll.line", "الموظف غير موجود في المسير.");

    public void MarkPosted(Guid entryId)
    {
        EnsureDraft();
        // A draft with no lines cannot be posted.
        if (_lines.Count == 0) throw new DomainException("payroll.empty", "المسير فارغ.");
        Status = PayrollStatus.Posted; JournalEntryId = entryId; Touch();
    }

    public void MarkPaid(Guid entryId, DateOnly date)
    {
        // Only a Posted run can be paid, so a draft or an already paid run is rejected.
        if (Status != PayrollStatus.Posted)
            throw new DomainException("payroll.not_posted", "اعتمد المسير قبل صرفه، أو أنه مصروف مسبقاً.");
        Status = PayrollStatus.Paid; PaymentEntryId = entryId; PaidOn = date; Touch();
    }

    public void Cancel(Guid? reversalEntryId)
    {
        // Draft and Posted runs can be cancelled. reversalEntryId may be null.
        if (Status == PayrollStatus.Paid)
            throw new DomainException("payroll.paid", "المسير مصروف؛ لا يُلغى (اعكس قيد الصرف يدوياً عند الضرورة).");
        if (Status == PayrollStatus.Cancelled)
            throw new DomainException("payroll.cancelled", "المسير ملغى مسبقاً.");
        Status = PayrollStatus.Cancelled; ReversalEntryId = reversalEntryId; Touch();
    }
}
