/*
 * Backs an employee maintenance page. It loads employee views from PayrollService into Rows as
 * EmployeeRow display wrappers, copies the selected row into editable string and date fields, then
 * validates those fields and saves them back as an EmployeeInput or flips the employee's active
 * flag. _editingId ties the editor to the record being changed, and LoadAsync reselects that id
 * after every reload so the editor stays on the same employee. The new, save and toggle commands
 * are enabled only while the session holds payroll.manage. PayrollRunRow and PayrollStatusText
 * format payroll run summaries for display.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Payroll;
using Ralrotix.Persistence;

namespace Ralrotix.Desktop.ViewModels;

public sealed record GosiOption(GosiScheme Scheme, string Name);
public sealed record PayMethodOption(SalaryPayment Method, string Name);

public sealed record EmployeeRow(EmployeeView Data)
{
    public string Code => Data.Code;
    public string Name => Data.Name;
    public string Job => Data.JobTitle ?? "";
    public string Basic => Display.Money(Data.BasicSalary);
    public string Gross => Display.Money(Data.FixedGross);
    /// <summary>
    /// Exempt, and any scheme not listed, falls to the default arm.
    /// </summary>
    public string Gosi => Data.Gosi switch
    {
        GosiScheme.SaudiExisting => "سعودي (قديم)",
        GosiScheme.SaudiNew => "سعودي (جديد)",
        GosiScheme.NonSaudi => "غير سعودي",
        _ => "معفى"
    };
    /// <summary>
    /// Any method other than Bank is shown as cash.
    /// </summary>
    public string Pay => Data.PaymentMethod == SalaryPayment.Bank ? "بنك" : "نقداً";
    /// <summary>
    /// Active employees get an empty status, so only stopped ones show a label.
    /// </summary>
    public string Status => Data.IsActive ? "" : "موقوف";
}

public sealed class EmployeesViewModel : PageViewModel
{
    public ObservableCollection<EmployeeRow> Rows { get; } = new();

    public EmployeesViewModel(INavigator navigator) : base(navigator)
    {
        // Index 0 of each list (SaudiExisting, Bank) is the default for a new employee, here and
        // again in Clear.
        GosiOptions =
        [
            new(GosiScheme.SaudiExisting, "سعودي — مسجل قبل 3/7/2024 (9.75% / 11.75%)"),
            new(GosiScheme.SaudiNew, "سعودي — مسجل من 3/7/2024 (النظام الجديد المتدرج)"),
            new(GosiScheme.NonSaudi, "غير سعودي (2% أخطار مهنية على المنشأة)"),
            new(GosiScheme.Exempt, "غير مشمول بالتأمينات")
        ];
        PayOptions = [new(SalaryPayment.Bank, "تحويل بنكي"), new(SalaryPayment.Cash, "نقداً")];
        _gosi = GosiOptions[0];
        _pay = PayOptions[0];
        // Each predicate is evaluated on every CanExecute check. Toggle also needs a selected row.
        NewCommand = new RelayCommand(Clear, () => CanManage);
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage);
        ToggleCommand = new AsyncCommand(ToggleAsync, () => CanManage && Selected is not null);
        RunsCommand = new RelayCommand(() => Navigator.NavigateTo("payroll"));
    }

    public override string Title => "الموظفون";
    public bool CanManage => Session.Can("payroll.manage");
    public IReadOnlyList<GosiOption> GosiOptions { get; }
    public IReadOnlyList<PayMethodOption> PayOptions { get; }
    public RelayCommand NewCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand ToggleCommand { get; }
    public RelayCommand RunsCommand { get; }

    public string EditorTitle => _editingId is null ? "موظف جديد" : "تعديل: " + Selected?.Code;
    /// <summary>
    /// With no selection, null == false is false, so the button reads as "stop".
    /// </summary>
    public string ToggleText => Selected?.Data.IsActive == false ? "تفعيل" : "إيقاف";
    /// <summary>
    /// Counts and sums only active rows, even when inactive rows are listed. LoadAsync raises it
    /// after each reload.
    /// </summary>
    public string Summary => $"{Rows.Count(r => r.Data.IsActive)} موظف · إجمالي الرواتب الثابتة {Display.Money(Rows.Where(r => r.Data.IsActive).Sum(r => r.Data.FixedGross))}";

    private Guid? _editingId;
    private bool _showInactive;
    public bool ShowInactive
    {
        get => _showInactive;
        // Changing the filter starts a reload that is not awaited, so the setter returns before
        // Rows is refreshed.
        set { if (Set(ref _showInactive, value)) LoadAsync(); }
    }

    private EmployeeRow? _selected;
    public EmployeeRow? Selected
    {
        get => _selected;
        set
        {
            // Setting null leaves the editor fields and _editingId as they were.
            if (!Set(ref _selected, value) || value is null) return;
            var e = value.Data;
            _editingId = e.Id;
            NameText = e.Name;
            IdNumber = e.IdNumber ?? "";
            Nationality = e.Nationality ?? "";
            Job = e.JobTitle ?? "";
            Department = e.Department ?? "";
            Hire = Display.ToDateTime(e.HireDate);
            End = e.EndDate is { } x ? Display.ToDateTime(x) : null;
            Basic = Num(e.BasicSalary);
            Housing = Num(e.HousingAllowance);
            Transport = Num(e.TransportAllowance);
            Other = Num(e.OtherAllowance);
            // First throws if the employee's scheme or payment method has no matching option, so
            // every value in use needs an entry in the lists above.
            Gosi = GosiOptions.First(g => g.Scheme == e.Gosi);
            Pay = PayOptions.First(p => p.Method == e.PaymentMethod);
            Iban = e.Iban ?? "";
            Bank = e.BankName ?? "";
            Phone = e.Phone ?? "";
            Notes = e.Notes ?? "";
            OnPropertyChanged(nameof(EditorTitle));
            OnPropertyChanged(nameof(ToggleText));
        }
    }

    /// <summary>
    /// Zero becomes an empty field. Otherwise the value is rounded to at most two decimals with a
    /// dot separator, whatever the UI culture: 1234.567 gives "1234.57" and 1500.50 gives "1500.5".
    /// </summary>
    private static string Num(decimal v) => v == 0 ? "" : v.ToString("0.##", CultureInfo.InvariantCulture);

    private string _name = "", _idNumber = "", _nationality = "", _job = "", _dept = "";
    private string _basic = "", _housing = "", _transport = "", _other = "", _iban = "", _bank = "", _phone = "", _notes = "";
    private DateTime? _hire = DateTime.Today, _end;
    private GosiOption _gosi;
    private PayMethodOption _pay;

    public string NameText { get => _name; set => Set(ref _name, value); }
    public string IdNumber { get => _idNumber; set => Set(ref _idNumber, value); }
    public string Nationality { get => _nationality; set => Set(ref _nationality, value); }
    public string Job { get => _job; set => Set(ref _job, value); }
    public string Department { get => _dept; set => Set(ref _dept, value); }
    public DateTime? Hire { get => _hire; set => Set(ref _hire, value); }
    public DateTime? End { get => _end; set => Set(ref _end, value); }
    public string Basic { get => _basic; set => Set(ref _basic, value); }
    public string Housing { get => _housing; set => Set(ref _housing, value); }
    public string Transport { get => _transport; set => Set(ref _transport, value); }
    public string Other { get => _other; set => Set(ref _other, value); }
    public GosiOption Gosi { get => _gosi; set => Set(ref _gosi, value); }
    /// <summary>
    /// IsBank is derived from Pay, so its change is raised here.
    /// </summary>
    public PayMethodOption Pay { get => _pay; set { if (Set(ref _pay, value)) OnPropertyChanged(nameof(IsBank)); } }
    public bool IsBank => Pay.Method == SalaryPayment.Bank;
    public string Iban { get => _iban; set => Set(ref _iban, value); }
    public string Bank { get => _bank; set => Set(ref _bank, value); }
    public string Phone { get => _phone; set => Set(ref _phone, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    /// <summary>
    /// The edited id and the filter are captured before Rows is cleared and the service is awaited.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        var keep = _editingId;
        var inactive = ShowInactive;
        Rows.Clear();
        foreach (var e in await AppHost.Run<PayrollService, IReadOnlyList<EmployeeView>>(s => s.ListEmployeesAsync(inactive)))
            Rows.Add(new EmployeeRow(e));
        if (keep is { } k)
        {
            // The rows are records compared by value, so clearing the backing field first makes
            // the setter treat the reselected row as a change and refill the editor with the fresh
            // data. If the id is no longer listed, Selected becomes null and the editor keeps its
            // old values.
            _selected = null;
            Selected = Rows.FirstOrDefault(r => r.Data.Id == k);
        }
        OnPropertyChanged(nameof(Summary));
    });

    public override Task OnActivatedAsync() => LoadAsync();

    /// <summary>
    /// The Selected setter returns early on null, so the field is cleared directly and the
    /// notification is raised by hand.
    /// </summary>
    private void Clear()
    {
        _editingId = null;
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        NameText = IdNumber = Nationality = Job = Department = Basic = Housing = Transport = Other = Iban = Bank = Phone = Notes = "";
        Hire = DateTime.Today;
        End = null;
        Gosi = GosiOptions[0];
        Pay = PayOptions[0];
        OnPropertyChanged(nameof(EditorTitle));
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(NameText)) { ErrorPresenter.Warn("أدخل اسم الموظف."); return; }
        // Basic must parse and be greater than zero. The allowances only have to parse.
        if (!Amount.TryParse(Basic, out var b) || b <= 0) { ErrorPresenter.Warn("أدخل الراتب الأساسي."); return; }
        if (!Amount.TryParse(Housing, out var h) || !Amount.TryParse(Transport, out var t) || !Amount.TryParse(Other, out var o))
        { ErrorPresenter.Warn("البدلات يجب أن تكون أرقاماً."); return; }

        // Blank optional text becomes null through T. IBAN and bank name are sent only for bank
        // payment, so choosing cash drops them. The end date keeps only its date part.
        var input = new EmployeeInput(
            NameText.Trim(), T(IdNumber), T(Nationality), T(Job), T(Department),
            Display.ToDateOnly(Hire), End is { } x ? DateOnly.FromDateTime(x) : null,
            b, h, t, o, Gosi.Scheme, Pay.Method,
            IsBank ? T(Iban) : null, IsBank ? T(Bank) : null, T(Phone), T(Notes));

        // A null id tells SaveEmployeeAsync to create a new employee. Copying it keeps the value
        // fixed for the lambda.
        var id = _editingId;
        Guid saved = default;
        // RunAsync reports success. On failure nothing is reloaded and _editingId is unchanged.
        if (!await RunAsync(async () => saved = await AppHost.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(id, input))))
            return;
        // Storing the returned id makes a newly created employee the selection after the reload.
        _editingId = saved;
        await LoadAsync();
        ErrorPresenter.Info("تم حفظ بيانات الموظف.", "ميجال المحاسبي");
    }

    private static string? T(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The flag is inverted from the row's current state. If inactive rows are hidden, a
    /// deactivated employee drops out of the list on reload, and the selection becomes null.
    /// </summary>
    private async Task ToggleAsync()
    {
        var emp = Selected;
        if (emp is null) return;
        var id = emp.Data.Id;
        var active = !emp.Data.IsActive;
        if (await RunAsync(() => AppHost.Run<PayrollService>(s => s.SetEmployeeActiveAsync(id, active))))
            await LoadAsync();
    }
}

public sealed record PayrollRunRow(PayrollRunSummary Data)
{
    public string Number => Data.Number;
    /// <summary>
    /// The month is padded to two digits, for example 3 becomes "03".
    /// </summary>
    public string Period => $"{Data.Year}/{Data.Month:00}";
    public int Employees => Data.Employees;
    public string Gross => Display.Money(Data.TotalGross);
    public string Net => Display.Money(Data.TotalNet);
    /// <summary>
    /// The paid date is appended only when PaidOn has a value.
    /// </summary>
    public string Status => PayrollStatusText.Of(Data.Status) + (Data.PaidOn is { } d ? " " + Display.Date(d) : "");
}

internal static class PayrollStatusText
{
    /// <summary>
    /// Any status other than the three named falls to the cancelled label.
    /// </summary>
    public static string Of(Domain.Payroll.PayrollStatus s) => s switch
    {
        Domain.Payroll.PayrollStatus.Draft => "مسودة",
        Domain.Payroll.PayrollStatus.Posted => "معتمد",
        Domain.Payroll.PayrollStatus.Paid => "مصروف",
        _ => "ملغى"
    };
}
