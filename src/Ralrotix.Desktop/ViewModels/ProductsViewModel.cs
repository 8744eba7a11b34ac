/*
 * Drives the products page: it loads the unit, tax-code and category lookups and the product list,
 * filters rows in memory, and edits one product at a time through string-typed form fields.
 * Selecting a row copies its data into the form and sets the editing id. Saving parses the form
 * into a ProductInput, sends it through AppHost, reloads the list and reselects the saved row. The
 * product image can be stored or removed only once the product has an id. PartyRow is a separate
 * display wrapper that turns a PartyView into grid-ready strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Catalog;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

public sealed class ProductsViewModel : PageViewModel
{
    /// <summary>
    /// Holds every product from the last load; Rows is rebuilt from it by Filter, so searching
    /// needs no server call.
    /// </summary>
    private List<ProductRow> _all = [];
    private ProductRow? _selected;
    /// <summary>
    /// Null means the form describes a new product. It is set from the selected row or after a
    /// save, and drives EditorTitle, IsNew, ImageHint and whether an image can be stored or
    /// removed.
    /// </summary>
    private Guid? _editingId;
    private string _search = "";
    private ProductTypeOption _type;
    private LookupItem? _category;
    private LookupItem? _unit;
    private TaxCodeView? _tax;
    private bool _showInactive;
    private bool _includesTax;
    private byte[]? _image;

    public ObservableCollection<ProductRow> Rows { get; } = new();
    public ObservableCollection<LookupItem> Categories { get; } = new();
    public ObservableCollection<LookupItem> Units { get; } = new();
    public ObservableCollection<TaxCodeView> TaxCodes { get; } = new();

    public ProductsViewModel(INavigator navigator) : base(navigator)
    {
        Types =
        [
            new(ProductType.Stock, "صنف مخزني"),
            new(ProductType.Service, "خدمة"),
        ];
        _type = Types[0];
        NewCommand = new AsyncCommand(NewAsync, () => CanManage);
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage);
        ToggleActiveCommand = new AsyncCommand(ToggleAsync, () => CanManage);
        AddCategoryCommand = new AsyncCommand(AddCategoryAsync, () => CanManage);
        PickImageCommand = new AsyncCommand(PickImageAsync, () => CanManage);
        // Removing an image also requires a saved product and an image currently loaded.
        RemoveImageCommand = new AsyncCommand(RemoveImageAsync, () => CanManage && _editingId is not null && _image is not null);
    }

    public AsyncCommand PickImageCommand { get; }
    public AsyncCommand RemoveImageCommand { get; }

    public byte[]? Image
    {
        get => _image;
        // HasImage is computed from _image, so it gets its own change notice whenever Image
        // changes.
        private set { if (Set(ref _image, value)) OnPropertyChanged(nameof(HasImage)); }
    }

    public bool HasImage => _image is not null;

    public string ImageHint => _editingId is null ? "احفظ الصنف أولاً ثم أضف صورته." : "JPEG أو PNG — تُصغَّر تلقائياً.";

    private async Task LoadImageAsync(Guid id)
    {
        try
        {
            // If the load throws, the failure is swallowed and Image stays null.
            var bytes = await AppHost.Run(s => s.GetProductImageAsync(id));
            // After the await, the user may have selected another product; the id check keeps a
            // late reply from showing the wrong image.
            if (_editingId == id) Image = bytes;
        }
        catch { }
    }

    private async Task PickImageAsync()
    {
        // A new, unsaved product has no id to attach an image to, so nothing happens.
        if (_editingId is not { } id) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "صور (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        if (dialog.ShowDialog() != true) return;
        byte[] bytes;
        try
        {
            // A file that cannot be read or decoded is reported as a warning, and nothing is sent.
            bytes = Controls.ImageTools.LoadThumbnail(dialog.FileName);
        }
        catch (Exception ex)
        {
            ErrorPresenter.Warn("تعذر قراءة الصورة. تأكد أنها صورة JPEG أو PNG سليمة.\n" + ex.Message);
            return;
        }
        // Image changes only if RunAsync reports that the store call succeeded.
        if (await RunAsync(() => AppHost.Run(s => s.SetProductImageAsync(id, bytes)), notify: false))
            Image = bytes;
    }

    private async Task RemoveImageAsync()
    {
        if (_editingId is not { } id || !ErrorPresenter.Confirm("حذف صورة الصنف؟")) return;
        if (await RunAsync(() => AppHost.Run(s => s.SetProductImageAsync(id, null)), notify: false))
            Image = null;
    }

    public override string Title => "الأصناف";
    public bool CanManage => Session.Can("products.manage");

    public IReadOnlyList<ProductTypeOption> Types { get; }
    public AsyncCommand NewCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand ToggleActiveCommand { get; }
    public AsyncCommand AddCategoryCommand { get; }

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Filter(); }
    }

    public bool ShowInactive
    {
        get => _showInactive;
        // Changing the filter reloads from the server because inactive products are excluded at
        // query time; the returned task is not awaited.
        set { if (Set(ref _showInactive, value)) LoadAsync(); }
    }

    public string Summary => $"{Rows.Count} صنف";
    public string EditorTitle => _editingId is null ? "صنف جديد" : "تعديل: " + Code;
    public bool IsNew => _editingId is null;
    /// <summary>
    /// Reads "activate" only when the selected product is inactive; with no selection it shows the
    /// deactivate text.
    /// </summary>
    public string ToggleText => _selected?.Data.IsActive == false ? "تفعيل الصنف" : "إيقاف الصنف";

    public ProductRow? Selected
    {
        get => _selected;
        set
        {
            // Clearing the selection leaves the form as it was.
            if (!Set(ref _selected, value) || value is null) return;
            ProductView p = value.Data;
            _editingId = p.Id;
            Code = p.Code;
            NameAr = p.NameAr;
            NameEn = p.NameEn ?? "";
            // First throws if the product's type has no matching entry in Types.
            Type = Types.First(t => t.Type == p.Type);
            // A lookup that is not loaded or not found leaves the field null; SaveAsync then
            // rejects a null Unit or Tax.
            Category = Categories.FirstOrDefault(c => c.Id == p.CategoryId);
            Unit = Units.FirstOrDefault(u => u.Id == p.UnitId);
            Tax = TaxCodes.FirstOrDefault(t => t.Id == p.TaxCodeId);
            // Uses invariant culture with up to four decimals, e.g. 12.5000 becomes "12.5" and 10
            // becomes "10"; TryDec reads it back.
            Price = p.SalePrice.ToString("0.####", CultureInfo.InvariantCulture);
            Wholesale = p.WholesalePrice?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";
            IncludesTax = p.PriceIncludesTax;
            Reorder = p.ReorderLevel?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";
            Barcodes = string.Join(Environment.NewLine, p.Barcodes);
            Description = p.Description ?? "";
            // The old image is cleared first, so the previous product's picture is not shown while
            // the new one loads.
            Image = null;
            _ = LoadImageAsync(p.Id);
            RaiseEditor();
        }
    }

    // الحقول
    private string _code = "", _nameAr = "", _nameEn = "", _price = "", _wholesale = "",
        _reorder = "", _barcodes = "", _description = "";
    public string Code { get => _code; set => Set(ref _code, value); }
    public string NameAr { get => _nameAr; set => Set(ref _nameAr, value); }
    public string NameEn { get => _nameEn; set => Set(ref _nameEn, value); }
    public ProductTypeOption Type
    {
        get => _type;
        set { if (Set(ref _type, value)) OnPropertyChanged(nameof(IsStockType)); }
    }
    public bool IsStockType => Type.Type == ProductType.Stock;
    public LookupItem? Category { get => _category; set => Set(ref _category, value); }
    public LookupItem? Unit { get => _unit; set => Set(ref _unit, value); }
    public TaxCodeView? Tax { get => _tax; set => Set(ref _tax, value); }
    public string Price { get => _price; set => Set(ref _price, value); }
    public string Wholesale { get => _wholesale; set => Set(ref _wholesale, value); }
    public bool IncludesTax { get => _includesTax; set => Set(ref _includesTax, value); }
    public string Reorder { get => _reorder; set => Set(ref _reorder, value); }
    public string Barcodes { get => _barcodes; set => Set(ref _barcodes, value); }
    public string Description { get => _description; set => Set(ref _description, value); }

    private void RaiseEditor() { OnPropertyChanged(nameof(EditorTitle)); OnPropertyChanged(nameof(IsNew)); OnPropertyChanged(nameof(ToggleText)); OnPropertyChanged(nameof(ImageHint)); }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Lookups load only while Units is empty, so later loads refresh only the product list.
        if (Units.Count == 0)
        {
            foreach (var u in await AppHost.Run(s => s.ListUnitsAsync())) Units.Add(u);
            foreach (var t in await AppHost.Run(s => s.ListTaxCodesAsync())) TaxCodes.Add(t);
            await ReloadCategoriesAsync();
        }
        // Copied to a local so the lambda sends the value that was current when the load started.
        bool includeInactive = ShowInactive;
        var products = await AppHost.Run(s => s.ListProductsAsync(includeInactive));
        _all = products.Select(p => new ProductRow(p)).ToList();
        Filter();
        // After a plain load with nothing being edited, a user who can manage products gets a
        // fresh new-product form.
        if (_editingId is null && CanManage) await PrepareNewAsync();
    }, notify: false);

    private async Task ReloadCategoriesAsync()
    {
        Categories.Clear();
        foreach (var c in await AppHost.Run(s => s.ListCategoriesAsync())) Categories.Add(c);
    }

    private void Filter()
    {
        string q = Search.Trim();
        Rows.Clear();
        // An empty query keeps every row. Code and English name match case-insensitively, while
        // the Arabic name and barcodes use ordinal matching; e.g. "ab" matches code "AB-1".
        foreach (var r in _all.Where(r => q.Length == 0
            || r.Data.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.Data.NameAr.Contains(q, StringComparison.Ordinal)
            || (r.Data.NameEn?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || r.Data.Barcodes.Any(b => b.Contains(q, StringComparison.Ordinal))))
            Rows.Add(r);
        OnPropertyChanged(nameof(Summary));
    }

    private async Task PrepareNewAsync()
    {
        // Writes the backing field rather than Selected, because the setter would copy a row back
        // into the form.
        _editingId = null; _selected = null; OnPropertyChanged(nameof(Selected));
        Code = await AppHost.Run(s => s.SuggestProductCodeAsync());
        NameAr = NameEn = Price = Wholesale = Reorder = Barcodes = Description = "";
        Type = Types[0];
        Category = Categories.FirstOrDefault();
        Unit = Units.FirstOrDefault();
        // Prefers the tax code "S15" and falls back to the first one listed.
        Tax = TaxCodes.FirstOrDefault(t => t.Code == "S15") ?? TaxCodes.FirstOrDefault();
        IncludesTax = false;
        Image = null;
        RaiseEditor();
    }

    private Task NewAsync() => RunAsync(PrepareNewAsync, notify: false);

    private async Task SaveAsync()
    {
        if (Unit is null || Tax is null) { ErrorPresenter.Warn("اختر الوحدة ورمز الضريبة."); return; }
        // TryDec accepts blank text as null, so the price needs an extra null check to be
        // required.
        if (!TryDec(Price, out decimal? price) || price is null)
        {
            ErrorPresenter.Warn("أدخل سعر البيع (رقم صحيح أو عشري).");
            return;
        }
        // Wholesale price and reorder level may be left blank and are sent as null.
        if (!TryDec(Wholesale, out decimal? whol) || !TryDec(Reorder, out decimal? reorder))
        {
            ErrorPresenter.Warn("سعر الجملة وحد الطلب يجب أن يكونا أرقاماً.");
            return;
        }
        // Line breaks, Latin commas and Arabic commas all separate barcodes, e.g. "123,
        // 456\r\n789" gives three entries with blanks dropped.
        List<string> barcodes = Barcodes
            .Split(['\r', '\n', ',', '،'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        var input = new ProductInput(
            Code, NameAr, string.IsNullOrWhiteSpace(NameEn) ? null : NameEn, Type.Type, Category?.Id, Unit.Id,
            price.Value, whol, IncludesTax, Tax.Id, reorder,
            string.IsNullOrWhiteSpace(Description) ? null : Description, barcodes);
        // A null id asks the service to create the product; otherwise it updates that product.
        Guid? id = _editingId;
        Guid savedId = default;
        if (!await RunAsync(async () =>
        {
            savedId = await AppHost.Run(s => s.SaveProductAsync(id, input));
        }, notify: false)) return;
        // Setting the id before reloading stops LoadAsync from resetting the form to a new
        // product.
        _editingId = savedId;
        await LoadAsync();
        // If the saved row is hidden by the current search, Selected becomes null and the form
        // keeps what was typed.
        Selected = Rows.FirstOrDefault(r => r.Data.Id == savedId);
        ErrorPresenter.Info("تم حفظ الصنف.");
    }

    private async Task ToggleAsync()
    {
        if (_selected is null) return;
        Guid id = _selected.Data.Id;
        bool activate = !_selected.Data.IsActive;
        if (!await RunAsync(() => AppHost.Run(s => s.SetProductActiveAsync(id, activate)), notify: false)) return;
        // Clearing the id makes the reload open a blank new-product form.
        _editingId = null;
        await LoadAsync();
    }

    private async Task AddCategoryAsync()
    {
        PromptWindow? win = PromptWindow.Ask("تصنيف جديد", "أدخل اسم التصنيف الجديد.", "اسم التصنيف *");
        if (win is null) return;
        string name = win.Text;
        Guid id = default;
        // Nothing is reloaded if the prompt was cancelled or the add failed.
        if (!await RunAsync(async () => { id = await AppHost.Run(s => s.AddCategoryAsync(name)); }, notify: false)) return;
        await ReloadCategoriesAsync();
        // Selects the newly added category in the form.
        Category = Categories.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Blank or whitespace text succeeds with a null value. Other text is passed to
    /// Amount.TryParseAny with 4, and parse failure returns false.
    /// </summary>
    internal static bool TryDec(string text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!Amount.TryParseAny(text, out decimal d, 4)) return false;
        value = d;
        return true;
    }
}

/// <summary>
/// Exposes a PartyView as display strings: null text fields become empty, the balance is formatted
/// as money, and Status is blank for active parties.
/// </summary>
public sealed record PartyRow(PartyView Data)
{
    public string Code => Data.Code;
    public string Name => Data.NameAr;
    public string Vat => Data.VatNumber ?? "";
    public string Phone => Data.Phone ?? "";
    public string City => Data.Address.City ?? "";
    public string Balance => Display.Money(Data.Balance);
    public string Status => Data.IsActive ? "" : "موقوف";
}
