using Ralrotix.Domain.Payroll;

namespace Ralrotix.Application.Operations;

/// <summary>Read model for <c>employee.get</c> / <c>employee.list</c>.</summary>
public sealed record EmployeeView(
    Guid Id, string Code, string Name, string? IdNumber, string? Nationality, string? JobTitle, string? Department,
    DateOnly HireDate, DateOnly? EndDate,
    decimal BasicSalary, decimal HousingAllowance, decimal TransportAllowance, decimal OtherAllowance, decimal FixedGross,
    GosiScheme Gosi, SalaryPayment PaymentMethod, string? Iban, string? BankName, string? Phone,
    bool IsActive, string? Notes, decimal GosiEmployee, decimal GosiEmployer);
