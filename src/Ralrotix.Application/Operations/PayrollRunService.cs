using Ralrotix.Domain.Payroll;

namespace Ralrotix.Application.Operations;

/// <summary>Summary of the run for the screen's header.</summary>
public sealed record PayrollRunSummary(
    Guid Id,
    string Number,
    int Year,
    int Month,
    PayrollStatus Status,
    int Employees,
    decimal TotalGross,
    decimal TotalNet,
    DateOnly? PaidOn);

/// <summary>
/// Inline form input for one row of the table, with the
/// variables of that employee.
/// </summary>
public sealed record PayrollVariablesInput(
    Guid EmployeeId,
    decimal Overtime,
    decimal Bonus,
    decimal AbsenceDeduction,
    decimal AdvanceDeduction,
    decimal OtherDeduction,
    string? Notes);
