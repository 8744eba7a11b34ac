/*
 * Builds the account statement screen. LoadAsync fills the account picker with postable accounts
 * and sets From to the fiscal-year start. ShowCommand then sends the chosen account and date range
 * to LedgerQueryService and replaces Rows with the returned lines, each wrapped in a StatementRow
 * that formats dates and money through Display. It also sets the opening and closing balance
 * captions.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>A statement row, shaped for display.</summary>
public sealed record StatementRow(StatementLine Data)
{
    public string Date => Display.Date(Data.PostingDate);
    public string Number => Data.Number;
    public string Description => Data.Description;
    public string Debit => Display.MoneyOrEmpty(Data.Debit);
    public string Credit => Display.MoneyOrEmpty(Data.Credit);
    public string Balance => Display.Money(Data.RunningBalance);
}

/// <summary>The account statement: a ledger account's movement with a running balance.</summary>
public sealed class AccountStatementViewModel : PageViewModel
{
    private DateTime? _from;
    /// <summary>
    /// To starts at today, while From stays null until LoadAsync sets it to the fiscal-year start.
    /// </summary>
    private DateTime? _to = DateTime.Today;
    private AccountOption? _account;
    private string _openingText = string.Empty;
    private string _closingText = string.Empty;

    public AccountStatementViewModel(INavigator navigator) : base(navigator)
    {
        // The command's condition only allows it to run once an account has been picked.
        ShowCommand = new AsyncCommand(ShowAsync, () => Account is not null);
    }

    public override string Title => "كشف حساب";

    public ObservableCollection<AccountOption> Accounts { get; } = new();
    public ObservableCollection<StatementRow> Rows { get; } = new();

    public AccountOption? Account { get => _account; set => Set(ref _account, value); }
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }
    public string OpeningText { get => _openingText; private set => Set(ref _openingText, value); }
    public string ClosingText { get => _closingText; private set => Set(ref _closingText, value); }

    public AsyncCommand ShowCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        foreach (var a in await Lookups.PostableAccountsAsync(true))
            Accounts.Add(a);
        var from = await Lookups.FiscalYearStartAsync();
        From = Display.ToDateTime(from);
    }, busy: false);

    private Task ShowAsync() => RunAsync(async () =>
    {
        // Checks again for a missing account, since ShowAsync returns early rather than querying
        // with no account.
        if (Account is null) return;
        // The Id is copied before the await, so the query uses the account selected at the time of
        // the click even if the selection changes while it runs.
        var id = Account.Id;
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        var r = await AppHost.Run<LedgerQueryService, AccountStatement>(s => s.GetAccountStatementAsync(id, from, to));
        // Rows are cleared only after the query returns, so if the query throws, the earlier
        // statement is not cleared.
        Rows.Clear();
        foreach (var line in r.Lines) Rows.Add(new StatementRow(line));
        OpeningText = "الرصيد الافتتاحي: " + Display.Money(r.OpeningBalance);
        ClosingText = "الرصيد الختامي: " + Display.Money(r.ClosingBalance);
    }, busy: false);
}
