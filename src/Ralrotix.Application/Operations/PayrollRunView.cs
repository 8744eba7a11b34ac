/*
 * Immutable records describe a payroll run for reading: its period, status and totals, plus a list
 * of per-employee lines with pay components, deductions and payment details.
 */
using Ralrotix.Domain.Payroll;
using System;
using System.Collections.Generic;

namespace Ralrotix.Application.Operations;

/// <summary>
/// PaidOn is nullable, so a run with no payment date carries null here.
/// </summary>
public sealed record PayrollRunView(
    Guid Id, string Number, int Year, int Month,
    PayrollStatus Status, DateOnly? PaidOn,
    decimal TotalGross, decimal TotalDeductions,
    decimal TotalGosiEmployee, decimal TotalGosiEmployer, decimal TotalNet,
    IReadOnlyList<PayrollLineView> Lines);

/// <summary>
/// Iban and Notes are nullable, so a line may have neither.
/// </summary>
public sealed record PayrollLineView(
    Guid EmployeeId, string Code, string Name,
    int Days,
    decimal Basic, decimal Housing, decimal Transport, decimal OtherAllowance, decimal Overtime, decimal Bonus,
    decimal Gross, decimal AbsenceDeduction, decimal AdvanceDeduction, decimal OtherDeduction,
    decimal GosiEmployee, decimal GosiEmployer, decimal Net,
    SalaryPayment PaymentMethod, string? Iban, string? Notes);
