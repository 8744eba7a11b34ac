/*
 * Shows the ledger statement of one customer or supplier between two dates. LoadAsync sets From to
 * the fiscal-year start (To starts at today), fills Parties for the current kind, and if the page
 * was opened for a party, selects it and shows its statement at once. Switching between customer
 * and supplier reloads the list and clears the selection, the rows and both balance texts.
 * ShowAsync asks PartyService for the statement and fills Rows and the opening and closing texts.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>خيار في قائمة اختيار الطرف.</summary>
public sealed record PartyOption(Guid Id, string Display);

public sealed class PartyStatementViewModel : PageViewModel
{
    /// <summary>
    /// Not readonly, because the IsCustomer setter switches it.
    /// </summary>
    private PartyKind _kind;
    private readonly Guid? _initialParty;

    public ObservableCollection<PartyOption> Parties { get; } = new();
    public ObservableCollection<StatementRow> Rows { get; } = new();

    public PartyStatementViewModel(INavigator navigator, PartyKind kind = PartyKind.Customer, Guid? partyId = null)
        : base(navigator)
    {
        _kind = kind;
        _initialParty = partyId;
        ShowCommand = new AsyncCommand(ShowAsync, () => Party is not null);
    }

    public override string Title => "كشف عميل / مورد";

    public bool IsCustomer
    {
        get => _kind == PartyKind.Customer;
        set
        {
            _kind = value ? PartyKind.Customer : PartyKind.Supplier;
            OnPropertyChanged(nameof(IsCustomer));
            // Started without awaiting, so the setter returns before the list is refilled.
            ReloadPartiesAsync();
        }
    }

    public bool IsSupplier
    {
        get => !IsCustomer;
        // Both radio bindings drive the single _kind field. The change notice for IsSupplier is
        // raised after the list reloads.
        set => IsCustomer = !value;
    }

    private PartyOption? _party;
    public PartyOption? Party { get => _party; set => Set(ref _party, value); }

    private DateTime? _from;
    private DateTime? _to = DateTime.Today;
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    private string _openingText = "";
    public string OpeningText { get => _openingText; private set => Set(ref _openingText, value); }
    private string _closingText = "";
    public string ClosingText { get => _closingText; private set => Set(ref _closingText, value); }

    public AsyncCommand ShowCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var fy = await Lookups.FiscalYearStartAsync();
        From = Display.ToDateTime(fy);
        await LoadPartiesCoreAsync();

        // If the id is not among the active parties, Party stays null and ShowAsync returns
        // without loading.
        if (_initialParty is { } pid)
        {
            Party = Parties.FirstOrDefault(p => p.Id == pid);
            IsBusy = false;
            await ShowAsync();
        }
    }, busy: false);

    private Task ReloadPartiesAsync() =>
        RunAsync(LoadPartiesCoreAsync, busy: false);

    private async Task LoadPartiesCoreAsync()
    {
        var kind = _kind;
        var list = await AppHost.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(kind, includeInactive: false));
        Parties.Clear();
        foreach (var p in list)
            Parties.Add(new PartyOption(p.Id, $"{p.Code} — {p.NameAr}"));
        // Clearing here stops rows or balances of the other kind from staying on screen after a
        // switch.
        Party = null;
        Rows.Clear();
        OpeningText = ClosingText = "";
        OnPropertyChanged(nameof(IsSupplier));
    }

    private Task ShowAsync() => RunAsync(async () =>
    {
        if (Party is null) return;
        var kind = _kind;
        var id = Party.Id;
        // Converted from the picker values and captured before the service call, together with
        // kind and id.
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        var st = await AppHost.Run<PartyService, Ralrotix.Application.Accounting.AccountStatement>(
            s => s.GetStatementAsync(kind, id, from, to));
        Rows.Clear();
        foreach (var l in st.Lines) Rows.Add(new StatementRow(l));
        // Chooses the wording for the direction of the balance: owed by the customer or owed to
        // the supplier.
        var noun = kind == PartyKind.Customer ? "على العميل" : "للمورد";
        OpeningText = $"الرصيد الافتتاحي ({noun}): {Display.Money(st.OpeningBalance)}";
        ClosingText = $"الرصيد الختامي ({noun}): {Display.Money(st.ClosingBalance)}";
    }, busy: false);
}
