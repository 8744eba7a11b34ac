/*
 * Builds a print queue of barcode labels from the product catalog and sends it to the label
 * printer preview. LoadAsync fills the product list, ApplyFilter copies up to 300 matches into
 * Results, and Add moves products into Queue as LabelRow entries that each carry their own copy
 * count. TotalLabels is a sum over the queue, so every path that changes the queue or a row's
 * Copies raises it by hand. GenerateAsync assigns internal barcodes to queued products that lack
 * one and then reloads, so the rows pick up the new codes. The chosen layout is stored in
 * App.Settings and restored on the next construction.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;

namespace Ralrotix.Desktop.ViewModels;

public sealed class LabelsViewModel : PageViewModel
{
    /// <summary>صفحات الطباعة المعروفة.</summary>
    public static readonly LabelLayout[] Layouts =
    {
        new("38x25", "ملصق 38×25 مم (طابعة ملصقات)", 38, 25, 1, 1),
        new("50x25", "ملصق 50×25 مم (طابعة ملصقات)", 50, 25, 1, 1),
        new("40x30", "ملصق 40×30 مم (طابعة ملصقات)", 40, 30, 1, 1),
        new("58x40", "ملصق 58×40 مم (طابعة ملصقات)", 58, 40, 1, 1),
        new("a4-24", "ورق A4 — 24 ملصقاً (3×8)", 70, 37, 3, 8),
        new("a4-40", "ورق A4 — 40 ملصقاً (4×10)", 52.5, 29.7, 4, 10),
        new("a4-65", "ورق A4 — 65 ملصقاً (5×13)", 38.1, 21.2, 5, 13),
    };

    private Ralrotix.Application.Operations.ProductView? _selectedProduct;
    private LabelRow? _selectedRow;
    private LabelLayout _layout;
    private bool _showStore;
    private List<ProductView> _all = new();
    private string _filter = "";
    private bool _showName = true;
    private bool _showPrice = true;

    public LabelsViewModel(INavigator navigator)
        : base(navigator)
    {
        // If the saved key matches no known layout, for example after a layout was removed, the
        // first entry (38x25) is used instead.
        _layout = Layouts.FirstOrDefault(l => l.Key == App.Settings.LabelLayout) ?? Layouts[0];

        AddCommand = new RelayCommand(() => Add(SelectedProduct), () => SelectedProduct is not null);
        AddAllCommand = new RelayCommand(() =>
        {
            foreach (var p in Results) Add(p);
        }, () => Results.Count > 0);
        RemoveCommand = new RelayCommand(p =>
        {
            if (p is LabelRow r) { Queue.Remove(r); OnPropertyChanged(nameof(TotalLabels)); }
        });
        ClearCommand = new RelayCommand(() => { Queue.Clear(); OnPropertyChanged(nameof(TotalLabels)); }, () => Queue.Count > 0);
        // Each row's copy count becomes its on-hand stock rounded up, with a floor of one: 2.3
        // gives 3, while 0 or a negative quantity gives 1.
        FromStockCommand = new RelayCommand(() =>
        {
            // أصناف المخزون: كل صنف بعدد الوحدات الموجودة فعلياً (مع تقريب للأعلى)
            foreach (var r in Queue)
                r.Copies = Math.Max(1, (int)Math.Ceiling(r.Product.QuantityOnHand))
                                .ToString(CultureInfo.InvariantCulture);
        }, () => Queue.Count > 0);
        // Enabled only while some queued row has no barcode and the session holds the
        // "products.manage" permission.
        GenerateCommand = new AsyncCommand(GenerateAsync,
            () => Queue.Any(r => !r.HasBarcode) && Session.Can("products.manage"));
        PrintCommand = new RelayCommand(Print, () => Queue.Any(r => r.CopiesCount > 0));
    }

    public override string Title => "ملصقات الباركود";

    /// <summary>صفحات الطباعة المتاحة للاختيار.</summary>
    public IReadOnlyList<LabelLayout> LayoutOptions => Layouts;

    public ObservableCollection<ProductView> Results { get; } = new();
    public ObservableCollection<LabelRow> Queue { get; } = new();

    public RelayCommand AddCommand { get; }
    public RelayCommand AddAllCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand FromStockCommand { get; }
    public AsyncCommand GenerateCommand { get; }
    public RelayCommand PrintCommand { get; }

    public string Filter
    {
        get => _filter;
        set
        {
            if (Set(ref _filter, value)) ApplyFilter();
        }
    }

    public ProductView? SelectedProduct
    {
        get => _selectedProduct;
        set => Set(ref _selectedProduct, value);
    }

    public LabelRow? SelectedRow
    {
        get => _selectedRow;
        set => Set(ref _selectedRow, value);
    }

    public bool ShowName
    {
        get => _showName;
        set => Set(ref _showName, value);
    }

    public bool ShowPrice
    {
        get => _showPrice;
        set => Set(ref _showPrice, value);
    }

    public bool ShowStore
    {
        get => _showStore;
        set => Set(ref _showStore, value);
    }

    public string StoreName => Session.TenantName;

    public int TotalLabels => Queue.Sum(r => r.CopiesCount);

    public LabelLayout Layout
    {
        get => _layout;
        set
        {
            // Settings are written only when the value actually changes.
            if (!Set(ref _layout, value)) return;
            App.Settings.LabelLayout = value.Key;
            App.Settings.Save();
        }
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        _all = (await AppHost.Run<CatalogService, IReadOnlyList<ProductView>>(
            s => s.ListProductsAsync(false))).ToList();

        // تحديث ما في الطابور من أسعار/أسماء/باركود حديث يأتي من القاعدة
        foreach (var row in Queue)
        {
            // Rows are matched by product Id. A row whose product is no longer in the list keeps
            // its old data.
            var fresh = _all.FirstOrDefault(p => p.Id == row.Product.Id);
            if (fresh is not null) row.Replace(fresh);
        }

        ApplyFilter();
    });

    private void ApplyFilter()
    {
        Results.Clear();
        // At most 300 products are shown. With a blank filter these are simply the first 300 of
        // the list.
        var matches = string.IsNullOrWhiteSpace(Filter)
            ? _all.Take(300)
            : ProductSearch.Search(_all, Filter, 300);
        foreach (var p in matches) Results.Add(p);
        // Selecting the first result enables AddCommand, whose CanExecute needs a selected
        // product.
        SelectedProduct = Results.FirstOrDefault();
    }

    /// <summary>Enter في مربع البحث: إضافة التطابق التام (باركود الماسح) أو المحدد.</summary>
    public void AddFromSearch()
    {
        // An exact code match, such as a scanned barcode, wins over the highlighted result. The
        // filter is cleared only when something was added, and clearing it reruns ApplyFilter.
        var exact = ProductSearch.ExactCode(_all, Filter);
        Add(exact ?? SelectedProduct);
        if (exact is not null || SelectedProduct is not null) Filter = "";
    }

    private void Add(ProductView? p)
    {
        if (p is null) return;
        // A product already in the queue gets one more copy instead of a second row. Because its
        // Copies changes, the handler attached when that row was created refreshes TotalLabels.
        var existing = Queue.FirstOrDefault(r => r.Product.Id == p.Id);
        if (existing is not null)
        {
            existing.Copies = (existing.CopiesCount + 1).ToString(CultureInfo.InvariantCulture);
            SelectedRow = existing;
            return;
        }

        var row = new LabelRow(p);
        // This handler is attached once per row, so later edits to that row's copy count keep
        // TotalLabels current.
        row.PropertyChanged += (_, e) =>
        {
            // تغيُّر عدد النسخ يعيد حساب الإجمالي
            if (e.PropertyName == nameof(LabelRow.Copies)) OnPropertyChanged(nameof(TotalLabels));
        };
        Queue.Add(row);
        SelectedRow = row;
        OnPropertyChanged(nameof(TotalLabels));
    }

    private async Task GenerateAsync()
    {
        // The Ids are captured before confirmation, so the number shown in the prompt matches what
        // is sent.
        var ids = Queue.Where(r => !r.HasBarcode).Select(r => r.Product.Id).ToList();
        if (!ErrorPresenter.Confirm($"إعطاء {ids.Count} صنف باركوداً داخلياً (EAN-13 يبدأ بالرقم 2) وحفظه في بطاقة الصنف؟",
                                    "توليد باركود")) return;

        var count = 0;
        // When RunAsync reports failure, the method stops without reloading or showing a success
        // message.
        if (!await RunAsync(async () => count = await AppHost.Run<CatalogService, int>(
                s => s.AssignInternalBarcodesAsync(ids)))) return;

        // The reload passes the newly assigned barcodes into the queued rows through Replace.
        await LoadAsync();
        ErrorPresenter.Info($"تم توليد باركود لـ {count} صنف.", "ميجال المحاسبي");
    }

    private void Print()
    {
        // Each row is expanded into one item per copy. A row with 3 copies adds 3 identical items,
        // and a row with 0 adds none.
        var items = new List<LabelItem>();
        foreach (var r in Queue)
            for (var i = 0; i < r.CopiesCount; i++)
                items.Add(new LabelItem(r.Code, r.Name, r.Barcode, r.ShelfPrice));

        // The limit is checked on the fully expanded count, so 2 rows of 2600 copies (5200 items)
        // are refused as a whole.
        if (items.Count > 5000)
        {
            ErrorPresenter.Warn("الحد الأقصى 5000 ملصق في المرة الواحدة.", "تنبيه");
            return;
        }

        // باركود غير صالح يطيح بالطباعة كلها — افحصها قبل فتح النافذة
        try
        {
            // Only rows that will actually print are encoded. The encoded result is discarded
            // because this pass exists only to surface a ValidationException.
            foreach (var r in Queue.Where(r => r.CopiesCount > 0)) Barcodes.Encode(r.Barcode);
        }
        catch (ValidationException ex)
        {
            ErrorPresenter.Warn(ex.Message + "\nعدّل الباركود في بطاقة الصنف أو استخدم «توليد باركود».", "تنبيه");
            return;
        }

        LabelPrinter.Preview(items, new LabelOptions(Layout, ShowName, ShowPrice,
                                                     ShowStore, StoreName));
    }
}
