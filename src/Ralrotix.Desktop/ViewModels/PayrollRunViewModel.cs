/*
 * Loads one payroll run by id and shows its lines as editable rows for saving, approval, payment,
 * cancellation, employee removal and export of a bank transfer sheet. Every service call that
 * returns the run passes it to Apply, which rebuilds the rows and refreshes the derived texts and
 * command states. Approve and remove save pending row edits first and stop if that save fails.
 * Each command is enabled by the run's status and the session's permissions.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Payroll;
using Microsoft.Win32;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TreasuryAccount = Ralrotix.Application.Operations.BankService.TreasuryAccount;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>مسير الرواتب — حساب وتعديل ثم اعتماد وترحيل ثم صرف.</summary>
public sealed class PayrollRunViewModel : PageViewModel
{
    private readonly Guid _id;
    private PayrollRunView? _run;
    private PayrollLineRow? _selected;
    private TreasuryAccount? _bank;
    private TreasuryAccount? _cash;
    /// <summary>
    /// The payment date defaults to today; PayAsync converts it when paying.
    /// </summary>
    private DateTime? _payDate = DateTime.Today;

    public ObservableCollection<PayrollLineRow> Lines { get; } = new();
    public ObservableCollection<TreasuryAccount> Banks { get; } = new();
    public ObservableCollection<TreasuryAccount> Cash { get; } = new();

    public PayrollRunViewModel(INavigator navigator, Guid id) : base(navigator)
    {
        _id = id;
        // Save and remove need "payroll.manage", while approve, pay and cancel need
        // "payroll.approve"; the status checks read the last run passed to Apply.
        SaveCommand = new AsyncCommand(SaveAsync, () => IsDraft && Session.Can("payroll.manage"));
        ApproveCommand = new AsyncCommand(ApproveAsync, () => IsDraft && Session.Can("payroll.approve"));
        PayCommand = new AsyncCommand(PayAsync, () => IsPosted && Session.Can("payroll.approve"));
        // Cancel is offered for both draft and posted runs; CancelAsync changes its prompt
        // depending on which.
        CancelCommand = new AsyncCommand(CancelAsync, () => _run?.Status is PayrollStatus.Draft or PayrollStatus.Posted && Session.Can("payroll.approve"));
        RemoveCommand = new AsyncCommand(RemoveAsync, () => IsDraft && Selected is not null && Session.Can("payroll.manage"));
        // Export needs no permission check, only a loaded run.
        ExportCommand = new AsyncCommand(ExportAsync, () => _run is not null);
    }

    public override string Title => _run is { } r ? $"مسير {r.Year}/{r.Month:00}" : "مسير الرواتب";

    public AsyncCommand SaveCommand { get; }
    public AsyncCommand ApproveCommand { get; }
    public AsyncCommand PayCommand { get; }
    public AsyncCommand CancelCommand { get; }
    public AsyncCommand RemoveCommand { get; }
    public AsyncCommand ExportCommand { get; }

    public bool IsDraft => _run?.Status == PayrollStatus.Draft;
    public bool IsPosted => _run?.Status == PayrollStatus.Posted;

    public string Header => _run is null
        ? ""
        : $"{_run.Number} · {PayrollStatusText.Of(_run.Status)}{(_run.PaidOn is { } p ? " بتاريخ " + Display.Date(p) : "")}";

    public string Totals => _run is null
        ? ""
        : $"الإجمالي {Display.Money(_run.TotalGross)} · الخصومات {Display.Money(_run.TotalDeductions)} · " +
          $"التأمينات (موظف {Display.Money(_run.TotalGosiEmployee)} / منشأة {Display.Money(_run.TotalGosiEmployer)}) · " +
          $"الصافي {Display.Money(_run.TotalNet)}";

    public PayrollLineRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public TreasuryAccount? BankAccount { get => _bank; set => Set(ref _bank, value); }
    public TreasuryAccount? CashAccount { get => _cash; set => Set(ref _cash, value); }
    public DateTime? PayDate { get => _payDate; set => Set(ref _payDate, value); }

    /// <summary>
    /// The warning appears while any row still holds an edit that SaveCoreAsync has not sent.
    /// </summary>
    public override string? UnsavedChangesWarning =>
        Lines.Any(l => l.IsDirty) ? "تعديلات المسير لم تُحفظ." : null;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Treasury accounts are fetched once per view model, and only with "treasury.view";
        // without it both lists stay empty and no account is preselected.
        if (Banks.Count == 0 && Session.Can("treasury.view"))
        {
            foreach (var a in await AppHost.Run<BankService, IReadOnlyList<TreasuryAccount>>(s =>
                         s.ListTreasuryAccountsAsync()))
            {
                (a.IsBank ? Banks : Cash).Add(a);
            }

            // The first bank and the first cash account are preselected so paying needs no extra
            // choice in the common case.
            BankAccount = Banks.FirstOrDefault();
            CashAccount = Cash.FirstOrDefault();
        }

        Apply(await AppHost.Run<PayrollService, PayrollRunView>(s => s.GetRunAsync(_id)));
    });

    /// <summary>
    /// Replaces the current run and all rows. Raising the change events and calling
    /// InvalidateRequerySuggested makes the bindings and the commands' CanExecute reflect the new
    /// status.
    /// </summary>
    private void Apply(PayrollRunView r)
    {
        _run = r;
        Lines.Clear();
        foreach (var line in r.Lines)
        {
            Lines.Add(new PayrollLineRow(line));
        }

        foreach (var p in new[] { nameof(Title), nameof(IsDraft), nameof(IsPosted), nameof(Header), nameof(Totals) })
        {
            OnPropertyChanged(p);
        }

        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Returns true when no dirty rows exist, without calling the service. The first row whose
    /// input is invalid shows its warning and returns false before anything is sent. Otherwise all
    /// dirty rows go in one call, and the returned run replaces the rows.
    /// </summary>
    private async Task<bool> SaveCoreAsync()
    {
        var inputs = new List<PayrollVariablesInput>();
        foreach (var l in Lines.Where(l => l.IsDirty))
        {
            if (!l.TryInput(out var input, out var warning))
            {
                ErrorPresenter.Warn(warning!, "تنبيه");
                return false;
            }

            inputs.Add(input!);
        }

        if (inputs.Count == 0)
        {
            return true;
        }

        PayrollRunView? r = null;
        // RunAsync reports whether the call succeeded; on failure the rows keep their unsaved
        // edits.
        if (!await RunAsync(async () => r = await AppHost.Run<PayrollService, PayrollRunView>(s => s.SetVariablesAsync(_id, inputs))))
        {
            return false;
        }

        Apply(r!);
        return true;
    }

    private Task SaveAsync() => SaveCoreAsync();

    private async Task ApproveAsync()
    {
        // حفظ الإدخالات العالقة أولاً ثم اعتماد المحفوظ.
        if (!await SaveCoreAsync())
        {
            return;
        }

        // The prompt includes the current Totals, so the user confirms the amounts being posted.
        if (!ErrorPresenter.Confirm(
                "اعتماد المسير وترحيل قيد الاستحقاق؟\n" + Totals, "اعتماد المسير"))
        {
            return;
        }

        PayrollRunView? r = null;
        if (await RunAsync(async () => r = await AppHost.Run<PayrollService, PayrollRunView>(s => s.ApproveAsync(_id))))
        {
            Apply(r!);
        }
    }

    private async Task PayAsync()
    {
        if (_run is null)
        {
            return;
        }

        // Net is summed per payment method; for example lines of 3000 and 2000 by bank and 1500 in
        // cash give bankNet 5000 and cashNet 1500.
        var bankNet = _run.Lines.Where(l => l.PaymentMethod == SalaryPayment.Bank).Sum(l => l.Net);
        var cashNet = _run.Lines.Where(l => l.PaymentMethod == SalaryPayment.Cash).Sum(l => l.Net);

        // An account is required only for a method whose total is positive, so a run with no cash
        // lines can be paid without choosing a cash account.
        if (bankNet > 0 && BankAccount is null)
        {
            ErrorPresenter.Warn("اختر حساب البنك.", "تنبيه");
            return;
        }

        if (cashNet > 0 && CashAccount is null)
        {
            ErrorPresenter.Warn("اختر الصندوق.", "تنبيه");
            return;
        }

        if (!ErrorPresenter.Confirm(
                $"صرف الرواتب:\nتحويل بنكي {Display.Money(bankNet)}" + (cashNet > 0 ? $"\nنقداً {Display.Money(cashNet)}" : "") + "؟",
                "صرف الرواتب"))
        {
            return;
        }

        // The bank id falls back to Guid.Empty when no bank account is selected, while the cash id
        // stays null.
        var bank = BankAccount?.Id ?? Guid.Empty;
        var cash = CashAccount?.Id;
        var date = Display.ToDateOnly(PayDate);

        PayrollRunView? r = null;
        if (await RunAsync(async () =>
                r = await AppHost.Run<PayrollService, PayrollRunView>(s =>
                    s.PayAsync(_id, date, bank, cash))))
        {
            Apply(r!);
        }
    }

    private async Task CancelAsync()
    {
        if (!ErrorPresenter.ConfirmDanger(
                IsPosted ? "إلغاء المسير المعتمد بقيد عكسي؟" : "إلغاء المسودة؟", "إلغاء المسير"))
        {
            return;
        }

        // The service returns no run here, so the page reloads it through LoadAsync instead of
        // Apply.
        if (await RunAsync(() => AppHost.Run<PayrollService>(s => s.CancelAsync(_id))))
        {
            await LoadAsync();
        }
    }

    private async Task RemoveAsync()
    {
        // Confirmation comes before saving, so declining leaves any pending edits unsaved.
        if (Selected is not { } sel || !ErrorPresenter.Confirm("استبعاد " + sel.Name + " من هذا المسير؟", "تأكيد"))
        {
            return;
        }

        // حفظ الإدخالات العالقة أولاً ثم الاستبعاد.
        if (!await SaveCoreAsync())
        {
            return;
        }

        PayrollRunView? r = null;
        if (await RunAsync(async () =>
                r = await AppHost.Run<PayrollService, PayrollRunView>(s =>
                    s.RemoveEmployeeAsync(_id, sel.Data.EmployeeId))))
        {
            Apply(r!);
        }
    }

    /// <summary>ملف التحويل البنكي الجماعي (Excel).</summary>
    private async Task ExportAsync()
    {
        if (_run is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"رواتب-{_run.Year}-{_run.Month:00}-تحويل-بنكي.xlsx",
        };
        // Rows are fetched only after a file name is chosen, so cancelling the dialog makes no
        // service call.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IReadOnlyList<object[]>? rows = null;
        if (!await RunAsync(async () =>
                rows = await AppHost.Run<PayrollService, IReadOnlyList<object[]>>(s => s.BankFileRowsAsync(_id))))
        {
            return;
        }

        try
        {
            await using var stream = File.Create(dialog.FileName);
            // The sheet uses the service's header row and ten fixed column widths.
            Spreadsheet.WriteXlsx(
                stream,
                $"رواتب {_run.Year}-{_run.Month:00}",
                PayrollService.BankFileHeaders,
                rows!,
                new[] { 12.0, 28, 16, 30, 16, 12, 12, 16, 12, 14 });
            ErrorPresenter.Info($"تم حفظ ملف التحويل ({rows!.Count} موظف).", "برنامج الحسابات");
        }
        catch (IOException ex)
        {
            // Only IOException is caught here, for example when the target file is held open.
            ErrorPresenter.Warn("تعذر حفظ الملف — قد يكون مفتوحاً في Excel.\n" + ex.Message, "تنبيه");
        }
    }
}
