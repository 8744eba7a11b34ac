/*
 * Manages employee records and monthly payroll runs for the current tenant, and turns a run's
 * approval, payment and cancellation into journal entries through AutoPostingService. Each public
 * method first demands a permission from current, then works only on data for current.TenantId. A
 * run is built by CreateRunAsync from active employees and edited with SetVariablesAsync,
 * SetGosiAsync and RemoveEmployeeAsync. ApproveAsync then posts the accrual, PayAsync posts the
 * payment against the payable account, and CancelAsync reverses the accrual of a Posted run.
 * Approval, payment and cancellation each run inside one ExecuteInTransactionAsync call, using the
 * ledger accounts that AccountsAsync resolves.
 */
using System.Globalization;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Payroll;

namespace Ralrotix.Application.Operations;

/// <summary>
/// شؤون الموظفين والرواتب. كل حركة مرتبات/تأمينات تُسجَّل
/// عبر محرّك القيود المركزي بفتيل متين ونوع JournalSource.Payroll —
/// إلغاء المسير (قبل الصرف) يعكس القيد؛ وصرفه قيد منفرد يخفّض الصافي
/// المستحق بحساب البنك/الصندوق. استحقاق دوري يقابل «الخصوم المتداولة».
/// </summary>
public sealed class PayrollService
{
    /// <summary>
    /// Ledger account ids for one posting: Expense takes gross pay and the employer's Gosi share,
    /// Payable holds net pay until PayAsync debits it, Gosi collects both Gosi shares, and Advances
    /// is credited with recovered advances.
    /// </summary>
    private sealed record PayrollAccounts(Guid Expense, Guid Payable, Guid Gosi, Guid Advances);

    /// <summary>
    /// Chart-of-accounts codes looked up per tenant by AccountsAsync. Only GosiPayable is created
    /// when missing; the other three must already exist, or posting fails with payroll.account.
    /// </summary>
    private const string SalariesExpense = "52";
    private const string SalariesPayable = "2105";
    private const string EmployeeAdvances = "110202";
    private const string GosiPayable = "2107";

    private readonly IDocumentRepository documents;
    private readonly IAccountRepository accounts;
    private readonly DocumentNumbering numbering;
    private readonly AutoPostingService posting;
    private readonly IUnitOfWork uow;
    private readonly AuditService audit;
    /// <summary>
    /// Supplies the tenant id, the user id for audit records, and the permission checks that every
    /// public method makes before touching data.
    /// </summary>
    private readonly ICurrentUser current;
    private readonly IClock clock;

    public PayrollService(
        IDocumentRepository documents, IAccountRepository accounts,
        DocumentNumbering numbering, AutoPostingService posting,
        IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
    {
        this.documents = documents;
        this.accounts = accounts;
        this.numbering = numbering;
        this.posting = posting;
        this.uow = uow;
        this.audit = audit;
        this.current = current;
        this.clock = clock;
    }

    // ===== الموظفون =====
    public async Task<IReadOnlyList<EmployeeView>> ListEmployeesAsync(bool includeInactive = false, CancellationToken ct = default)
    {
        current.Demand("payroll.view");
        // Gosi shares in the listing are computed by GosiRates for today's date on each call
        // rather than read from storage.
        var today = clock.Today;
        // Inactive employees are dropped unless includeInactive is true. Ordinal ordering sorts
        // codes from NextCode numerically only because they are zero-padded to the same width.
        return (await documents.ListEmployeesAsync(current.TenantId, ct))
            .Where(e => includeInactive || e.IsActive)
            .OrderBy(e => e.Code, StringComparer.Ordinal)
            .Select(e =>
            {
                var (empGosi, erGosi) = GosiRates.Compute(e.Gosi, e.BasicSalary, e.HousingAllowance, today);
                return new EmployeeView(e.Id, e.Code, e.Name, e.IdNumber, e.Nationality,
                    e.JobTitle, e.Department, e.HireDate, e.EndDate, e.BasicSalary, e.HousingAllowance,
                    e.TransportAllowance, e.OtherAllowance, e.FixedGross,
                    e.Gosi, e.PaymentMethod, e.Iban, e.BankName, e.Phone, e.IsActive,
                    e.Notes, empGosi, erGosi);
            }).ToList();
    }

    /// <summary>
    /// Updates the employee with this id, or creates one when id is null. The single Update call
    /// then copies every field of r in both cases, so an update overwrites all fields, not only the
    /// changed ones.
    /// </summary>
    public async Task<Guid> SaveEmployeeAsync(Guid? id, EmployeeInput r, CancellationToken ct = default)
    {
        current.Demand("payroll.manage");
        Employee e;
        if (id is { } existing)
        {
            e = await documents.GetEmployeeAsync(current.TenantId, existing, ct)
                ?? throw new NotFoundException("employee.not_found", "الموظف غير موجود.");
        }
        else
        {
            // The duplicate check runs only on create and covers every employee of the tenant,
            // inactive ones included. It ignores case, so e0001 collides with E0001.
            var all = await documents.ListEmployeesAsync(current.TenantId, ct);
            // A blank or whitespace code is generated by NextCode; a supplied code is trimmed
            // before the duplicate check.
            var code = string.IsNullOrWhiteSpace(r.Code)
                ? NextCode(all.Select(x => x.Code))
                : r.Code.Trim();
            if (all.Any(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ConflictException("employee.code", $"رقم الموظف {code} مستخدم.");
            }
            e = new Employee(current.TenantId, code);
            documents.Add(e);
        }
        e.Update(r.Name, r.IdNumber, r.Nationality, r.JobTitle, r.Department,
            r.HireDate, r.EndDate, r.BasicSalary, r.HousingAllowance, r.TransportAllowance, r.OtherAllowance,
            r.Gosi, r.PaymentMethod, r.Iban, r.BankName, r.Phone, r.Notes);
        // The action name depends on whether id was null, which lets the audit trail tell
        // creations from updates.
        await audit.WriteAsync(current.TenantId, current.UserId,
            id is null ? "employee.create" : "employee.update", "employee", e.Id, new { e.Code }, ct);
        await uow.SaveChangesAsync(ct);
        return e.Id;
    }

    /// <summary>
    /// Returns the largest numeric suffix among codes shaped as E followed by ASCII digits, plus
    /// one, padded to at least four digits. For example, E0007, E0012 and X5 give 12 and return
    /// E0013; with no matching code the result is E0001; E12345 gives E12346, since D4 only pads.
    /// Lowercase e is ignored, and a digit run beyond int range makes int.Parse throw.
    /// </summary>
    private static string NextCode(IEnumerable<string> codes)
    {
        var max = codes.Where(c => c.Length > 1 && c[0] == 'E' && c[1..].All(char.IsAsciiDigit))
            .Select(c => int.Parse(c[1..], CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        return $"E{max + 1:D4}";
    }

    public async Task SetEmployeeActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        current.Demand("payroll.manage");
        var e = await documents.GetEmployeeAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("employee.not_found", "الموظف غير موجود.");
        e.SetActive(active);
        await audit.WriteAsync(current.TenantId, current.UserId,
            active ? "employee.activate" : "employee.deactivate", "employee", e.Id, new { e.Code }, ct);
        await uow.SaveChangesAsync(ct);
    }

    // ===== مسيرات الرواتب =====
    public async Task<IReadOnlyList<PayrollRunSummary>> ListRunsAsync(CancellationToken ct = default)
    {
        current.Demand("payroll.view");
        // Newest period first. Several runs for the same month, such as a cancelled one and its
        // replacement, are ordered newest-created first.
        return (await documents.ListPayrollRunsAsync(current.TenantId, ct))
            .OrderByDescending(r => r.PeriodStart).ThenByDescending(r => r.CreatedAt)
            .Select(r => new PayrollRunSummary(r.Id, r.Number, r.PeriodStart.Year, r.PeriodStart.Month,
                r.Status, r.Lines.Count, r.TotalGross, r.TotalNet, r.PaidOn)).ToList();
    }

    /// <summary>يُنشئ مسودة شهر بجميع الموظفين النشطين المستحقين.</summary>
    public async Task<Guid> CreateRunAsync(int year, int month, CancellationToken ct = default)
    {
        current.Demand("payroll.manage");
        if (await documents.ListPayrollRunsAsync(current.TenantId, ct) is var runs
            && runs.FirstOrDefault(r => r.PeriodStart.Year == year && r.PeriodStart.Month == month
                && r.Status != PayrollStatus.Cancelled) is { } dupe)
        {
            throw new ConflictException("payroll.exists", $"يوجد مسير لهذا الشهر ({dupe.Number}).");
        }
        // The end is the first day plus one month minus one day, so month 2 of a leap year ends on
        // day 29. An invalid month makes the DateOnly constructor throw before any number is
        // drawn.
        var start = new DateOnly(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        // The run number uses the PR prefix and is drawn for the period's last day.
        var number = await numbering.NextAsync(current.TenantId, "PR", end, ct);
        var run = new PayrollRun(current.TenantId, number, year, month, current.UserId, clock.UtcNow);
        foreach (var e in (await documents.ListEmployeesAsync(current.TenantId, ct))
            .Where(e => e.IsActive).OrderBy(e => e.Code, StringComparer.Ordinal))
        {
            run.AddEmployee(e);
        }
        // Lines are counted after AddEmployee, so this check reflects what the run actually
        // accepted, not the number of active employees.
        if (run.Lines.Count == 0)
        {
            throw new ValidationException("payroll.no_employees", "لا يوجد موظفون نشطون مستحقون في هذا الشهر.");
        }
        documents.Add(run);
        await audit.WriteAsync(current.TenantId, current.UserId, "payroll.create", "payroll_run",
            run.Id, new { number, year, month, run.Lines.Count }, ct);
        await uow.SaveChangesAsync(ct);
        return run.Id;
    }

    public async Task<PayrollRunView> GetRunAsync(Guid id, CancellationToken ct = default)
    {
        current.Demand("payroll.view");
        return View(await LoadAsync(id, ct));
    }

    /// <summary>
    /// Loads a run by id for the current tenant, or throws NotFoundException when the repository
    /// returns null.
    /// </summary>
    private async Task<PayrollRun> LoadAsync(Guid id, CancellationToken ct)
        => await documents.GetPayrollRunAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("payroll.not_found", "المسير غير موجود.");

    /// <summary>
    /// Total deductions are summed here from each line's TotalDeductions, while gross, Gosi and net
    /// totals come straight from the run.
    /// </summary>
    private static PayrollRunView View(PayrollRun r)
        => new(r.Id, r.Number, r.PeriodStart.Year, r.PeriodStart.Month, r.Status, r.PaidOn,
            r.TotalGross, r.Lines.Sum(l => l.TotalDeductions), r.TotalGosiEmployee, r.TotalGosiEmployer, r.TotalNet,
            r.Lines.Select(l => new PayrollLineView(l.EmployeeId, l.EmployeeCode, l.EmployeeName, l.Days,
                l.Basic, l.Housing, l.Transport, l.OtherAllowance, l.Overtime, l.Bonus, l.Gross,
                l.AbsenceDeduction, l.AdvanceDeduction, l.OtherDeduction, l.GosiEmployee, l.GosiEmployer, l.Net,
                l.PaymentMethod, l.Iban, l.Notes)).ToList());

    /// <summary>حفظ متغيرات الأوراق (إضافي/مكافأة/خصومات) لموظفين؛ يُعاد الاحتساب.</summary>
    public async Task<PayrollRunView> SetVariablesAsync(Guid runId, IReadOnlyList<PayrollVariablesInput> inputs, CancellationToken ct = default)
    {
        current.Demand("payroll.manage");
        var run = await LoadAsync(runId, ct);
        foreach (var i in inputs)
        {
            run.SetVariables(i.EmployeeId, i.Overtime, i.Bonus, i.AbsenceDeduction, i.AdvanceDeduction, i.OtherDeduction, i.Notes);
        }
        await audit.WriteAsync(current.TenantId, current.UserId, "payroll.update", "payroll_run",
            run.Id, new { run.Number, inputs.Count }, ct);
        await uow.SaveChangesAsync(ct);
        return View(run);
    }

    /// <summary>تأمينات يدوية لموظف (تجاوز الحاسبة).</summary>
    public async Task<PayrollRunView> SetGosiAsync(Guid runId, Guid employeeId, decimal employee, decimal employer, CancellationToken ct = default)
    {
        current.Demand("payroll.manage");
        var run = await LoadAsync(runId, ct);
        run.SetGosi(employeeId, employee, employer);
        await audit.WriteAsync(current.TenantId, current.UserId, "payroll.gosi_override", "payroll_run",
            run.Id, new { run.Number, employeeId }, ct);
        await uow.SaveChangesAsync(ct);
        return View(run);
    }

    public async Task<PayrollRunView> RemoveEmployeeAsync(Guid runId, Guid employeeId, CancellationToken ct = default)
    {
        current.Demand("payroll.manage");
        var run = await LoadAsync(runId, ct);
        run.RemoveEmployee(employeeId);
        await uow.SaveChangesAsync(ct);
        return View(run);
    }

    /// <summary>اعتماد المسودة وتسجيل الاستحقاق محاسبياً.</summary>
    public Task<PayrollRunView> ApproveAsync(Guid runId, CancellationToken ct = default)
    {
        // The permission is checked before the transaction opens. Loading, posting, marking and
        // saving then share transaction t, so a failure anywhere leaves the run in its draft
        // state.
        current.Demand("payroll.approve");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var run = await LoadAsync(runId, t);
            // Any status other than Draft is rejected, including Cancelled, even though the
            // message only speaks of prior approval.
            if (run.Status != PayrollStatus.Draft)
            {
                throw new DomainException("payroll.not_draft", $"المسير {run.Number} معتمد مسبقاً.");
            }
            var acc = await AccountsAsync(t);
            // Formatting with the invariant culture keeps the period text Gregorian with Western
            // digits, whatever the thread culture is.
            var period = run.PeriodStart.ToString("yyyy/MM", CultureInfo.InvariantCulture);
            var narration = $"رواتب شهر {period} — {run.Number}";
            var gross = run.TotalGross;
            var employerGosi = run.TotalGosiEmployer;
            var gosiTotal = run.TotalGosiEmployee + employerGosi;
            // قيد الاستحقاق: مدين المصروف بالإجمالي، ودائن الخصوم بالصافي،
            // ودائن مجمّع التأمينات بالاستقطاع، وحصة المنشأة دائنة أيضاً.
            var lines = new List<AccountPostingLine>
            {
                new(acc.Expense, gross, 0m, $"إجمالي رواتب {period}"),
                new(acc.Payable, 0m, run.TotalNet, $"صافي رواتب مستحقة {period}"),
            };
            // Worked example: with an employer share of 1,100 and an employee share of 900,
            // Expense gets a second debit of 1,100 and the Gosi account one credit of 2,000. Any
            // zero total adds no line.
            if (employerGosi > 0m)
            {
                lines.Add(new(acc.Expense, employerGosi, 0m, $"حصة المنشأة في التأمينات {period}"));
            }
            if (gosiTotal > 0m)
            {
                lines.Add(new(acc.Gosi, 0m, gosiTotal, $"التأمينات الاجتماعية المستحقة {period}"));
            }
            // Recovered advances credit the advances account, lowering what employees owe, instead
            // of lowering the expense.
            if (run.TotalAdvances > 0m)
            {
                lines.Add(new(acc.Advances, 0m, run.TotalAdvances, $"استرداد سلف الموظفين {period}"));
            }
            if (run.TotalOtherDeductions > 0m)
            {
                // الغياب والجزاءات تخفض المصروف.
                lines.Add(new(acc.Expense, 0m, run.TotalOtherDeductions, $"خصومات الغياب والجزاءات {period}"));
            }
            // Both dates are the period end. The key payroll:{run.Id} differs from PayAsync's
            // payroll-pay:{run.Id}, so the accrual and payment entries of one run carry separate
            // keys.
            var result = await posting.PostAsync(new AutoPostingRequest(
                JournalSource.Payroll, run.Id, run.Number, run.PeriodEnd, run.PeriodEnd,
                narration, [], $"payroll:{run.Id}", null, lines), t);
            // The entry id is kept on the run so that CancelAsync can reverse this entry later.
            run.MarkPosted(result.EntryId);
            await audit.WriteAsync(current.TenantId, current.UserId, "payroll.approve", "payroll_run",
                run.Id, new { run.Number, gross, run.TotalNet, gosi = gosiTotal, run.Lines.Count }, t);
            await uow.SaveChangesAsync(t);
            return View(run);
        }, ct);
    }

    /// <summary>
    /// صرف المسير: قيد منفرد مدين «مرتبات مستحقة» بصافي التحويل، ودائن
    /// البنك للموظفين المحوّلين ودائن الصندوق لمن يُصرف له نقداً.
    /// </summary>
    public Task<PayrollRunView> PayAsync(Guid runId, DateOnly date, Guid bankAccountId, Guid? cashAccountId, CancellationToken ct = default)
    {
        // Paying needs both the payroll approval and treasury payment permissions, and all later
        // steps share one transaction.
        current.DemandAll("payroll.approve", "treasury.payment");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var run = await LoadAsync(runId, t);
            // Any date from the period's first day onward is accepted, including days inside the
            // period itself.
            if (date < run.PeriodStart)
            {
                throw new ValidationException("payroll.pay_date", "تاريخ الصرف يسبق شهر المسير.");
            }
            var acc = await AccountsAsync(t);
            // Net amounts are split by each line's PaymentMethod. Worked example: bank lines of
            // 4,000 and 3,000 and a cash line of 1,500 give bankNet 7,000 and cashNet 1,500.
            var bankNet = run.Lines.Where(l => l.PaymentMethod == SalaryPayment.Bank).Sum(l => l.Net);
            var cashNet = run.Lines.Where(l => l.PaymentMethod == SalaryPayment.Cash).Sum(l => l.Net);
            var treasury = await TreasuryIdsAsync(t);
            // Each account is checked only when its side has a positive total. An all-cash run
            // needs no valid bankAccountId, and cashAccountId may be null when no line is paid in
            // cash.
            if (bankNet > 0m && !treasury.Contains(bankAccountId))
            {
                throw new ValidationException("payroll.bank", "اختر حساب البنك للتحويل.");
            }
            if (cashNet > 0m && (cashAccountId is not { } cash || !treasury.Contains(cash)))
            {
                throw new ValidationException("payroll.cash", "يوجد موظفون يُصرف لهم نقداً: اختر الصندوق.");
            }
            var narration = $"صرف رواتب {run.PeriodStart.ToString("yyyy/MM", CultureInfo.InvariantCulture)} — {run.Number}";
            var lines = new List<AccountPostingLine>
            {
                new(acc.Payable, run.TotalNet, 0m, narration),
            };
            if (bankNet > 0m)
            {
                lines.Add(new(bankAccountId, 0m, bankNet, narration + " (تحويل بنكي)"));
            }
            if (cashNet > 0m)
            {
                // The ! holds because the check above throws unless cashAccountId has a value
                // whenever cashNet is positive.
                lines.Add(new(cashAccountId!.Value, 0m, cashNet, narration + " (نقداً)"));
            }
            // Unlike approval, the payment entry is dated on the chosen pay date, not the period
            // end.
            var result = await posting.PostAsync(new AutoPostingRequest(
                JournalSource.Payroll, run.Id, run.Number, date, date,
                narration, [], $"payroll-pay:{run.Id}", null, lines), t);
            // MarkPaid stores both the entry id and the date, which ListRunsAsync shows as PaidOn.
            run.MarkPaid(result.EntryId, date);
            await audit.WriteAsync(current.TenantId, current.UserId, "payroll.pay", "payroll_run",
                run.Id, new { run.Number, bankNet, cashNet, date }, t);
            await uow.SaveChangesAsync(t);
            return View(run);
        }, ct);
    }

    public Task CancelAsync(Guid runId, CancellationToken ct = default)
    {
        current.Demand("payroll.approve");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var run = await LoadAsync(runId, t);
            Guid? reversal = null;
            // Only a Posted run with a stored entry gets a reversal, dated at the period end.
            // Otherwise Cancel receives null, as for a draft that never produced an entry.
            if (run.Status == PayrollStatus.Posted && run.JournalEntryId is { } je)
            {
                var rev = await posting.ReverseSystemEntryAsync(je, run.PeriodEnd,
                    "إلغاء مسير الرواتب " + run.Number, t);
                reversal = rev.EntryId;
            }
            run.Cancel(reversal);
            await audit.WriteAsync(current.TenantId, current.UserId, "payroll.cancel", "payroll_run",
                run.Id, new { run.Number }, t);
            await uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }

    /// <summary>ملف التحويل البنكي للمسير.</summary>
    public static readonly string[] BankFileHeaders =
        ["رقم الموظف", "الاسم", "رقم الهوية/الإقامة", "الآيبان", "البنك",
         "الأساسي", "السكن", "بدلات وإضافات أخرى", "الخصومات", "الصافي"];

    /// <summary>
    /// Builds one row per bank-paid line with a positive net, in BankFileHeaders column order.
    /// Transport, other allowance, overtime and bonus are merged into one column, so 300, 200, 150
    /// and 0 become 650. The ID number and bank name come from the current employee record, and are
    /// null if none matches the line's EmployeeId. Code, name and IBAN come from the line itself.
    /// </summary>
    public async Task<IReadOnlyList<object?[]>> BankFileRowsAsync(Guid runId, CancellationToken ct = default)
    {
        current.Demand("payroll.view");
        var run = await LoadAsync(runId, ct);
        var employees = (await documents.ListEmployeesAsync(current.TenantId, ct)).ToDictionary(e => e.Id);
        return run.Lines.Where(l => l.PaymentMethod == SalaryPayment.Bank && l.Net > 0m)
            .Select(l => (object?[])
            [
                l.EmployeeCode, l.EmployeeName,
                employees.GetValueOrDefault(l.EmployeeId)?.IdNumber,
                l.Iban, employees.GetValueOrDefault(l.EmployeeId)?.BankName,
                l.Basic, l.Housing, l.Transport + l.OtherAllowance + l.Overtime + l.Bonus,
                l.TotalDeductions, l.Net,
            ]).ToList();
    }

    // ===== حسابات الرواتب =====
    private async Task<PayrollAccounts> AccountsAsync(CancellationToken ct)
    {
        // حساب التأمينات المستحقة ينشأ عند الحاجة تحت الخصوم المتداولة.
        var gosi = await accounts.GetByCodeAsync(current.TenantId, GosiPayable, ct);
        // A missing Gosi account is created under account code 21, copying that parent's Type, and
        // saved before the other accounts are resolved. If account 21 is also missing, the call
        // throws payroll.account.
        if (gosi is null)
        {
            var parent = await accounts.GetByCodeAsync(current.TenantId, "21", ct)
                ?? throw new ValidationException("payroll.account", "لا يوجد حساب «الخصوم المتداولة» (21) لإنشاء حساب التأمينات المستحقة.");
            gosi = new Account(current.TenantId, GosiPayable, "التأمينات الاجتماعية المستحقة",
                "GOSI Payable", parent.Type, parent, true, false);
            accounts.Add(gosi);
            await uow.SaveChangesAsync(ct);
        }
        // The three other accounts must already exist. A missing one throws payroll.account,
        // naming its code and label.
        return new PayrollAccounts(
            await ByCode(SalariesExpense, "مرتبات وأجور"),
            await ByCode(SalariesPayable, "مرتبات مستحقة"),
            gosi.Id,
            await ByCode(EmployeeAdvances, "سلف الموظفين"));

        async Task<Guid> ByCode(string code, string label)
            => await accounts.GetByCodeAsync(current.TenantId, code, ct) is { } a
                ? a.Id
                : throw new ValidationException("payroll.account", $"الحساب {code} ({label}) غير موجود في دليل الحسابات.");
    }

    /// <summary>
    /// Collects the account ids PayAsync accepts as payment sources: the Cash and Bank role
    /// mappings when present, plus the ledger account of every active bank account. The set removes
    /// duplicates, for example a mapped bank account that is also listed as a bank account.
    /// </summary>
    private async Task<HashSet<Guid>> TreasuryIdsAsync(CancellationToken ct)
    {
        var mappings = await accounts.GetMappingsAsync(current.TenantId, ct);
        var set = new HashSet<Guid>();
        if (mappings.TryGetValue(AccountRole.Cash, out var cash))
        {
            set.Add(cash);
        }
        if (mappings.TryGetValue(AccountRole.Bank, out var bank))
        {
            set.Add(bank);
        }
        foreach (var ba in (await documents.ListBankAccountsAsync(current.TenantId, ct)).Where(x => x.IsActive))
        {
            set.Add(ba.AccountId);
        }
        return set;
    }
}
