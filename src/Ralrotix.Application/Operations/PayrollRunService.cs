using Ralrotix.Domain.Payroll;

namespace Ralrotix.Application.Operations;

/// <summary>Resumen de la corrida para el header de la pantalla.</summary>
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
/// Entrada del form inline para una fila de la tabla, con las
/// variables del empleado correspondiente.
/// </summary>
public sealed record PayrollVariablesInput(
    Guid EmployeeId,
    decimal Overtime,
    decimal Bonus,
    decimal AbsenceDeduction,
    decimal AdvanceDeduction,
    decimal OtherDeduction,
    string? Notes);
