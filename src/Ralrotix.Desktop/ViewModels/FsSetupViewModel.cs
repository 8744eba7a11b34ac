/*
 * Runs the branch setup screen. Loading fetches the branches, re-selects the current one, then the
 * saved one, then the first, and copies that branch's settings into editable properties. It then
 * fetches that branch's tables, plus the stations, which are not tied to a branch. Picking another
 * branch through the Branch setter repeats that per-branch load asynchronously. Applying an
 * activity, saving settings and saving stations each write through AppHost and then reload
 * everything, while saving tables reloads only the selected branch. Every command requires the
 * fs.menu permission, and some also need a selected or configured branch.
 */
using System.Collections.ObjectModel;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// إعداد الفرع: اختيار النشاط يطبّق افتراضيات الوحدات (مسار الموظف)، مع إمكانية التعديل المتقدم، والمحطات والطاولات.
/// </summary>
public sealed class FsSetupViewModel : PageViewModel
{
    public ObservableCollection<Application.FoodService.BranchSettingsView> Branches { get; } = [];
    public ObservableCollection<FsStationRow> Stations { get; } = [];
    public ObservableCollection<FsTableRow> Tables { get; } = [];

    /// <summary>أنشطة معروضة للاختيار — كل منها افتراضيات وحدات مختلفة.</summary>
    public IReadOnlyList<Choice<BusinessType>> Activities { get; } =
    [
        new Choice<BusinessType>(BusinessType.Restaurant, "مطعم — طاولات ومطبخ وتوصيل"),
        new Choice<BusinessType>(BusinessType.Cafe, "كافيه — باريستا ومطبخ وأرقام استلام"),
        new Choice<BusinessType>(BusinessType.Bakery, "مخبز وحلويات — إنتاج وطلبات مسبقة"),
        new Choice<BusinessType>(BusinessType.FoodTruck, "عربة طعام — بيع سريع بأرقام استلام")
    ];

    private Application.FoodService.BranchSettingsView? _branch;
    private Choice<BusinessType>? _activity;
    private bool _tables, _kitchen, _pre, _delivery, _payOnClose;
    private string _header = "";

    public FsSetupViewModel(INavigator navigator) : base(navigator)
    {
        // Applying an activity needs both a branch and an activity; saving settings is allowed
        // only once the branch is configured.
        ApplyActivityCommand = new AsyncCommand(ApplyActivityAsync, () => _branch is not null && _activity is not null && CanManage);
        SaveCommand = new AsyncCommand(SaveAsync, () => _branch is { Configured: true } && CanManage);
        // A new station's sort continues the numbering, so three existing rows give "4".
        AddStationCommand = new RelayCommand(() => Stations.Add(new FsStationRow { Sort = (Stations.Count + 1).ToString() }), () => CanManage);
        SaveStationsCommand = new AsyncCommand(SaveStationsAsync, () => CanManage);
        // A new table gets a numbered default name, the default area and a sort of count+1.
        AddTableCommand = new RelayCommand(() => Tables.Add(new FsTableRow { Name = $"طاولة {Tables.Count + 1}", Area = "الصالة", Sort = (Tables.Count + 1).ToString() }), () => CanManage && _branch is not null);
        SaveTablesCommand = new AsyncCommand(SaveTablesAsync, () => CanManage && _branch is not null);
    }

    public override string Title => "إعداد الفروع";
    public bool CanManage => Session.Can("fs.menu");

    // ── الفرع المحدد ──
    public Application.FoodService.BranchSettingsView? Branch
    {
        get => _branch;
        // The per-branch reload is started but not awaited, so it finishes after the setter
        // returns.
        set { if (Set(ref _branch, value)) _ = SelectAsync(); }
    }
    public Choice<BusinessType>? Activity { get => _activity; set => Set(ref _activity, value); }

    public bool TablesEnabled { get => _tables; set => Set(ref _tables, value); }
    public bool KitchenEnabled { get => _kitchen; set => Set(ref _kitchen, value); }
    public bool PreOrdersEnabled { get => _pre; set => Set(ref _pre, value); }
    public bool DeliveryEnabled { get => _delivery; set => Set(ref _delivery, value); }
    public bool PayOnClose { get => _payOnClose; set => Set(ref _payOnClose, value); }
    public string ReceiptHeader { get => _header; set => Set(ref _header, value); }
    public bool IsConfigured => _branch?.Configured ?? false;

    public string StatusText => _branch is null ? "" : _branch.Configured
        ? "الفرع مُعدّ — عدّل الوحدات ثم «حفظ الإعدادات»."
        : "الإعداد الأول: اختر نشاط الفرع ثم «تطبيق النشاط» لتفعيل وحداته الافتراضية وإنشاء المحطات والطاولات.";

    public AsyncCommand ApplyActivityCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public RelayCommand AddStationCommand { get; }
    public AsyncCommand SaveStationsCommand { get; }
    public RelayCommand AddTableCommand { get; }
    public AsyncCommand SaveTablesCommand { get; }

    // ── التحميل ──
    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Keeps the current selection across reloads; on first load it falls back to the branch id
        // saved in app settings.
        var keep = _branch?.BranchId ?? App.Settings.FsBranchId;
        var branches = await AppHost.Run(s => s.ListBranchesAsync());
        Branches.Clear();
        foreach (var b in branches) Branches.Add(b);
        // Assigns the field directly rather than the Branch setter, so SelectAsync is not started
        // a second time; notification is raised by hand and the per-branch load is awaited inline.
        _branch = Branches.FirstOrDefault(b => keep is { } k && b.BranchId == k) ?? Branches.FirstOrDefault();
        OnPropertyChanged(nameof(Branch));
        await SelectCoreAsync();
        // المحطات عامة (غير مقيّدة بفرع).
        var stations = await AppHost.Run(s => s.ListStationsAsync());
        Stations.Clear();
        foreach (var x in stations)
            Stations.Add(new FsStationRow { Id = x.Id, Code = x.Code, Name = x.Name, Sort = x.SortOrder.ToString(), IsActive = x.IsActive });
    });

    private Task SelectAsync() => RunAsync(SelectCoreAsync);

    private async Task SelectCoreAsync()
    {
        // Captures the branch before the await, so the later check can tell whether the selection
        // changed meanwhile.
        var b = _branch;
        if (b is null) return;
        Activity = Activities.FirstOrDefault(a => a.Value == b.BusinessType);
        TablesEnabled = b.TablesEnabled;
        KitchenEnabled = b.KitchenEnabled;
        PreOrdersEnabled = b.PreOrdersEnabled;
        DeliveryEnabled = b.DeliveryEnabled;
        // The single flag maps OnClose to true; on save, false is written back as OnOrder.
        PayOnClose = b.DineInPayTiming == PayTiming.OnClose;
        ReceiptHeader = b.ReceiptHeader ?? "";
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(StatusText));
        var tables = await AppHost.Run(s => s.ListTablesAsync(b.BranchId));
        // If another branch was selected while tables were loading, these results are dropped so
        // one branch's tables never show under another.
        if (!ReferenceEquals(_branch, b)) return;
        Tables.Clear();
        foreach (var t in tables)
            Tables.Add(new FsTableRow { Id = t.Id, Name = t.Name, Area = t.Area ?? "", Seats = t.Seats.ToString(), Sort = t.SortOrder.ToString(), IsActive = t.IsActive });
    }

    /// <summary>تطبيق نشاط: يعيد الوحدات لافتراضياته (وينشئ المحطات القياسية ويولّد الطاولات).</summary>
    private async Task ApplyActivityAsync()
    {
        if (_branch is null || _activity is null) return;
        // Only an already configured branch asks for confirmation; a first setup proceeds
        // directly.
        if (_branch.Configured &&
            !ErrorPresenter.Confirm($"تطبيق نشاط «{_activity.Name}» يعيد الوحدات لافتراضياتها (المحطات والطاولات القائمة تبقى). متابعة؟", "تأكيد"))
            return;
        var id = _branch.BranchId;
        var type = _activity.Value;
        if (await RunAsync(() => AppHost.Run(s => s.SetupBranchAsync(id, type))))
        {
            // Saving the branch id makes the following LoadAsync and later sessions select this
            // branch.
            App.Settings.FsBranchId = id;
            App.Settings.Save();
            await LoadAsync();
            ErrorPresenter.Info("تم إعداد الفرع. الخطوة التالية: «المنيو والوصفات» لإضافة الأصناف ووصفاتها.", "دفتر النخيل");
        }
    }

    private async Task SaveAsync()
    {
        if (_branch is null) return;
        var id = _branch.BranchId;
        var input = new Application.FoodService.BranchSettingsInput(
            TablesEnabled, KitchenEnabled, PreOrdersEnabled, DeliveryEnabled,
            PayOnClose ? PayTiming.OnClose : PayTiming.OnOrder, ReceiptHeader);
        if (await RunAsync(() => AppHost.Run(s => s.SaveBranchSettingsAsync(id, input))))
        {
            await LoadAsync();
            ErrorPresenter.Info("حُفظت إعدادات الفرع.", "دفتر النخيل");
        }
    }

    private async Task SaveStationsAsync()
    {
        foreach (var row in Stations)
        {
            // Rows are validated and saved one at a time, so an invalid row stops the loop after
            // earlier rows were already saved, and no reload follows.
            if (string.IsNullOrWhiteSpace(row.Code) || string.IsNullOrWhiteSpace(row.Name))
            { Error = "لكل محطة رمز (إنجليزي) واسم."; return; }
            // A non-numeric sort is saved as 0.
            var sort = int.TryParse(row.Sort, out var n) ? n : 0;
            // The first failed save ends the loop without reloading.
            if (!await RunAsync(() => AppHost.Run(s => s.SaveStationAsync(row.Id, row.Code, row.Name, sort, row.IsActive)))) return;
        }
        await LoadAsync();
    }

    /// <summary>احفظ الطاولات المعدّلة إفرادياً (لكل صف مدخل).</summary>
    private async Task SaveTablesAsync()
    {
        if (_branch is null) return;
        var branchId = _branch.BranchId;
        foreach (var row in Tables)
        {
            // Non-numeric seats or sort become 0, and a blank area is sent as null.
            var seats = int.TryParse(row.Seats, out var s) ? s : 0;
            var sort = int.TryParse(row.Sort, out var n) ? n : 0;
            var input = new Application.FoodService.TableInput(branchId, row.Name, string.IsNullOrWhiteSpace(row.Area) ? null : row.Area, seats, sort, row.IsActive);
            if (!await RunAsync(() => AppHost.Run(s2 => s2.SaveTableAsync(row.Id, input))))
                return;
        }
        // Only the selected branch's fields and tables are reloaded, not the branch list or
        // stations.
        await SelectAsync();
    }
}
