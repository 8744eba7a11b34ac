// The operation handlers of another product's operation framework (AppOperation, IOperationHandler,
// IUnitOfWorkFactory, Ralrotix.Contracts), moved out of EmployeeOperations.cs. Nothing calls them and the
// framework exists nowhere; PayrollService does these jobs. This file stays out of the build (see README).
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralrotix.Application.Abstractions;
using Ralrotix.Contracts;
using Ralrotix.Domain.Costing;
using Ralrotix.Domain.Payroll;
using Ralrotix.Payroll;
using Ralrotix.Schedule;

namespace Ralrotix.Application.Operations;

/// <summary>Projects saved employees for reads and the list operation's search. Loaded unfiltered and searched in memory.</summary>
internal static class EmployeeReadModel
{
    /// <summary>
    /// Fields are passed positionally, so their order must match EmployeeView's constructor. Stored
    /// values such as FixedGross are passed as they are, not recomputed.
    /// </summary>
    public static EmployeeView ToView(Employee employee) => new(
        employee.Id, employee.Code, employee.Name, employee.IdNumber, employee.Nationality, employee.JobTitle, employee.Department,
        employee.HireDate, employee.EndDate,
        employee.BasicSalary, employee.HousingAllowance, employee.TransportAllowance, employee.OtherAllowance, employee.FixedGross,
        employee.Gosi, employee.PaymentMethod, employee.Iban, employee.BankName, employee.Phone,
        employee.IsActive, employee.Notes, employee.GosiEmployee, employee.GosiEmployer);

    /// <summary>Free-text match over the identifying fields (code/name/ID number/phone); "" or whitespace is no filter; case-insensitive.</summary>
    public static bool Matches(Employee employee, string search)
    {
        // Trimming first means "  emp01 " finds emp01, and a whitespace-only search matches
        // everyone. The search itself must not be null; the list handler turns null into "".
        var needle = search.Trim();
        // Code and Name are searched directly. IdNumber and Phone may be null, and a null value
        // counts as no match. For example, "055" matches a phone "0551234567".
        return needle.Length == 0
            || employee.Code.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || employee.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || (employee.IdNumber?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
            || (employee.Phone?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false);
    }
}

/// <summary>Create a new payroll employee. Payroll config (allowances, GOSI, bank details) comes with the call — they're required for anything you'd actually pay. Code is unique; the hour_rate comes from rate_configs and is never sent.</summary>
[AppOperation(AppOperationName.EmployeeAdd, Version = 1, Summary = "Create a new payroll employee with code, name, pay structure and GOSI scheme.", Group = OperationGroups.Payroll)]
public sealed record EmployeeAddRequest(
    [property: Description("Optional client UUIDv7; the server generates one if absent.")] Guid? Id,
    [property: Description("Unique short code, e.g. 'emp010'.")] string Code,
    [property: Description("Display name. 1–200 chars, not blank.")] string Name,
    [property: Description("Iqama / national ID / passport number.")] string? IdNumber,
    [property: Description("Defaults to Saudi.")] string? Nationality,
    [property: Description("Free text, e.g. 'عامل', 'فني', 'سائق'.")] string? JobTitle,
    [property: Description("Free text, e.g. 'صيانة', 'إنتاج', 'مكتب'.")] string? Department,
    [property: Description("ISO date YYYY-MM-DD.")] string HireDate,
    [property: Description("ISO date YYYY-MM-DD; omit if still employed.")] string? EndDate,
    [property: Description("Monthly basic salary. Must be > 0.")] decimal BasicSalary,
    [property: Description("Defaults to 0.")] decimal? HousingAllowance,
    [property: Description("Defaults to 0.")] decimal? TransportAllowance,
    [property: Description("Defaults to 0.")] decimal? OtherAllowance,
    [property: Description("Fixed gross if the salary is negotiated as a flat number; omit to auto-compute from components.")] decimal? FixedGross,
    [property: Description("GOSI scheme: none, or saudiHighRisk (Saudi SANED 3.75%/4.5%), or nonSaudiOccupational / nonSaudiInvalidity / nonSaudiAll (employer-only ~2% variously-combined). Defaults to none. Required to compute part of the labour cost.")] GosiScheme? Gosi,
    [property: Description("Defaults to bank.")] SalaryPayment? PaymentMethod,
    [property: Description("IBAN for WPS. Required (at least one of iban/bankName) when payment_method is bank.")] string? Iban,
    [property: Description("Required (at least one of iban/bankName) when payment_method is bank.")] string? BankName,
    [property: Description("Free text.")] string? Phone,
    [property: Description("Free text, shown if the payroll has to go back to a person.")] string? Notes);

/// <summary>Update editable fields on a saved employee, by id. Supply only what changes.</summary>
[AppOperation(AppOperationName.EmployeeUpdate, Version = 1, Summary = "Update editable fields on a payroll employee; supply only what changes.", Group = OperationGroups.Payroll)]
public sealed record EmployeeUpdateRequest(
    [property: Description("Employee id (UUID).")] Guid Id,
    [property: Description("New display name. Not blank when supplied.")] string? Name,
    [property: Description("New id number.")] string? IdNumber,
    [property: Description("New nationality.")] string? Nationality,
    [property: Description("New job title.")] string? JobTitle,
    [property: Description("New department.")] string? Department,
    [property: Description("ISO date YYYY-MM-DD.")] string? HireDate,
    [property: Description("ISO date YYYY-MM-DD to record a termination; pass clearEndDate instead to re-open an employment.")] string? EndDate,
    [property: Description("Re-open an employment by clearing any recorded termination date. Cannot be combined with endDate.")] bool? ClearEndDate,
    [property: Description("New monthly basic salary. Must be > 0.")] decimal? BasicSalary,
    [property: Description("New housing allowance (0 if the change makes it none).")] decimal? HousingAllowance,
    [property: Description("New transport allowance (0 if the change makes it none).")] decimal? TransportAllowance,
    [property: Description("New other allowance (0 if the change makes it none).")] decimal? OtherAllowance,
    [property: Description("New fixed gross; or clearFixedGross.")] decimal? FixedGross,
    [property: Description("Clear a recorded fixed gross and auto-compute the gross from the components. Cannot be combined with fixedGross.")] bool? ClearFixedGross,
    [property: Description("New GOSI scheme.")] GosiScheme? Gosi,
    [property: Description("New payment method.")] SalaryPayment? PaymentMethod,
    [property: Description("New IBAN, only while the employee ends paid by bank; clear this when switching to cash. Required (at least one of iban/bankName) when the effective payment method is bank.")] string? Iban,
    [property: Description("New bank name, only while paid by bank; clear when switching to cash. Required (at least one of iban/bankName) when the effective payment method is bank.")] string? BankName,
    [property: Description("New phone.")] string? Phone,
    [property: Description("Mark the employee inactive (hidden by default in listings) or active again, without terminating the employment.")] bool? IsActive,
    [property: Description("New notes.")] string? Notes);

/// <summary>
/// Each call opens its own unit of work from the factory, so one request runs in one unit.
/// </summary>
public sealed class EmployeeAddHandler(IUnitOfWorkFactory units) : IOperationHandler<EmployeeAddRequest, EmployeeView>
{
    public async Task<OperationResult<EmployeeView>> HandleAsync(EmployeeAddRequest request, CancellationToken cancellationToken)
    {
        // The creation time is resolved once, before validation, and handed to Draft.
        var createdAt = UtcCreatedAt.Resolve();

        EmployeeUpdate update;
        try
        {
            // Draft builds and validates the new record. Its argument and format exceptions are
            // turned into invalid-request results below.
            update = EmployeeUpdate.Draft(
                code: request.Code,
                name: request.Name,
                hireDate: request.HireDate.Trim(),
                basicSalary: request.BasicSalary,
                idNumber: request.IdNumber,
                nationality: request.Nationality,
                jobTitle: request.JobTitle,
                department: request.Department,
                endDate: request.EndDate?.Trim() is { Length: > 0 } end ? end : null,
                housingAllowance: request.HousingAllowance,
                transportAllowance: request.TransportAllowance,
                otherAllowance: request.OtherAllowance,
                fixedGross: request.FixedGross,
                gosi: request.Gosi,
                paymentMethod: request.PaymentMethod,
                iban: request.Iban,
                bankName: request.BankName,
                phone: request.Phone,
                notes: request.Notes,
                createdAt: createdAt,
                id: request.Id);
        }
        catch (ArgumentException error)
        {
            // The exception's ParamName tells the client which field failed. It may be null.
            return OperationFailure.InvalidRequest(error.Message, error.ParamName);
        }
        catch (FormatException error)
        {
            // Every FormatException from Draft is reported against hireDate.
            return OperationFailure.InvalidRequest(error.Message, "hireDate");
        }

        // The unit is opened only after validation passes, so an invalid request never reaches the
        // store.
        await using var unit = await units.BeginAsync(cancellationToken).ConfigureAwait(false);

        // On success, create.Value is the new employee's id, used as the key for the read-back.
        var create = await EmployeeOperation.CreateAsync(unit.Employees, update, cancellationToken).ConfigureAwait(false);
        if (!create.IsSuccess)
        {
            // Rolling back before returning keeps a failed create from leaving partial writes in
            // the unit.
            await unit.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return create.Failure!;
        }

        // The saved row is read back inside the same unit before commit. The response is built
        // from what was stored, not from the request.
        var saved = (Employee?)await unit.Employees.GetAsync(create.Value!, cancellationToken).ConfigureAwait(false);
        if (saved is null)
        {
            await unit.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // A missing read-back is treated as a failed save: roll back and report unavailable.
            return OperationFailure.Unavailable($"Employee '{update.Code}' was just saved but is not readable back — the save did not persist.");
        }

        // Commit happens only after the read-back succeeds.
        await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
        return OperationResult<EmployeeView>.Success(EmployeeReadModel.ToView(saved));
    }
}

/// <summary>
/// Unlike add, there is no validation step before the unit is opened. Validation happens in
/// UpdateAsync and in the callback.
/// </summary>
public sealed class EmployeeUpdateHandler(IUnitOfWorkFactory units) : IOperationHandler<EmployeeUpdateRequest, EmployeeView>
{
    public async Task<OperationResult<EmployeeView>> HandleAsync(EmployeeUpdateRequest request, CancellationToken cancellationToken)
    {
        await using var unit = await units.BeginAsync(cancellationToken).ConfigureAwait(false);

        // UpdateAsync loads the employee by id and lets the callback edit a mutable update. On
        // success, result.Value is the id to read back.
        var result = await EmployeeOperation.UpdateAsync(unit.Employees, request.Id, update =>
        {
            // Null means keep the current value. Because of that, these text fields can be
            // replaced here but never set back to null.
            update.Name = request.Name ?? update.Name;
            update.IdNumber = request.IdNumber ?? update.IdNumber;
            update.Nationality = request.Nationality ?? update.Nationality;
            update.JobTitle = request.JobTitle ?? update.JobTitle;
            update.Department = request.Department ?? update.Department;
            if (request.HireDate is not null) update.HireDate = request.HireDate.Trim();
            // The conflict is checked before either end-date change is applied. Field assignments
            // above it have already been made to the update.
            if (request.EndDate is not null && request.ClearEndDate == true)
                throw new ArgumentException("Employee: provide endDate or clearEndDate, not both.", nameof(request.EndDate));
            // Clearing wins only when EndDate is absent. ClearEndDate false or null together with
            // an EndDate sets the date.
            if (request.ClearEndDate == true) update.ClearEndDate();
            else if (request.EndDate is not null) update.EndDate = request.EndDate.Trim();
            // Null keeps the amount. To remove an allowance, the request sends 0.
            update.BasicSalary = request.BasicSalary ?? update.BasicSalary;
            update.HousingAllowance = request.HousingAllowance ?? update.HousingAllowance;
            update.TransportAllowance = request.TransportAllowance ?? update.TransportAllowance;
            update.OtherAllowance = request.OtherAllowance ?? update.OtherAllowance;
            // Same rule as the end date: fixedGross and clearFixedGross together are rejected
            // before either is applied.
            if (request.FixedGross is not null && request.ClearFixedGross == true)
                throw new ArgumentException("Employee: provide fixedGross or clearFixedGross, not both.", nameof(request.FixedGross));
            if (request.ClearFixedGross == true) update.ClearFixedGross();
            else if (request.FixedGross is not null) update.FixedGross = request.FixedGross;
            update.Gosi = request.Gosi ?? update.Gosi;
            // Payment method and bank details are taken independently. This callback does not
            // check whether they agree.
            update.PaymentMethod = request.PaymentMethod ?? update.PaymentMethod;
            update.Iban = request.Iban ?? update.Iban;
            update.BankName = request.BankName ?? update.BankName;
            update.Phone = request.Phone ?? update.Phone;
            // IsActive changes visibility only. It does not touch EndDate.
            update.IsActive = request.IsActive ?? update.IsActive;
            update.Notes = request.Notes ?? update.Notes;
        }, cancellationToken).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            // Rollback on any failure from UpdateAsync, including what it reports for the
            // callback.
            await unit.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return result.Failure!;
        }

        // Same read-back-before-commit pattern as add, keyed by the id that UpdateAsync returns.
        var saved = (Employee?)await unit.Employees.GetAsync(result.Value!, cancellationToken).ConfigureAwait(false);
        if (saved is null)
        {
            await unit.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // The request id is used in the message because this handler has no code to show.
            return OperationFailure.Unavailable($"Employee '{request.Id}' was just saved but is not readable back — the save did not persist.");
        }

        await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
        return OperationResult<EmployeeView>.Success(EmployeeReadModel.ToView(saved));
    }
}

/// <summary>
/// A read-only handler: the unit is never committed or rolled back, only disposed by await using.
/// </summary>
public sealed class EmployeeGetHandler(IUnitOfWorkFactory units) : IOperationHandler<GetRequest, EmployeeView>
{
    public async Task<OperationResult<EmployeeView>> HandleAsync(GetRequest request, CancellationToken cancellationToken)
    {
        await using var unit = await units.BeginAsync(cancellationToken).ConfigureAwait(false);
        var employee = await unit.Employees.GetAsync(request.Id, cancellationToken).ConfigureAwait(false);
        // A missing id becomes a NotFound failure naming the entity and the id. A found row is
        // cast to Employee before projection.
        return employee is null
            ? OperationFailure.NotFound("Employee", request.Id)
            : OperationResult<EmployeeView>.Success(EmployeeReadModel.ToView((Employee)employee));
    }
}

/// <summary>
/// Take and Skip are optional. Their defaults are applied in the handler after range validation.
/// </summary>
[AppOperation(AppOperationName.EmployeeList, Version = 1, Summary = "Page through payroll employees, optionally filtered by a free-text search over code/name/ID number; includes inactive ones.", Group = OperationGroups.Payroll)]
public sealed record EmployeeListRequest(
    [property: Description("Optional free-text filter over code/name/ID number (case-insensitive). Empty or absent → no filter.")] string? Search,
    [property: Description("Page size. Must be 1..1000.")] int? Take,
    [property: Description("Rows to skip. Must be >= 0.")] int? Skip);

/// <summary>
/// Total is the number of matches before paging, not the number of items in the page.
/// </summary>
public sealed record EmployeeListResult(IReadOnlyList<EmployeeView> Employees, int Total, int Skip, int Take);

public sealed class EmployeeListHandler(IUnitOfWorkFactory units) : IOperationHandler<EmployeeListRequest, EmployeeListResult>
{
    public async Task<OperationResult<EmployeeListResult>> HandleAsync(EmployeeListRequest request, CancellationToken cancellationToken)
    {
        // Paging is validated before any unit is opened. A non-null result is returned as the
        // failure.
        if (EmployeeOperation.PagingError(request.Take, request.Skip) is { } error)
            return error;
        // A null search becomes "", which Matches treats as no filter.
        var search = request.Search ?? "";
        var skip = request.Skip ?? 0;
        // When Take is absent, the contracts' shared default page size is used.
        var take = request.Take ?? Ralrotix.Contracts.PageRequest.DefaultTake;
        await using var unit = await units.BeginAsync(cancellationToken).ConfigureAwait(false);
        // Every employee, inactive ones included, is loaded and then filtered and projected in
        // memory. The cost grows with the whole table, not with the page size.
        var matching = (await unit.Employees.ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(employee => EmployeeReadModel.Matches(employee, search))
            .Select(EmployeeReadModel.ToView).ToList();
        // Paging is applied after filtering. For example, 25 matches with skip 20 and take 10 give
        // 5 items and Total 25. A skip past the end gives an empty page with the same total.
        var page = new Ralrotix.Contracts.Page<EmployeeView>(matching.Skip(skip).Take(take).ToList(), matching.Count, skip, take);
        // The page's fields are repacked into the operation's own result record.
        return OperationResult<EmployeeListResult>.Success(new EmployeeListResult(page.Items, page.Total, page.Skip, page.Take));
    }
}
