/*
 * Wraps one payroll line as an editable grid row. Read-only columns are formatted from the
 * underlying view data, while the five variable amounts and the notes are held as strings the user
 * edits. A changed edit marks the row dirty, and TryInput turns the strings back into a
 * PayrollVariablesInput or reports an error naming the employee.
 */
using System.Globalization;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Domain.Payroll;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>صف كشف راتب قابل للتحرير.</summary>
public sealed class PayrollLineRow : ObservableObject
{
    /// <summary>
    /// Kept as text so the grid can hold partly typed or empty values; they are parsed only in
    /// TryInput.
    /// </summary>
    private string _overtime;
    private string _bonus;
    private string _absence;
    private string _advance;
    private string _other;
    private string _notes;

    public PayrollLineRow(PayrollLineView data)
    {
        _overtime = N(data.Overtime);
        _bonus = N(data.Bonus);
        _absence = N(data.AbsenceDeduction);
        _advance = N(data.AdvanceDeduction);
        _other = N(data.OtherDeduction);
        _notes = data.Notes ?? "";
        Data = data;
    }

    /// <summary>
    /// Zero shows as an empty cell; other values use invariant culture with up to two decimals, so
    /// 12.5 gives "12.5" and 3.456 gives "3.46".
    /// </summary>
    private static string N(decimal v) => v == 0 ? "" : v.ToString("0.##", CultureInfo.InvariantCulture);

    public PayrollLineView Data { get; private set; }

    public string Code => Data.Code;

    public string Name => Data.Name;

    public int Days => Data.Days;

    /// <summary>
    /// Fixed pay is the sum of basic, housing, transport and other allowance.
    /// </summary>
    public string Fixed => Display.Money(Data.Basic + Data.Housing + Data.Transport + Data.OtherAllowance);

    public string Gross => Display.Money(Data.Gross);

    public string GosiEmployee => Display.Money(Data.GosiEmployee);

    public string GosiEmployer => Display.Money(Data.GosiEmployer);

    public string Net => Display.Money(Data.Net);

    public string Pay => Data.PaymentMethod == SalaryPayment.Bank ? "بنك" : "نقداً";

    /// <summary>
    /// IsDirty is set only when Set reports a real change; assigning the same text leaves it as it
    /// was.
    /// </summary>
    public string Overtime { get => _overtime; set { if (Set(ref _overtime, value)) IsDirty = true; } }

    public string Bonus { get => _bonus; set { if (Set(ref _bonus, value)) IsDirty = true; } }

    public string Absence { get => _absence; set { if (Set(ref _absence, value)) IsDirty = true; } }

    public string Advance { get => _advance; set { if (Set(ref _advance, value)) IsDirty = true; } }

    public string OtherDeduction { get => _other; set { if (Set(ref _other, value)) IsDirty = true; } }

    public string Notes { get => _notes; set { if (Set(ref _notes, value)) IsDirty = true; } }

    public bool IsDirty { get; private set; }

    public bool TryInput(out PayrollVariablesInput? input, out string? error)
    {
        input = null;
        error = null;
        // All five amounts must parse; the first failure short-circuits, and no input is built.
        if (!Amount.TryParse(Overtime, out var ot) || !Amount.TryParse(Bonus, out var bonus)
            || !Amount.TryParse(Absence, out var absence) || !Amount.TryParse(Advance, out var advance)
            || !Amount.TryParse(OtherDeduction, out var other))
        {
            error = Name + ": الأرقام غير صالحة.";
            return false;
        }

        // Notes are trimmed, and blank or whitespace-only notes are sent as null.
        input = new PayrollVariablesInput(Data.EmployeeId, ot, bonus, absence, advance, other,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
        return true;
    }
}
