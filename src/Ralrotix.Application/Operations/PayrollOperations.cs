using Ralrotix.Domain.Payroll;

namespace Ralrotix.Application.Operations;

/// <summary>New-employee input. <see cref="Code"/> is optional.</summary>
public sealed record EmployeeInput(
    string Name, string IdNumber, string Nationality, string JobTitle, string Department,
    DateOnly HireDate, DateOnly? EndDate,
    decimal BasicSalary, decimal HousingAllowance, decimal TransportAllowance, decimal OtherAllowance,
    GosiScheme Gosi, SalaryPayment PaymentMethod, string? Iban, string? BankName,
    string? Phone, string? Notes, string? Code = null);
