/*
 * A desktop page for managing customer vehicles. It lists vehicles matching a search box through
 * WorkshopService, keeps the same vehicle selected across reloads, and shows the selected
 * vehicle's service visits and billed total. It also runs an edit form that validates the owner
 * and numeric fields before saving, and can register a new customer and pick them as the owner.
 * Changing Search or Selected starts a reload without waiting for it, so history loads use a
 * counter to discard stale results. EstimateLineRow is a separate editable estimate line for a
 * part or labor, whose part choice fills in the description and price.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

using Ralrotix.Application.Identity;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Workshop;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// قاعدة مركبات العملاء: البحث في السيارات، وإضافتها وتعديل بياناتها مع مالكها،
/// وتسجيل عميل جديد بسرعة، وعرض سجل صيانة كل سيارة وإجمالي ما فُوتر عليها.
/// </summary>
public sealed class VehiclesViewModel : PageViewModel
{
    public VehiclesViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        // A null vehicle clears every form field, so the form saves as a new vehicle. Both New and
        // Edit depend on the "workshop.manage" permission.
        NewCommand = new RelayCommand(() => BeginEdit(null), () => CanManage);
        EditCommand = new RelayCommand(() => BeginEdit(_selected), () => CanManage && _selected is not null);
        CancelEditCommand = new RelayCommand(() => { IsEditing = false; });
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage && _editing);
        // The trimmed name must have at least two characters, so " A " (trimmed to "A") leaves the
        // command disabled.
        AddCustomerCommand = new AsyncCommand(AddCustomerAsync,
            () => CanManage && _newCustomerName.Trim().Length >= 2);

        // A new work order can only be opened for a selected vehicle whose IsActive is true.
        OpenWorkOrderCommand = new RelayCommand(() =>
        {
            if (_selected is not null)
                Navigator.Navigate(new WorkOrderViewModel(Navigator, vehicleId: _selected.Id));
        }, () => CanManage && _selected?.IsActive == true);

        // The visit comes in as the command parameter, and any other parameter type is ignored.
        OpenVisitCommand = new RelayCommand(p =>
        {
            if (p is VehicleHistoryEntry v)
                Navigator.Navigate(new WorkOrderViewModel(Navigator, id: v.WorkOrderId));
        });
    }

    public override string Title => "السيارات وسجل الصيانة";

    private bool CanManage => Session.Can("workshop.manage");

    public ObservableCollection<VehicleView> Rows { get; } = new();
    public ObservableCollection<PartyView> Customers { get; } = new();
    public ObservableCollection<VehicleHistoryEntry> Visits { get; } = new();

    private string _search = "";
    public string Search
    {
        get => _search;
        // When Set reports a change, a reload starts without being awaited, so typing quickly can
        // start overlapping loads.
        set { if (Set(ref _search, value ?? "")) _ = LoadAsync(); }
    }

    private VehicleView? _selected;
    public VehicleView? Selected
    {
        get => _selected;
        set
        {
            // Picking a vehicle starts a history load without waiting for it, and LoadHistoryAsync
            // discards any reply that a newer selection has overtaken.
            if (Set(ref _selected, value))
                _ = LoadHistoryAsync();
        }
    }

    private VehicleHistory? _history;
    /// <summary>
    /// This has no setter, so LoadHistoryAsync raises its change notice after each load. While
    /// _history is null it shows the prompt to choose a vehicle.
    /// </summary>
    public string HistoryTitle => _history is null
        ? "اختر سيارة لعرض سجل صيانتها"
        : $"سجل صيانة {_history.Vehicle.DisplayName} — {_history.Visits.Count} زيارة — إجمالي المفوتر {_history.TotalSpent:N2} ريال";

    // ---------------------------------------------------------------- التحرير

    private Guid? _editingId;
    /// <summary>
    /// SaveCommand reads this flag, so saving is only possible while the form is open.
    /// </summary>
    private bool _editing;
    public bool IsEditing
    {
        get => _editing;
        private set => Set(ref _editing, value);
    }

    /// <summary>
    /// The title depends on _editingId, so BeginEdit raises the change notice for it by hand.
    /// </summary>
    public string EditTitle => _editingId is null ? "سيارة جديدة" : "تعديل بيانات السيارة";

    private string _plate = "", _vin = "", _make = "", _model = "", _year = "",
        _color = "", _odometer = "", _notes = "";

    public PartyView? Customer
    {
        get => _customer;
        set => Set(ref _customer, value);
    }
    private PartyView? _customer;

    public string Plate { get => _plate; set => Set(ref _plate, value ?? ""); }
    public string Vin { get => _vin; set => Set(ref _vin, value ?? ""); }
    public string Make { get => _make; set => Set(ref _make, value ?? ""); }
    public string Model { get => _model; set => Set(ref _model, value ?? ""); }
    public string Year { get => _year; set => Set(ref _year, value ?? ""); }
    public string Color { get => _color; set => Set(ref _color, value ?? ""); }
    public string Odometer { get => _odometer; set => Set(ref _odometer, value ?? ""); }
    public string Notes { get => _notes; set => Set(ref _notes, value ?? ""); }

    private string _newCustomerName = "", _newCustomerPhone = "", _newCustomerVat = "";
    public string NewCustomerName { get => _newCustomerName; set => Set(ref _newCustomerName, value ?? ""); }
    public string NewCustomerPhone { get => _newCustomerPhone; set => Set(ref _newCustomerPhone, value ?? ""); }
    public string NewCustomerVat { get => _newCustomerVat; set => Set(ref _newCustomerVat, value ?? ""); }

    // ---------------------------------------------------------------- أوامر

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand AddCustomerCommand { get; }
    public RelayCommand OpenWorkOrderCommand { get; }
    public RelayCommand OpenVisitCommand { get; }

    // ---------------------------------------------------------------- التنقل

    public override Task OnActivatedAsync() => LoadAsync();

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The id and search text are captured before the await, so edits made during the request
        // don't mix into this pass.
        var id = _selected?.Id;
        var search = _search;

        var rows = await AppHost.Run<WorkshopService, IReadOnlyList<VehicleView>>(s =>
            s.ListVehiclesAsync(search));

        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);

        // Customers load only the first time. AddCustomerAsync reloads them itself after
        // registering a customer.
        if (Customers.Count == 0)
            await LoadCustomersAsync();

        // إبقاء الاختيار على السيارة نفسها بعد التحديث/البحث.
        _selected = Rows.FirstOrDefault(r => r.Id == id);
        // The backing field is set directly so the Selected setter doesn't start a second history
        // load. If the vehicle has dropped out of the results, the selection becomes null and the
        // history clears.
        OnPropertyChanged(nameof(Selected));
        await LoadHistoryAsync();
    }, false);

    private async Task LoadCustomersAsync()
    {
        var rows = await AppHost.Run<PartyService, IReadOnlyList<PartyView>>(s =>
            s.ListAsync(PartyKind.Customer, false));
        Customers.Clear();
        foreach (var c in rows) Customers.Add(c);
    }

    private int _historyLoad;

    private async Task LoadHistoryAsync()
    {
        // Each call takes a ticket. For example, selecting A (ticket 1) and then B (ticket 2)
        // means A's late reply fails 1 != 2 and is dropped, and B's call raises the title update.
        var load = ++_historyLoad;
        Visits.Clear();
        _history = null;
        var v = _selected;
        if (v is not null)
        {
            try
            {
                // If the request fails, the message goes to Error and _history stays null, so the
                // title falls back to the prompt.
                var history = await AppHost.Run<WorkshopService, VehicleHistory>(s => s.GetHistoryAsync(v.Id));
                if (load != _historyLoad) return;
                _history = history;
                foreach (var e in _history.Visits) Visits.Add(e);
            }
            catch (Exception ex) { Error = ex.Message; }
        }
        OnPropertyChanged(nameof(HistoryTitle));
    }

    private void BeginEdit(VehicleView? v)
    {
        _editingId = v?.Id;
        // The owner is looked up in the loaded customer list. If it isn't there, Customer stays
        // null and SaveAsync refuses to save.
        Customer = v is null ? null : Customers.FirstOrDefault(c => c.Id == v.CustomerId);
        Plate = v?.PlateNumber ?? "";
        Vin = v?.Vin ?? "";
        Make = v?.Make ?? "";
        Model = v?.Model ?? "";
        // Invariant formatting lets TryInt parse the value back unchanged.
        Year = v?.Year?.ToString(CultureInfo.InvariantCulture) ?? "";
        Color = v?.Color ?? "";
        Odometer = v?.LastOdometer?.ToString(CultureInfo.InvariantCulture) ?? "";
        Notes = v?.Notes ?? "";
        OnPropertyChanged(nameof(EditTitle));
        IsEditing = true;
    }

    private async Task AddCustomerAsync()
    {
        // Only the name is trimmed. The phone and VAT number are passed on as typed.
        var input = new QuickCustomerInput(_newCustomerName.Trim(), _newCustomerPhone, _newCustomerVat);
        var id = Guid.Empty;
        // If RunAsync returns false, the method stops and the typed fields are kept. The id is
        // only assigned inside the lambda when registration succeeds.
        if (!await RunAsync(async () =>
                id = await AppHost.Run<WorkshopService, Guid>(s => s.RegisterCustomerAsync(input)), true))
            return;

        // The list is reloaded so the new customer is in it before being picked as the owner.
        await LoadCustomersAsync();
        Customer = Customers.FirstOrDefault(c => c.Id == id);
        NewCustomerName = NewCustomerPhone = NewCustomerVat = "";
    }

    private async Task SaveAsync()
    {
        if (_customer is null)
        {
            Error = "اختر مالك السيارة أو سجّل عميلاً جديداً.";
            return;
        }

        // Empty year or odometer fields become null and are allowed, but any other non-integer
        // text blocks the save.
        if (!TryInt(_year, out var year) || !TryInt(_odometer, out var odometer))
        {
            Error = "سنة الصنع وقراءة العداد أرقام فقط.";
            return;
        }

        var input = new VehicleInput(_customer.Id, _plate, _vin, _make, _model,
            year, _color, odometer, _notes);

        // A null _editingId means the vehicle is created rather than updated.
        var editingId = _editingId;
        var id = Guid.Empty;
        if (!await RunAsync(async () => id = await AppHost.Run<WorkshopService, Guid>(
                s => s.SaveVehicleAsync(editingId, input)), true))
            return;

        IsEditing = false;
        // LoadAsync keeps the previous selection. Setting Selected to the saved id afterwards
        // moves to a newly created vehicle and reloads its history.
        await LoadAsync();
        Selected = Rows.FirstOrDefault(r => r.Id == id);
    }

    /// <summary>
    /// يقبل الأرقام الشرقية وفواصل الآلاف («12,000» و«12٬000») كما يدخلها الموظف،
    /// فينظّفها قبل أن يحاول تحليلها.
    /// </summary>
    internal static bool TryInt(string text, out int? value)
    {
        value = null;
        var t = Normalize(text);
        // Blank input counts as valid with a null value, which is what makes the year and odometer
        // optional.
        if (t.Length == 0) return true;
        // Thousands separators are already removed by Normalize, so "١٢٬٠٠٠" becomes "12000" and
        // parses to 12000.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return false;
        value = n;
        return true;
    }

    internal static string Normalize(string text)
    {
        // Commas and U+066C are removed, U+0660–U+0669 map to '0'–'9', and U+066B becomes '.'.
        // That means "12٫5" turns into "12.5", which the integer parse then rejects.
        return new string((text ?? "").Trim()
                .Replace(",", "")
                .Replace("٬", "")
                .Select(ch => ch is >= '\u0660' and <= '\u0669'
                    ? (char)('0' + (ch - '\u0660'))   // أرقام شرقية → غربية
                    : ch is '\u066B' ? '.' : ch)
                .ToArray());
    }
}

/// <summary>
/// بند في تقدير أمر الشغل: قطعة غيار أو أجور عمل.
/// </summary>
public sealed class EstimateLineRow : ObservableObject
{
    public EstimateLineRow(bool isPart) => IsPart = isPart;

    public bool IsPart { get; }

    public string Kind => IsPart ? "قطعة غيار" : "أجور عمل";

    private ProductView? _part;
    public ProductView? Part
    {
        get => _part;
        set
        {
            // Nothing is filled in when the part is unchanged or cleared. The description is only
            // replaced when it is blank or "—", but the price is always overwritten, so 12.50
            // becomes "12.5".
            if (!Set(ref _part, value) || value is null) return;
            if (string.IsNullOrWhiteSpace(_description) || _description == "—")
                Description = value.NameAr;
            Price = value.SalePrice.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    private string _description = "";
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    private string _quantity = "1";
    public string Quantity { get => _quantity; set => Set(ref _quantity, value ?? ""); }

    private string _price = "0";
    public string Price { get => _price; set => Set(ref _price, value ?? ""); }

    private string _discount = "0";
    public string Discount { get => _discount; set => Set(ref _discount, value ?? ""); }

    /// <summary>
    /// Total is assigned from outside this class, and TotalText shows an empty string while it is
    /// zero.
    /// </summary>
    public decimal Total { get; set; }

    /// <summary>ما صُرف من المخزن لهذا البند.</summary>
    public decimal Issued { get; set; }
    public decimal Remaining { get; set; }

    /// <summary>
    /// Parts show issued over required quantity. For example, 2 issued with 3 remaining shows "2 /
    /// 5".
    /// </summary>
    public string IssuedText => IsPart ? $"{Issued:0.##} / {Issued + Remaining:0.##}" : "—";
    public string TotalText => Total == 0 ? "" : Total.ToString("N2", CultureInfo.InvariantCulture);

    private string _move = "";
    /// <summary>نوع الحركة بعد حفظ الأمر (للعرض فقط).</summary>
    public string Move { get => _move; set => Set(ref _move, value ?? ""); }
}
