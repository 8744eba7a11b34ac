/*
 * Lists the customers or suppliers of one fixed kind and edits one party at a time in a form.
 * LoadAsync fetches the active parties through PartyService, wraps them as rows in _all, and
 * Filter copies the rows that match Search into Rows. Selecting a row copies its data into the
 * string editor properties and records its id in _editingId, while PrepareNewAsync clears the form
 * and asks the service for a suggested code. SaveAsync parses and trims the form, saves under
 * _editingId, stores the returned id, reloads, and reselects the saved row.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed class PartiesViewModel : PageViewModel
{
    /// <summary>
    /// Set once in the constructor, it chooses customer or supplier for every service call and
    /// label.
    /// </summary>
    private readonly PartyKind _kind;
    private PartyRow? _selected;
    /// <summary>
    /// Null means the form describes a new party; it is set from a selected row or from the id
    /// returned by a save.
    /// </summary>
    private Guid? _editingId;
    /// <summary>
    /// Full loaded list. Rows holds only the part that matches the search.
    /// </summary>
    private List<PartyRow> _all = new();

    public ObservableCollection<PartyRow> Rows { get; } = new();

    public PartiesViewModel(INavigator navigator, PartyKind kind) : base(navigator)
    {
        _kind = kind;
        // New, Save and Toggle are enabled only with "parties.manage". Statement also needs a
        // selection and "reports.view".
        NewCommand = new AsyncCommand(() => RunAsync(PrepareNewAsync, busy: false), () => CanManage);
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage);
        // Opens the statement page with this party's id, which that page selects and shows as soon
        // as it loads.
        StatementCommand = new RelayCommand(() =>
        {
            if (_selected is not null)
                Navigator.Navigate(new PartyStatementViewModel(Navigator, _kind, _selected.Data.Id));
        }, () => _selected is not null && Session.Can("reports.view"));
        ToggleActiveCommand = new AsyncCommand(ToggleAsync, () => CanManage && _selected is not null);
    }

    public override string Title => IsCustomer ? "العملاء" : "الموردون";
    public bool IsCustomer => _kind == PartyKind.Customer;
    public string BalanceHeader => IsCustomer ? "الرصيد المستحق على العميل" : "الرصيد المستحق للمورد";
    public bool CanManage => Session.Can("parties.manage");

    public AsyncCommand NewCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public RelayCommand StatementCommand { get; }
    public AsyncCommand ToggleActiveCommand { get; }

    private string _search = "";
    public string Search
    {
        get => _search;
        // Set returns true only on an actual change, so retyping the same text does not refilter.
        set { if (Set(ref _search, value)) Filter(); }
    }

    /// <summary>
    /// The count follows Rows but the total sums _all: with 5 parties loaded and 2 matching, it
    /// shows 2 with the total of all 5.
    /// </summary>
    public string Summary =>
        $"{Rows.Count} {(IsCustomer ? "عميل" : "مورد")} · إجمالي الأرصدة {Display.Money(_all.Sum(r => r.Data.Balance))}";

    public string EditorTitle => _editingId is null ? (IsCustomer ? "عميل جديد" : "مورد جديد") : "تعديل: " + Code;

    public PartyRow? Selected
    {
        get => _selected;
        set
        {
            // A null selection leaves the form as it is. Null fields become "" so the text boxes
            // always get a string.
            if (!Set(ref _selected, value) || value is null) return;
            var p = value.Data;
            _editingId = p.Id;
            Code = p.Code;
            NameAr = p.NameAr;
            NameEn = p.NameEn ?? "";
            Vat = p.VatNumber ?? "";
            Cr = p.CommercialRegistration ?? "";
            Phone = p.Phone ?? "";
            Email = p.Email ?? "";
            Building = p.Address.BuildingNumber ?? "";
            Street = p.Address.StreetName ?? "";
            District = p.Address.District ?? "";
            City = p.Address.City ?? "";
            Postal = p.Address.PostalCode ?? "";
            Additional = p.Address.AdditionalNumber ?? "";
            Terms = p.PaymentTermsDays.ToString(CultureInfo.InvariantCulture);
            // Written with two decimals in invariant culture, so 1500 becomes "1500.00" and a
            // missing limit becomes "".
            CreditLimit = p.CreditLimit?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
            Notes = p.Notes ?? "";
            OnPropertyChanged(nameof(EditorTitle));
        }
    }

    private string _code = "", _nameAr = "", _nameEn = "", _vat = "", _cr = "", _phone = "", _email = "",
        _building = "", _street = "", _district = "", _city = "", _postal = "", _additional = "",
        _terms = "0", _creditLimit = "", _notes = "";

    public string Code { get => _code; set => Set(ref _code, value); }
    public string NameAr { get => _nameAr; set => Set(ref _nameAr, value); }
    public string NameEn { get => _nameEn; set => Set(ref _nameEn, value); }
    public string Vat { get => _vat; set => Set(ref _vat, value); }
    public string Cr { get => _cr; set => Set(ref _cr, value); }
    public string Phone { get => _phone; set => Set(ref _phone, value); }
    public string Email { get => _email; set => Set(ref _email, value); }
    public string Building { get => _building; set => Set(ref _building, value); }
    public string Street { get => _street; set => Set(ref _street, value); }
    public string District { get => _district; set => Set(ref _district, value); }
    public string City { get => _city; set => Set(ref _city, value); }
    public string Postal { get => _postal; set => Set(ref _postal, value); }
    public string Additional { get => _additional; set => Set(ref _additional, value); }
    public string Terms { get => _terms; set => Set(ref _terms, value); }
    public string CreditLimit { get => _creditLimit; set => Set(ref _creditLimit, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var kind = _kind;
        // Only active parties are listed, so a deactivated party drops out of the page.
        var list = await AppHost.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(kind, includeInactive: false));
        _all = list.Select(p => new PartyRow(p)).ToList();
        Filter();
        // The form is reset only when nothing is being edited, so a reload after a save keeps
        // _editingId for reselection.
        if (_editingId is null && CanManage)
            await PrepareNewAsync();
    }, busy: false);

    private void Filter()
    {
        // An empty query keeps every row. Code matches ignore case, while name, phone and VAT use
        // case-sensitive ordinal matches, and a null phone or VAT never matches.
        var q = Search.Trim();
        Rows.Clear();
        foreach (var r in _all.Where(r => q.Length == 0
            || r.Data.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.Data.NameAr.Contains(q, StringComparison.Ordinal)
            || (r.Data.Phone?.Contains(q, StringComparison.Ordinal) ?? false)
            || (r.Data.VatNumber?.Contains(q, StringComparison.Ordinal) ?? false)))
            Rows.Add(r);
        OnPropertyChanged(nameof(Summary));
    }

    private async Task PrepareNewAsync()
    {
        _editingId = null;
        // Writes the field directly and then notifies, which clears the list selection without
        // running the setter that would refill the form.
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        var kind = _kind;
        Code = await AppHost.Run<PartyService, string>(s => s.SuggestCodeAsync(kind));
        NameAr = NameEn = Vat = Cr = Phone = Email = Building = Street = District = City =
            Postal = Additional = Notes = CreditLimit = "";
        Terms = "0";
        OnPropertyChanged(nameof(EditorTitle));
    }

    private async Task SaveAsync()
    {
        // NumberStyles.None accepts digits only: "30" passes, but "-5", " 30" and "1,000" fail.
        if (!int.TryParse(Terms, NumberStyles.None, CultureInfo.InvariantCulture, out var terms))
        {
            ErrorPresenter.Warn("مدة السداد بالأيام يجب أن تكون رقماً صحيحاً.", "تنبيه");
            return;
        }
        if (!ProductsViewModel.TryDec(CreditLimit, out var limit))
        {
            ErrorPresenter.Warn("الحد الائتماني يجب أن يكون رقماً.", "تنبيه");
            return;
        }
        // Code and NameAr go as typed, other text passes through Optional, and the credit limit is
        // sent only for customers.
        var input = new PartyInput(
            Code, NameAr,
            Optional(NameEn), Optional(Vat), Optional(Cr), Optional(Phone), Optional(Email),
            new AddressInput(Optional(Building), Optional(Street), Optional(District),
                Optional(City), Optional(Postal), Optional(Additional)),
            terms,
            Optional(Notes),
            IsCustomer ? limit : null);
        var kind = _kind;
        // Captured before the call. A null id makes the service create a new party.
        var id = _editingId;
        // The returned id is written to _editingId, so a newly created party becomes the one being
        // edited. On failure the method returns before reloading.
        var ok = await RunAsync(async () => _editingId = await AppHost.Run<PartyService, Guid>(s => s.SaveAsync(kind, id, input)), busy: false);
        if (!ok) return;
        await LoadAsync();
        // The Selected setter refills the form from the reloaded data. If the party is not in
        // Rows, the result is null and the form is left unchanged.
        Selected = Rows.FirstOrDefault(r => r.Data.Id == _editingId);
        ErrorPresenter.Info("تم الحفظ.");
    }

    private async Task ToggleAsync()
    {
        if (_selected is null) return;
        var kind = _kind;
        var id = _selected.Data.Id;
        // Flips the current flag. After reload a party that was turned off no longer appears,
        // because only active parties are listed.
        var on = !_selected.Data.IsActive;
        if (await RunAsync(() => AppHost.Run<PartyService>(s => s.SetActiveAsync(kind, id, on)), busy: false))
            await LoadAsync();
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed: "  abc " becomes
    /// "abc", "   " becomes null.
    /// </summary>
    internal static string? Optional(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
