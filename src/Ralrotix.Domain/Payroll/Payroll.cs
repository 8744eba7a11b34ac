/*
 * Holds the payroll domain rules. GosiRates works out the employee and employer social-insurance
 * shares from basic plus housing, capped at a maximum wage. Employee checks and stores the fixed
 * pay on the card, and EligibleDays counts the payable days in a month, treating each month as 30
 * days. A PayrollLine copies the card when it is built: it prorates the fixed pay by days/30 and
 * computes insurance from the full, unprorated wage. SetVariables and SetGosi then change the
 * line, and both reject any result with a negative net.
 */
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Banking;

namespace Ralrotix.Domain.Payroll;

/// <summary>
/// Update refuses Bank when the normalized IBAN is null.
/// </summary>
public enum SalaryPayment
{
    /// <summary>تحويل بنكي — يتطلب آيبان الموظف.</summary>
    Bank = 1,

    /// <summary>نقداً.</summary>
    Cash = 2
}

/// <summary>
/// Exempt is 0, which is the enum's default value. Compute returns (0, 0) for Exempt and for any
/// value it does not list. Update rejects values that are not defined.
/// </summary>
public enum GosiScheme
{
    /// <summary>سعودي على النظام القديم: 9.75% حصة الموظف و11.75% حصة المنشأة.</summary>
    SaudiExisting = 1,

    /// <summary>سعودي على النظام الجديد: حصة تتدرّج + ساند 0.75% على الموظف، والمنشأة مثلها + 2% مخاطر.</summary>
    SaudiNew = 2,

    /// <summary>غير سعودي: المنشأة 2% فقط، لا اقتطاع عن الموظف.</summary>
    NonSaudi = 3,

    /// <summary>غير خاضع.</summary>
    Exempt = 0
}

public static class GosiRates
{
    /// <summary>سقف الأجر الخاضع: 45,000 ريال.</summary>
    public const decimal MaxWage = 45000m;
    /// <summary>ساند — 0.75% من الموظف والمنشأة.</summary>
    public const decimal Saned = 0.0075m;
    /// <summary>مخاطر العمل — 2% للنظام الجديد.</summary>
    public const decimal Hazards = 0.02m;
    /// <summary>حصة الموظف في النظام القديم — 9%.</summary>
    public const decimal ExistingAnnuity = 0.09m;

    /// <summary>
    /// حصة الموظف في النظام الجديد تتدرّج: 9% حتى 3/7/2025 ثم +0.5% كل سنة إلى 11% (3/7/2028 وما بعده).
    /// </summary>
    public static decimal NewSchemeAnnuity(DateOnly periodEnd)
    {
        // Counts how many 3 July thresholds from 2025 to 2028 the period end has reached; the
        // thresholds are inclusive.
        var steps = 0;
        for (var y = 2025; y <= 2028; y++)
        {
            if (periodEnd >= new DateOnly(y, 7, 3)) steps++;
        }
        // 2026-07-31 reaches the 2025 and 2026 thresholds, so steps is 2 and the rate is 0.10. Any
        // date before 2025-07-03 gives 0.09. Any date from 2028-07-03 on gives 0.11.
        return 0.09m + 0.005m * steps;
    }

    /// <summary>
    /// استحقاقات التأمينات للموظف والمنشأة على الأجر الخاضع (أساسي + سكن) دون أن يتجاوز سقف الأجر.
    /// </summary>
    public static (decimal Employee, decimal Employer) Compute(GosiScheme scheme, decimal basic, decimal housing,
        DateOnly periodEnd)
    {
        // A negative sum becomes 0 and anything above MaxWage is capped. For example, basic 40000
        // plus housing 10000 gives 45000.
        var wage = Math.Min(Math.Max(0, basic + housing), MaxWage);
        // With a 45000 wage, SaudiNew in August 2026 gives 45000 × 0.1075 = 4837.50 for the
        // employee and 45000 × 0.1275 = 5737.50 for the employer. NonSaudi charges only the
        // employer, at the hazards rate.
        return scheme switch
        {
            GosiScheme.SaudiExisting => (MoneyMath.Round(wage * 0.0975m), MoneyMath.Round(wage * 0.1175m)),
            GosiScheme.SaudiNew =>
                (MoneyMath.Round(wage * (NewSchemeAnnuity(periodEnd) + Saned)),
                 MoneyMath.Round(wage * (NewSchemeAnnuity(periodEnd) + Saned + Hazards))),
            GosiScheme.NonSaudi => (0m, MoneyMath.Round(wage * Hazards)),
            _ => (0m, 0m)
        };
    }
}

/// <summary>
/// بطاقة موظف — مرجع الرواتب. الراتب الأساسي والبدلات ثابتة في البطاقة، والمتغيّرات (إضافي وخصم غياب وخصومات
/// أخرى) تُدخل على الدورة. الراتب الأساسي والسكن يحدّدان التأمينات.
/// </summary>
public sealed class Employee : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public string? IdNumber { get; private set; }
    public string? Nationality { get; private set; }
    public string? JobTitle { get; private set; }
    public string? Department { get; private set; }
    public DateOnly HireDate { get; private set; }
    public DateOnly? EndDate { get; private set; }
    public decimal BasicSalary { get; private set; }
    public decimal HousingAllowance { get; private set; }
    public decimal TransportAllowance { get; private set; }
    public decimal OtherAllowance { get; private set; }
    public GosiScheme Gosi { get; private set; }
    public SalaryPayment PaymentMethod { get; private set; }
    public string? Iban { get; private set; }
    public string? BankName { get; private set; }
    public string? Phone { get; private set; }
    public bool IsActive { get; private set; } = true;
    public string? Notes { get; private set; }

    /// <summary>
    /// Covers only the four fixed components on the card. Overtime, bonus and deductions are
    /// entered on the payroll line instead.
    /// </summary>
    public decimal FixedGross => BasicSalary + HousingAllowance + TransportAllowance + OtherAllowance;

    private Employee() { }

    /// <summary>
    /// Only Code is set here. Name stays unset until Update runs, and IsActive starts as true.
    /// </summary>
    public Employee(Guid tenantId, string code) : base(tenantId)
    {
        Code = Guard.Required(code, "رقم الموظف", 30);
    }

    public void Update(string name, string? idNumber, string? nationality, string? jobTitle, string? department,
        DateOnly hireDate, DateOnly? endDate, decimal basic, decimal housing, decimal transport, decimal other,
        GosiScheme gosi, SalaryPayment payment, string? iban, string? bankName, string? phone, string? notes)
    {
        // All the checks up to the IBAN run before any field is assigned, so a call rejected at
        // these checks leaves the card unchanged.
        if (basic <= 0)
        {
            throw new DomainException("employee.basic", "الراتب الأساسي يجب أن يكون أكبر من صفر.");
        }
        if (housing < 0 || transport < 0 || other < 0)
        {
            throw new DomainException("employee.allowance", "البدلات لا تكون سالبة.");
        }
        // An end date equal to the hire date is allowed.
        if (endDate.HasValue && endDate < hireDate)
        {
            throw new DomainException("employee.end", "تاريخ انتهاء الخدمة يسبق تاريخ المباشرة.");
        }
        if (!Enum.IsDefined(gosi))
        {
            throw new DomainException("employee.gosi", "نظام التأمينات غير صالح.");
        }

        // The normalized IBAN is stored even for cash payment. Only Bank requires that it is not
        // null.
        var normalizedIban = BankAccount.NormalizeIban(iban);
        if (payment == SalaryPayment.Bank && normalizedIban is null)
        {
            throw new DomainException("employee.iban", "الصرف البنكي يتطلب آيبان الموظف.");
        }

        Name = Guard.Required(name, "اسم الموظف", 200);
        IdNumber = Guard.Optional(idNumber?.Trim(), "رقم الهوية/الإقامة", 20);
        Nationality = Guard.Optional(nationality?.Trim(), "الجنسية", 60);
        JobTitle = Guard.Optional(jobTitle?.Trim(), "المسمى الوظيفي", 100);
        Department = Guard.Optional(department?.Trim(), "القسم", 100);
        HireDate = hireDate;
        EndDate = endDate;
        // The positive check runs on the raw value, and the stored amounts are rounded.
        BasicSalary = MoneyMath.Round(basic);
        HousingAllowance = MoneyMath.Round(housing);
        TransportAllowance = MoneyMath.Round(transport);
        OtherAllowance = MoneyMath.Round(other);
        Gosi = gosi;
        PaymentMethod = payment;
        Iban = normalizedIban;
        BankName = Guard.Optional(bankName?.Trim(), "البنك", 100);
        Phone = Guard.Optional(phone?.Trim(), "الجوال", 30);
        Notes = Guard.Optional(notes?.Trim(), "الملاحظات", 500);
        Touch();
    }

    /// <summary>
    /// Not tied to EndDate: an employee can be inactive with no end date, or active after it.
    /// </summary>
    public void SetActive(bool active)
    {
        IsActive = active;
        Touch();
    }

    /// <summary>
    /// أيام الاستحقاق في شهر الدورة: من المباشرة حتى انتهاء الخدمة، والشهر 30 يوماً لا أيام التقويم الفعلية.
    /// </summary>
    public int EligibleDays(DateOnly monthStart)
    {
        // monthEnd is the last calendar day of the month. It is used only to decide whether hiring
        // or leaving falls inside the month.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        if (HireDate > monthEnd || (EndDate.HasValue && EndDate < monthStart))
        {
            return 0;
        }

        // first is 1 when the hire date is on or before monthStart. last is 30 unless the end date
        // falls before the calendar month end.
        var first = HireDate > monthStart ? HireDate.Day : 1;
        var last = EndDate.HasValue && EndDate < monthEnd ? EndDate.Value.Day : 30;
        // Hired on 10 February with no end date: 30 − 10 + 1 = 21 days. Hired on the 31st of a
        // 31-day month: 30 − 31 + 1 is clamped to 0.
        return Math.Clamp(Math.Min(last, 30) - first + 1, 0, 30);
    }
}

/// <summary>
/// سطر راتب داخل الدورة — لقطة من بطاقة الموظف (الأيام والبدلات الثابتة والتأمينات) مع المتغيّرات والاقتطاعات؛
/// تعديل البطاقة بعد الدورة لا يمسّ السطر.
/// </summary>
public sealed class PayrollLine : TenantEntity
{
    public Guid RunId { get; private set; }
    public Guid EmployeeId { get; private set; }
    public string EmployeeCode { get; private set; } = null!;
    public string EmployeeName { get; private set; } = null!;
    public int Days { get; private set; }
    public decimal Basic { get; private set; }
    public decimal Housing { get; private set; }
    public decimal Transport { get; private set; }
    public decimal OtherAllowance { get; private set; }
    public decimal Overtime { get; private set; }
    public decimal Bonus { get; private set; }
    public decimal AbsenceDeduction { get; private set; }
    public decimal AdvanceDeduction { get; private set; }
    public decimal OtherDeduction { get; private set; }
    /// <summary>
    /// Only the employee share counts toward TotalDeductions. The employer share never changes Net.
    /// </summary>
    public decimal GosiEmployee { get; private set; }
    public decimal GosiEmployer { get; private set; }
    public GosiScheme Gosi { get; private set; }
    public SalaryPayment PaymentMethod { get; private set; }
    public string? Iban { get; private set; }
    public string? Notes { get; private set; }

    public decimal Gross => Basic + Housing + Transport + OtherAllowance + Overtime + Bonus;
    public decimal TotalDeductions => AbsenceDeduction + AdvanceDeduction + OtherDeduction + GosiEmployee;
    /// <summary>
    /// Can go negative only through the snapshot values, because SetVariables and SetGosi both
    /// check Net after storing their values.
    /// </summary>
    public decimal Net => Gross - TotalDeductions;

    private PayrollLine() { }

    /// <summary>
    /// Copies the card's values at build time, so later changes to the card do not reach the line.
    /// The variable amounts start at zero until SetVariables is called.
    /// </summary>
    internal PayrollLine(Guid tenantId, Guid runId, Employee e, int days, DateOnly periodEnd) : base(tenantId)
    {
        RunId = runId;
        EmployeeId = e.Id;
        EmployeeCode = e.Code;
        EmployeeName = e.Name;
        Days = days;
        Basic = Fixed(e.BasicSalary, days);
        Housing = Fixed(e.HousingAllowance, days);
        Transport = Fixed(e.TransportAllowance, days);
        OtherAllowance = Fixed(e.OtherAllowance, days);
        Gosi = e.Gosi;
        PaymentMethod = e.PaymentMethod;
        Iban = e.Iban;
        // Uses the full basic and housing, not the prorated amounts. For example, basic 6000 and
        // housing 1500 for 15 days gives Basic 3000 and Housing 750. Under SaudiExisting the
        // insurance is still 7500 × 0.0975 = 731.25 for the employee and 881.25 for the employer.
        var (employeeShare, employerShare) = GosiRates.Compute(e.Gosi, e.BasicSalary, e.HousingAllowance, periodEnd);
        GosiEmployee = employeeShare;
        GosiEmployer = employerShare;
    }

    /// <summary>
    /// Used for all four fixed components. For example, 6000 × 21 / 30 = 4200.
    /// </summary>
    private static decimal Fixed(decimal basic, int days) => MoneyMath.Round(basic * days / 30m);

    /// <summary>
    /// Replaces all five variable amounts and the notes together. Net is checked after they are
    /// stored, using the new values together with the current GOSI.
    /// </summary>
    internal void SetVariables(decimal overtime, decimal bonus, decimal absence, decimal advance, decimal other,
        string? notes)
    {
        if (overtime < 0 || bonus < 0 || absence < 0 || advance < 0 || other < 0)
        {
            throw new DomainException("payroll.negative", "الإضافات والخصومات لا تكون سالبة.");
        }

        Overtime = MoneyMath.Round(overtime);
        Bonus = MoneyMath.Round(bonus);
        AbsenceDeduction = MoneyMath.Round(absence);
        AdvanceDeduction = MoneyMath.Round(advance);
        OtherDeduction = MoneyMath.Round(other);
        Notes = Guard.Optional(notes?.Trim(), "الملاحظات", 300);
        if (Net < 0)
        {
            throw new DomainException("payroll.net_negative", $"صافي راتب {EmployeeName} سالب. راجع الخصومات.");
        }
        Touch();
    }

    /// <summary>تصحيح التأمينات يدوياً؛ يُرفض إن أصبح الصافي سالباً.</summary>
    internal void SetGosi(decimal employee, decimal employer)
    {
        if (employee < 0 || employer < 0)
        {
            throw new DomainException("payroll.negative", "التأمينات لا تكون سالبة.");
        }

        // Only the employee share affects Net, so the negative-net check depends on that value
        // alone.
        GosiEmployee = MoneyMath.Round(employee);
        GosiEmployer = MoneyMath.Round(employer);
        if (Net < 0)
        {
            throw new DomainException("payroll.net_negative", $"صافي راتب {EmployeeName} سالب. راجع الخصومات.");
        }
        Touch();
    }
}
