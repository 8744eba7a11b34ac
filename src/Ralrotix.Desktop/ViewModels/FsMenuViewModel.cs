/*
 * Backs the food-service menu page. It loads catalog products, menu entries, stations and
 * modifier-group details from the application services. The user can put a product on the menu
 * with its station, prep mode, sort order, recipe and attached modifier groups, and can edit
 * modifier groups with their options, stock effects and category or item links. LoadAsync is the
 * hub: each save or delete ends by calling it, and it rebuilds the product list, the selected
 * product's details and the open group editor from fresh data. Both editors read the _products,
 * _menu, station and group lists that LoadAsync fills. Writes go through AppHost.Run inside
 * RunAsync, whose boolean result tells whether the work succeeded.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Ralrotix.Domain.FoodService;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Microsoft.Win32;

namespace Ralrotix.Desktop.ViewModels
{
    /// <summary>
    /// Two editors live side by side: the product panel, driven by Selected, and the group editor,
    /// driven by GroupRow or NewGroup, whose visibility follows IsEditing.
    /// </summary>
    public sealed class FsMenuViewModel : PageViewModel
    {
        public ObservableCollection<ProductView> Products { get; } = new();
        public ObservableCollection<ProductView> Ingredients { get; } = new();
        /// <summary>
        /// LoadAsync fills this with a null no-station choice first, then the active stations;
        /// AddAllAsync and SelectProduct both rely on that first position.
        /// </summary>
        public ObservableCollection<Choice<Guid?>> StationChoices { get; } = new();
        public IReadOnlyList<Choice<PrepMode>> Modes { get; } = new[]
        {
            new Choice<PrepMode>(PrepMode.MadeToOrder, "محضّر عند الطلب (صنف خدمي بوصفة)"),
            new Choice<PrepMode>(PrepMode.ReadyMade, "جاهز من المخزون (صنف مخزني)"),
        };
        public ObservableCollection<FsRecipeRow> Recipe { get; } = new();
        public ObservableCollection<FsGroupCheck> GroupChecks { get; } = new();
        public ObservableCollection<ModifierGroupView> Groups { get; } = new();
        public ObservableCollection<FsOptionRow> Options { get; } = new();

        /// <summary>
        /// Full product list sorted by Arabic name; Products is the filtered view of it, and
        /// Ingredients holds its stock items.
        /// </summary>
        private readonly List<ProductView> _products = new();
        /// <summary>
        /// Menu entries keyed by ProductId and replaced on each load; a product missing from it has
        /// no menu entry yet.
        /// </summary>
        private Dictionary<Guid, MenuItemView> _menu = new();
        private ProductView? _selected;
        /// <summary>
        /// Product whose recipe has finished loading into Recipe; SaveItemAsync refuses to save
        /// while this differs from the selected product, because Recipe is emptied on selection and
        /// would otherwise be saved empty.
        /// </summary>
        private Guid? _recipeFor;
        private bool _onMenu;
        private bool _available = true;
        private string _filter = "", _sort = "0", _recipeCost = "";
        private Choice<Guid?>? _station;
        private Choice<PrepMode>? _mode;
        /// <summary>
        /// One link row per menu item for the open group; LinkItems is only the search-filtered
        /// subset of these same row objects, so checks survive a change of search text.
        /// </summary>
        private readonly List<FsLinkRow> _links = new();

        /// <summary>
        /// Each command's second delegate is its can-execute condition: item commands need a
        /// selected product, group commands need an open editor, and writes also need the fs.menu
        /// permission through CanManage, while the image command checks products.manage instead.
        /// </summary>
        public FsMenuViewModel(INavigator navigator) : base(navigator)
        {
            SaveItemCommand = new AsyncCommand(SaveItemAsync, () => _selected is not null && CanManage);
            AddRecipeRowCommand = new RelayCommand(
                () => Recipe.Add(new FsRecipeRow()), () => _selected is not null);
            // Parameters that are not recipe rows are ignored, the same as in RemoveOptionCommand.
            RemoveRecipeRowCommand = new RelayCommand(p =>
            {
                if (p is FsRecipeRow row) Recipe.Remove(row);
            });
            ImageCommand = new AsyncCommand(ImageAsync, () => _selected is not null && Session.Can("products.manage"));
            NewGroupCommand = new RelayCommand(NewGroup, () => CanManage);
            SaveGroupCommand = new AsyncCommand(SaveGroupAsync, () => _editing && CanManage);
            AddOptionCommand = new RelayCommand(() => Options.Add(new FsOptionRow()), () => _editing);
            RemoveOptionCommand = new RelayCommand(p =>
            {
                if (p is FsOptionRow row) Options.Remove(row);
            });
            MoveOptionUpCommand = new RelayCommand(p => MoveOption(p, -1));
            MoveOptionDownCommand = new RelayCommand(p => MoveOption(p, 1));
            EditEffectCommand = new RelayCommand(EditEffect);
            PreviewCommand = new RelayCommand(Preview, () => _editing);
            DeleteGroupCommand = new AsyncCommand(DeleteGroupAsync, () => _editing && _editId is not null && CanManage);
            // Select-all checks only the rows visible under the current link search, while
            // clear-all unchecks every row, hidden ones included.
            SelectAllLinksCommand = new RelayCommand(() => { foreach (var l in LinkItems) l.IsChecked = true; }, () => _editing);
            ClearLinksCommand = new RelayCommand(() => { foreach (var l in _links) l.IsChecked = false; }, () => _editing);
            RefreshCommand = new AsyncCommand(LoadAsync);
            AddAllCommand = new AsyncCommand(AddAllAsync, () => CanManage);
        }

        public AsyncCommand AddAllCommand { get; }

        /// <summary>
        /// Puts each active non-stock product that has no menu entry on the menu as made to order,
        /// available, shown and with sort order 0, one service call per product. Products whose
        /// price is not tax-inclusive are skipped and named afterwards, at most ten. Each call has
        /// its own RunAsync, so one failure does not stop the rest. Example: five candidates with
        /// one tax-exclusive and one failed save report three added and one skipped.
        /// </summary>
        private async Task AddAllAsync()
        {
            // أصناف خدمية نشطة لم تُضف بعد
            var todo = _products.Where(p => p.IsActive && !p.IsStock && !_menu.ContainsKey(p.Id)).ToList();
            if (todo.Count == 0)
            {
                ErrorPresenter.Info(
                    "لا توجد أصناف خدمية جديدة. أنشئ الأصناف من «المخزون ← الأصناف» (نوعها «خدمة» وسعرها شامل الضريبة) ثم عد هنا.");
                return;
            }
            if (!ErrorPresenter.Confirm($"إضافة {todo.Count} صنفاً خدمياً للمنيو (محضّرة عند الطلب)؟")) return;

            // أول محطة عملية إن وُجدت، وإلا بلا محطة
            var station = StationChoices.Skip(1).FirstOrDefault()?.Value;   // 0 = «بلا محطة»

            var skipped = new List<string>();
            int added = 0;
            foreach (var p in todo)
            {
                if (!p.PriceIncludesTax) { skipped.Add(p.NameAr); continue; }   // لا يُخمَّن السعر
                var id = p.Id;
                if (await RunAsync(() => AppHost.Run<FoodMenuService>(
                        s => s.SaveMenuItemAsync(id,
                            new MenuItemInput(station, PrepMode.MadeToOrder, true, true, 0)))))
                    added++;
            }
            // Reload before reporting, so the new entries are in _menu and are not offered again
            // by a second run.
            await LoadAsync();
            ErrorPresenter.Info($"أُضيف {added} صنفاً للمنيو." +
                (skipped.Count == 0 ? "" : $"\nلم تُضف ({skipped.Count}) لأن سعرها غير شامل الضريبة — فعّل «السعر شامل الضريبة» في بطاقة الصنف: {string.Join("، ", skipped.Take(10))}"));
        }

        public override string Title => "المنيو والوصفات";
        /// <summary>
        /// Group and menu-item writes are gated on this permission.
        /// </summary>
        public bool CanManage => Session.Can("fs.menu");

        public string Filter
        {
            get => _filter;
            // Each change re-filters Products from _products at once.
            set { if (Set(ref _filter, value)) ApplyFilter(); }
        }

        public ProductView? Selected
        {
            get => _selected;
            // The setter reacts only to a different value; LoadAsync bypasses it to force
            // SelectProduct after a reload.
            set { if (Set(ref _selected, value)) SelectProduct(); }
        }

        public bool HasSelection => _selected is not null;

        public bool OnMenu { get => _onMenu; set => Set(ref _onMenu, value); }
        public bool IsAvailable { get => _available; set => Set(ref _available, value); }
        public Choice<Guid?>? Station { get => _station; set => Set(ref _station, value); }
        public Choice<PrepMode>? Mode { get => _mode; set => Set(ref _mode, value); }
        public string Sort { get => _sort; set => Set(ref _sort, value); }
        public string RecipeCost { get => _recipeCost; private set => Set(ref _recipeCost, value); }

        /// <summary>
        /// Refreshed only when SelectProduct raises its change, which happens on every selection
        /// and reload.
        /// </summary>
        public string SelectedInfo => _selected is null ? ""
            : $"{_selected.Code} · {(_selected.IsStock ? "مخزني" : "خدمي")} · السعر {Display.Money(_selected.SalePrice)}"
              + (_selected.PriceIncludesTax ? " شامل الضريبة" : " — فعّل «شامل الضريبة» في بطاقة الصنف");

        // ---------------- المجموعات (قائمة بطاقات + محرر) ----------------

        private List<GroupDetailView> _details = new();

        public string GroupSearch
        {
            get => _groupSearch;
            // Rebuilding the list keeps the current row only if it still matches the search.
            set { if (Set(ref _groupSearch, value)) FillGroupRows(); }
        }
        public ObservableCollection<FsGroupListRow> GroupRows { get; } = new();
        /// <summary>
        /// True only when the service returned no groups at all, whatever the search text is.
        /// </summary>
        public bool HasNoGroups => _details.Count == 0;

        private FsGroupListRow? _groupRow;
        public FsGroupListRow? GroupRow
        {
            get => _groupRow;
            // Choosing a row loads that group into the editor and discards unsaved edits; a null
            // selection leaves the editor as it is.
            set { if (Set(ref _groupRow, value) && value is not null) LoadEditor(value.Detail); }
        }

        // محرر ظاهر عند تحديد مجموعة أو إنشاء واحدة
        private bool _editing;
        /// <summary>
        /// IsIdle is derived from the same flag, so its change is raised whenever the flag changes.
        /// </summary>
        public bool IsEditing { get => _editing; private set { if (Set(ref _editing, value)) OnPropertyChanged(nameof(IsIdle)); } }
        public bool IsIdle => !_editing;
        /// <summary>
        /// A new group shows a fixed title; an existing group shows its current name, or a generic
        /// title while the name is blank.
        /// </summary>
        public string EditorTitle => _isNewGroup ? "مجموعة جديدة" : (string.IsNullOrWhiteSpace(_groupName) ? "المجموعة" : _groupName);

        private bool _isNewGroup;
        /// <summary>
        /// Min and max are kept as text so invalid input can be typed and then reported by
        /// TryBuildGroup; a new group starts at 0 and 3.
        /// </summary>
        private string _groupName = "", _groupMin = "0", _groupMax = "3", _groupSearch = "", _linkSearch = "";
        private Guid? _editId;
        private List<LookupItem> _categories = new();
        public ObservableCollection<FsLinkRow> LinkItems { get; } = new();
        public ObservableCollection<FsCategoryLinkRow> CategoryLinks { get; } = new();
        public string? GroupName { get => _groupName; set { if (Set(ref _groupName, value)) { OnPropertyChanged(nameof(EditorTitle)); ApplyPreset(); } } }

        /// <summary>يملأ خيارات جاهزة عند اختيار اسم معروف في مجموعة جديدة فارغة.
        /// الخيارات تُضاف كنص فقط — صاحب المطعم يراجع ويعدّل (السعر والوصفة له).
        /// لا يُستبدل ما كتبه المستخدم من خيارات غير موجودة في القوالب.</summary>
        private void ApplyPreset()
        {
            // Presets apply only to new groups, so renaming an existing group never replaces its
            // options.
            if (!_isNewGroup) return;
            // The whole trimmed name must equal a preset name exactly (ordinal ==), so a partial
            // name fills nothing.
            var p = Presets.FirstOrDefault(x => x.Name == (_groupName ?? "").Trim());
            if (p is null) return;
            // Options that came from any preset may be replaced, which lets the user switch from
            // one preset name to another; one named option outside all presets leaves everything
            // untouched.
            if (Options.Any(o => !string.IsNullOrWhiteSpace(o.Name) && !Presets.Any(x => x.Options.Contains(o.Name.Trim())))) return;
            SelectMode = p.Mode;
            GroupMin = "0";
            GroupMax = p.Max.ToString();
            Options.Clear();
            foreach (var o in p.Options) Options.Add(new FsOptionRow { Name = o });
            // A trailing empty row is left for the next option; TryBuildGroup skips it while it
            // stays empty.
            Options.Add(new FsOptionRow());
        }
        private bool _itemsExpanded;
        public bool ItemsExpanded { get => _itemsExpanded; set => Set(ref _itemsExpanded, value); }
        /// <summary>
        /// Drives an empty-state hint when no categories were loaded.
        /// </summary>
        public bool NoCategories => CategoryLinks.Count == 0;
        public string? GroupMin { get => _groupMin; set => Set(ref _groupMin, value); }
        public string? GroupMax { get => _groupMax; set => Set(ref _groupMax, value); }
        private int _selectMode;  // 0 مطلوب واحد، 1 اختياري واحد، 2 متعدد
        public int SelectMode
        {
            get => _selectMode;
            // The dependent flags and the hint are raised together so the radio buttons and the
            // hint text stay in step.
            set { if (Set(ref _selectMode, value)) { OnPropertyChanged(nameof(IsRequiredSingle)); OnPropertyChanged(nameof(IsOptionalSingle)); OnPropertyChanged(nameof(IsMultiple)); OnPropertyChanged(nameof(ModeHint)); } }
        }
        /// <summary>
        /// These are radio-button bindings: assigning true selects the mode, and assigning false is
        /// ignored because the other button's true already switches the mode.
        /// </summary>
        public bool IsRequiredSingle { get => _selectMode == 0; set { if (value) SelectMode = 0; } }
        public bool IsOptionalSingle { get => _selectMode == 1; set { if (value) SelectMode = 1; } }
        public bool IsMultiple { get => _selectMode == 2; set { if (value) SelectMode = 2; } }
        public string ModeHint => _selectMode switch
        {
            0 => "يجب على الكاشير اختيار خيار واحد قبل إضافة الصنف للطلب (مثل: الحجم، السكر).",
            1 => "يمكن ترك المجموعة بلا اختيار، أو اختيار خيار واحد فقط.",
            _ => "يختار الكاشير عدة خيارات بين أقل عدد مطلوب وأقصى عدد مسموح (مثل: الإضافات). أقل عدد 0 يعني أنها اختيارية.",
        };

        /// <summary>
        /// Each change of search text rebuilds LinkItems from _links without touching the check
        /// states.
        /// </summary>
        public string? LinkSearch { get => _linkSearch; set { if (Set(ref _linkSearch, value)) FillLinks(); } }
        /// <summary>
        /// Describes where the group will appear, from the checked categories and the checked item
        /// rows, hidden ones included. Empty parts are dropped before joining, so two categories
        /// and no items give only the category part, and with nothing checked a not-linked warning
        /// is returned. Row callbacks set in BuildLinks raise this property's change on every
        /// check.
        /// </summary>
        public string LinkCountText
        {
            get
            {
                var cats = CategoryLinks.Where(c => c.IsChecked).Select(c => c.Name).ToList();
                int items = _links.Count(l => l.IsChecked);
                // Arabic count wording: nothing for zero, fixed words for one and two, and the
                // number for more.
                string itemsText = items switch { 0 => "", 1 => "صنف واحد", 2 => "صنفان", _ => $"{items} أصناف" };
                if (cats.Count == 0 && items == 0) return "غير مرتبطة بعد — حدد قسماً أو أصنافاً لتظهر المجموعة في الكاشير.";
                return "تظهر في الكاشير مع: "
                    + string.Join(" + ", new[] { cats.Count == 0 ? "" : (cats.Count == 1 ? "قسم " : "أقسام ") + string.Join("، ", cats), itemsText }
                        .Where(x => x.Length > 0));
            }
        }
        /// <summary>
        /// True when there are no menu items to link to.
        /// </summary>
        public bool NoMenuItems => _links.Count == 0;

        public RelayCommand RemoveOptionCommand { get; }
        public RelayCommand MoveOptionUpCommand { get; }
        public RelayCommand MoveOptionDownCommand { get; }
        public RelayCommand EditEffectCommand { get; }
        public RelayCommand PreviewCommand { get; }
        public AsyncCommand DeleteGroupCommand { get; }
        public RelayCommand SelectAllLinksCommand { get; }
        public RelayCommand ClearLinksCommand { get; }
        public AsyncCommand SaveItemCommand { get; }
        public RelayCommand AddRecipeRowCommand { get; }
        public RelayCommand RemoveRecipeRowCommand { get; }
        public AsyncCommand ImageCommand { get; }
        public RelayCommand NewGroupCommand { get; }
        public AsyncCommand SaveGroupCommand { get; }
        public RelayCommand AddOptionCommand { get; }
        public AsyncCommand RefreshCommand { get; }

        /// <summary>
        /// Starter groups offered while naming a new group; each carries the mode and maximum that
        /// ApplyPreset copies, plus its option names.
        /// </summary>
        public static IReadOnlyList<FsGroupPreset> Presets { get; } = new[]
        {
            new FsGroupPreset("الحجم", 0, 1, "صغير", "وسط", "كبير"),
            new FsGroupPreset("الوزن", 0, 1, "ربع كيلو", "نصف كيلو", "كيلو"),
            new FsGroupPreset("الإضافات", 2, 3, "جبن إضافي", "صوص إضافي"),
            new FsGroupPreset("السكر", 0, 1, "بدون سكر", "سكر خفيف", "سكر عادي"),
            new FsGroupPreset("نوع الحليب", 1, 1, "حليب كامل الدسم", "حليب قليل الدسم", "حليب شوفان", "حليب لوز"),
            new FsGroupPreset("الحرارة", 0, 1, "حار", "بارد"),
            new FsGroupPreset("درجة الطهي", 0, 1, "متوسط", "مستوي جيداً"),
            new FsGroupPreset("الحار", 1, 1, "بدون حار", "حار خفيف", "حار جداً"),
            new FsGroupPreset("الخبز", 0, 1, "صامولي", "تورتيلا", "عربي"),
            new FsGroupPreset("المشروب", 1, 1, "بيبسي", "سفن أب", "ماء"),
        };

        /// <summary>
        /// Preset names only, exposed for binding.
        /// </summary>
        public IReadOnlyList<string> PresetNames { get; } = Presets.Select(p => p.Name).ToList();

        // ---------------- التحميل ----------------

        public override Task LoadAsync() => RunAsync(async () =>
        {
            // بعد الحفظ أعد تحديد الصنف نفسه
            var keep = _selected?.Id;
            // Every step is awaited inside one RunAsync, so a throwing call stops the steps after
            // it and those lists keep their previous contents.
            var all = await AppHost.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync());
            _products.Clear();
            // Sorted by Arabic name with the current culture; Products, Ingredients and the recipe
            // choices inherit this order.
            _products.AddRange(all.OrderBy(p => p.NameAr, System.StringComparer.CurrentCulture));

            Ingredients.Clear();
            // Recipe ingredients are limited to stock products.
            foreach (var p in _products.Where(p => p.IsStock)) Ingredients.Add(p);

            var menu = await AppHost.Run<FoodMenuService, MenuView>(s => s.GetMenuAsync(null, true));
            // ToDictionary throws if the menu holds two entries with the same ProductId.
            _menu = menu.Items.ToDictionary(i => i.ProductId);
            Groups.Clear();
            foreach (var g in menu.Groups) Groups.Add(g);

            var stations = await AppHost.Run<FoodMenuService, IReadOnlyList<StationView>>(s => s.ListStationsAsync());
            StationChoices.Clear();
            // The null choice must stay first, because AddAllAsync skips it by position and
            // SelectProduct falls back to it.
            StationChoices.Add(new Choice<Guid?>(null, "بلا محطة (جاهز مباشرة)"));
            foreach (var s in stations.Where(s => s.IsActive))
                StationChoices.Add(new Choice<Guid?>(s.Id, s.Name));

            ApplyFilter();
            // Assigning the field and calling SelectProduct directly bypasses the Set check, so
            // details are rebuilt from the fresh menu even when the selection was null and stays
            // null. A product that no longer exists leaves nothing selected.
            _selected = _products.FirstOrDefault(p => p.Id == keep);
            OnPropertyChanged(nameof(Selected));
            SelectProduct();

            // المجموعات بتفاصيلها + أقسام الأصناف
            _details = (await AppHost.Run<FoodMenuService, IReadOnlyList<GroupDetailView>>(s => s.ListGroupDetailsAsync())).ToList();
            // Only the category fetch is guarded. On failure, categories are rebuilt from the menu
            // items' own category ids and names, with an empty code, so the link editor still has
            // categories.
            try
            {
                var cats = await AppHost.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListCategoriesAsync());
                _categories = cats.ToList();
            }
            catch (Exception ex)
            {
                // تعذّر جلب الأقسام — نبنيها من أقسام أصناف المنيو (لا تُترك القائمة فارغة)
                FileLog.Error("FS categories", ex);
                _categories = _menu.Values.Where(m => m.CategoryId is not null)
                    .GroupBy(m => m.CategoryId!.Value)
                    .Select(g => new LookupItem(g.Key, "", g.First().Category)).ToList();
            }

            // Groups may have appeared or vanished, so the empty-state flag is re-announced.
            OnPropertyChanged(nameof(HasNoGroups));
            FillGroupRows();
            // أُعيد تحميل البيانات — حدّث النموذج المفتوح من النسخة الجديدة
            var fresh = _editId is Guid gid ? _details.FirstOrDefault(d => d.Group.Id == gid) : null;
            // Reloads an open saved group from its new details, which replaces unsaved edits, and
            // closes the editor when that group is gone; an unsaved new group stays open as typed.
            if (fresh is not null) { _groupRow = GroupRows.FirstOrDefault(r => r.Id == fresh.Group.Id); OnPropertyChanged(nameof(GroupRow)); LoadEditor(fresh); }
            else if (!_isNewGroup) CloseEditor();     // لا مجموعة مفتوحة أو حُذفت — أغلق النموذج
        });

        /// <summary>
        /// Rebuilds the group cards in sort-order then name order, filtered by a case-insensitive
        /// substring of the name.
        /// </summary>
        private void FillGroupRows()
        {
            var q = (_groupSearch ?? "").Trim();
            var keep = _groupRow?.Id;
            GroupRows.Clear();
            foreach (var d in _details.OrderBy(d => d.Group.SortOrder).ThenBy(d => d.Group.Name, StringComparer.CurrentCulture))
                if (q.Length == 0 || d.Group.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                    GroupRows.Add(new FsGroupListRow(d));
            // حافظ على الاختيار لو ما زال ظاهراً (دون إطلاق حفظ)
            _groupRow = GroupRows.FirstOrDefault(r => r.Id == keep);
            // The change is raised without going through the setter, so the editor does not
            // reload; if the row was filtered out, the selection becomes empty while the editor
            // stays open.
            OnPropertyChanged(nameof(GroupRow));
        }

        /// <summary>
        /// Label shows the unit then the name, trimmed so a missing unit leaves no leading space;
        /// ids not among the loaded products get a generic label.
        /// </summary>
        private string IngredientName(Guid id) => _products.FirstOrDefault(p => p.Id == id) is { } pr ? (pr.UnitName + " " + pr.NameAr).Trim() : "مكوّن";

        private async Task DeleteGroupAsync()
        {
            // Deletes the open saved group after a danger confirmation; a failed delete returns
            // here and leaves the editor and its edits in place.
            if (_editId is not Guid id) return;
            // Takes the name from the loaded details, falling back to the editor's text.
            var nm = _details.FirstOrDefault(x => x.Group.Id == id)?.Group.Name ?? GroupName;
            if (!ErrorPresenter.ConfirmDanger($"حذف مجموعة «{nm}»؟\n\nستُفك عن كل الأقسام والأصناف ولن تظهر في الكاشير. الطلبات السابقة لا تتأثر.")) return;
            if (!await RunAsync(() => AppHost.Run<FoodMenuService>(s => s.DeleteGroupAsync(id)))) return;
            // The selection is cleared before the reload so FillGroupRows has no row to keep.
            _groupRow = null; OnPropertyChanged(nameof(GroupRow));
            CloseEditor();
            await LoadAsync();
        }
        /// <summary>
        /// Returns the editor to idle; clearing the group row selection is left to the callers.
        /// </summary>
        private void CloseEditor() { _editId = null; _isNewGroup = false; IsEditing = false; OnPropertyChanged(nameof(EditorTitle)); OnPropertyChanged("CanDeleteGroup"); }

        private void NewGroup()
        {
            // Clears the selected card before the editor opens, so the blank new-group form shows
            // in place of a saved group's details.
            _groupRow = null; OnPropertyChanged(nameof(GroupRow));     // بلا تحديد — النموذج يحل محل التفاصيل
            // _isNewGroup is set before GroupName is cleared so ApplyPreset runs in new-group
            // mode; an empty name matches no preset.
            _editId = null; _isNewGroup = true;
            GroupName = ""; SelectMode = 0; GroupMin = "0"; GroupMax = "3";
            // Two empty rows give the user somewhere to start; TryBuildGroup skips rows that stay
            // empty.
            Options.Clear(); Options.Add(new FsOptionRow()); Options.Add(new FsOptionRow());
            // A new group starts unlinked, with every item and category unchecked.
            BuildLinks(Array.Empty<Guid>(), Array.Empty<Guid>());
            Error = null;
            IsEditing = true; OnPropertyChanged(nameof(EditorTitle)); OnPropertyChanged("CanDeleteGroup");
        }

        private void LoadEditor(GroupDetailView d)
        {
            var g = d.Group;
            // _isNewGroup is cleared before the name is set, which keeps ApplyPreset from
            // rewriting the stored options.
            _editId = g.Id; _isNewGroup = false;
            GroupName = g.Name;
            // Exactly 1..1 is required-single, 0..1 optional-single, and anything else multiple;
            // for example, 0..3 becomes mode 2 with GroupMin 0 and GroupMax 3.
            SelectMode = g.MinSelect == 1 && g.MaxSelect == 1 ? 0
                : g.MinSelect == 0 && g.MaxSelect == 1 ? 1 : 2;
            GroupMin = g.MinSelect.ToString();
            // The shown maximum is at least 1, matching the lower bound that TryBuildGroup
            // enforces.
            GroupMax = Math.Max(g.MaxSelect, 1).ToString();
            Options.Clear();
            // Inactive options are left out of the editor, and so out of the option list the next
            // save sends.
            foreach (var o in g.Options.Where(o => o.IsActive).OrderBy(o => o.SortOrder))
            {
                // The price is written with the invariant culture and at most two decimals, so
                // 2.50 becomes 2.5 and 0 becomes 0.
                var row = new FsOptionRow { Id = o.Id, Name = o.Name, Price = o.PriceDelta.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), IsActive = o.IsActive };
                row.SetEffect(o.SizeFactor, o.Ingredients, IngredientName);
                Options.Add(row);
            }
            // Links start from the group's saved products and categories.
            BuildLinks(d.ProductIds, d.CategoryIds);
            Error = null;
            IsEditing = true;
            OnPropertyChanged(nameof(EditorTitle)); OnPropertyChanged("CanDeleteGroup");
        }

        /// <summary>قوائم الربط: الأقسام أولاً (يرتبط بها كل الأصناف فيها تلقائياً)، ثم تفاصيل الأصناف.
        /// تنعكس على الكاشير.</summary>
        private void BuildLinks(IReadOnlyList<Guid> linked, IReadOnlyList<Guid> linkedCategories)
        {
            // Each category row carries the count of menu items in that category and a callback
            // that refreshes LinkCountText when its check changes.
            CategoryLinks.Clear();
            foreach (var c in _categories.OrderBy(c => c.Name, StringComparer.CurrentCulture))
                CategoryLinks.Add(new FsCategoryLinkRow(c.Id, c.Name,
                    _menu.Values.Count(m => m.CategoryId == c.Id),
                    linkedCategories.Contains(c.Id), () => OnPropertyChanged(nameof(LinkCountText))));
            OnPropertyChanged(nameof(NoCategories));
            // The item list opens expanded only when the group already has item links.
            ItemsExpanded = linked.Count > 0;
            // Item rows are rebuilt for every menu entry, ordered by category, then sort order,
            // then name, with saved links pre-checked.
            _links.Clear();
            foreach (var m in _menu.Values.OrderBy(m => m.Category, StringComparer.CurrentCulture)
                                          .ThenBy(m => m.SortOrder).ThenBy(m => m.Name, StringComparer.CurrentCulture))
                _links.Add(new FsLinkRow(m, linked.Contains(m.ProductId), () => OnPropertyChanged(nameof(LinkCountText))));
            OnPropertyChanged(nameof(NoMenuItems));
            OnPropertyChanged(nameof(LinkCountText));
            // LinkItems is refreshed under the current search text.
            FillLinks();
        }

        private void FillLinks()
        {
            // Name and category are matched with current-culture case-insensitive comparison and
            // the code ordinally ignoring case; an empty search shows all rows.
            var q = (_linkSearch ?? "").Trim();
            LinkItems.Clear();
            foreach (var l in _links)
                if (q.Length == 0 || l.Item.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || l.Item.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || l.Item.Category.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                    LinkItems.Add(l);
        }

        // ترتيب الخيارات — الترتيب مهم (يظهر هكذا في الكاشير)
        private void MoveOption(object? p, int delta)
        {
            if (p is not FsOptionRow row) return;
            int idx = Options.IndexOf(row), to = idx + delta;
            // Rows not in the list and moves past either end are ignored, so moving the first row
            // up does nothing.
            if (idx < 0 || to < 0 || to >= Options.Count) return;
            Options.Move(idx, to);
        }

        /// <summary>تأثير الخيار على المخزون: مضاعف الكمية (حجم) والمكوّنات الإضافية/البديلة</summary>
        private void EditEffect(object? p)
        {
            // Offers active stock products as ingredients; when the dialog returns a result, its
            // factor and ingredient changes replace the row's effect, labelled through
            // IngredientName.
            if (p is not FsOptionRow o) return;
            var stock = _products.Where(x => x.IsStock && x.IsActive)
                .Select(x => new FsIngredientChoice(x.Id, x.NameAr, x.UnitName ?? "")).ToList();
            // Blank option names get a generic dialog title.
            var result = Views.FsDialogs.EditOptionEffect(string.IsNullOrWhiteSpace(o.Name) ? "الخيار" : o.Name.Trim(), o.Factor, o.Changes, stock);
            if (result is { } r) o.SetEffect(r.Factor, r.Changes, IngredientName);
        }

        /// <summary>يبني أرقام المجموعة ويتحقق منها — false عند خطأ (الرسالة في Error)</summary>
        private bool TryBuildGroup(out int min, out int max, out List<(FsOptionRow Row, decimal Delta)> options)
        {
            // Outputs are reset first, so callers get zeros and an empty list whenever this
            // returns false.
            min = max = 0;
            options = new();
            if (string.IsNullOrWhiteSpace(GroupName)) { Error = "اكتب اسم المجموعة (مثل: الحجم، السكر، الإضافات)."; return false; }
            foreach (var row in Options)
            {
                if (string.IsNullOrWhiteSpace(row.Name))
                {    // سطر فارغ كانت له أثر (سعر/مكوّن/مضاعف) ثم مسح الاسم — لا يتجاهله الحفظ سراً
                    if (row.Id is not null || row.Changes.Count > 0 || row.Factor != 1)
                    { Error = "اكتب اسم كل خيار، أو احذف السطر الفارغ."; return false; }
                    // A still-blank row with no id and a default effect is skipped; this is how
                    // the trailing empty rows from NewGroup and ApplyPreset drop out.
                    continue;
                }
                // The row parses its own price text; a negative value means a discount.
                if (!row.TryPrice(out var d)) { Error = $"«{row.Name.Trim()}»: فرق السعر رقم (موجب للزيادة، وبإشارة سالب للخصم مثل -2)."; return false; }
                options.Add((row, d));
            }
            // n counts only named rows, so blank rows do not raise the allowed maximum.
            int n = options.Count;
            if (n == 0) { Error = "أضف خياراً واحداً على الأقل (مثل: صغير، وسط، كبير)."; return false; }
            // The single modes fix the bounds and ignore the typed min and max.
            switch (_selectMode)
            {
                case 0: min = 1; max = 1; break;                              // مطلوب واحد
                case 1: min = 0; max = 1; break;                              // اختياري واحد
                default:
                    // Multiple mode: min 1 and max 4 with three options fails the last check,
                    // while min 0 and max 3 with three options passes.
                    if (!int.TryParse(GroupMin, out min) || !int.TryParse(GroupMax, out max)
                        || min < 0 || max < 1) { Error = "أقل عدد مطلوب رقم صحيح من 0، وأقصى عدد مسموح رقم صحيح من 1."; return false; }
                    if (min > max) { Error = "أقل عدد مطلوب لا يزيد عن أقصى عدد مسموح."; return false; }
                    if (max > n) { Error = $"أقصى عدد مسموح ({max}) أكبر من عدد الخيارات ({n})."; return false; }
                    break;
            }
            // Success clears any earlier message.
            Error = null;
            return true;
        }

        /// <summary>معاينة مؤقتة لكيفية ظهور المجموعة في الكاشير (لا يُحفظ شيء)</summary>
        private void Preview()
        {
            // Uses the same validation as saving, so the preview matches what would be saved and
            // errors show in the same place.
            if (!TryBuildGroup(out int min, out int max, out var options)) return;
            // An unsaved group and its new options get throwaway ids; nothing here is stored.
            var gid = _editId ?? Guid.NewGuid();
            // Sort numbers start at 1 and follow the editor's current row order, as arranged by
            // MoveOption.
            int sort = 0;
            var group = new ModifierGroupView(gid, GroupName!.Trim(), min, max, 0,
                options.Select(o => new ModifierOptionView(o.Row.Id ?? Guid.NewGuid(), gid,
                    o.Row.Name.Trim(), o.Delta, o.Row.Factor, true, ++sort, o.Row.Changes)).ToList());
            // يُعرض صنف الربط المختار إن وُجد، وإلا أي صنف مرتبط بأحد أقسام المجموعة
            var catIds = CategoryLinks.Where(c => c.IsChecked).Select(c => c.Id).ToList();
            // When neither a checked item nor a menu item in a checked category exists, a
            // placeholder item with an empty id and price 0 is used.
            var linked = _links.FirstOrDefault(l => l.IsChecked)?.Item
                ?? _menu.Values.FirstOrDefault(m => m.CategoryId is { } c && catIds.Contains(c));
            var item = new MenuItemView(linked?.ProductId ?? Guid.Empty, linked?.Code ?? "", linked?.Name ?? "صنف تجريبي",
                linked?.Price ?? 0, null, "", true, true, null, null,
                PrepMode.MadeToOrder, 0, false, false, new[] { gid }, null);
            // The choices made in the dialog are not kept.
            Views.FsDialogs.AskOptions(item, new[] { group }, null, 1);
        }

        private async Task SaveGroupAsync()
        {
            // Validation must pass before anything is sent; otherwise the message stays in Error.
            if (!TryBuildGroup(out int min, out int max, out var options)) return;
            // _editId is null for a new group; links come from all rows, not only those visible
            // under the link search.
            var input = new GroupInput(_editId, GroupName!.Trim(), min, max,
                options.Select(o => new OptionInput(o.Row.Id, o.Row.Name.Trim(), o.Delta, o.Row.Factor, o.Row.IsActive, o.Row.Changes)).ToList(),
                _links.Where(l => l.IsChecked).Select(l => l.Item.ProductId).ToList(),
                CategoryLinks.Where(c => c.IsChecked).Select(c => c.Id).ToList());
            Guid saved = Guid.Empty;
            // The returned id is captured inside the lambda because RunAsync only reports success.
            if (!await RunAsync(async () => saved = await AppHost.Run<FoodMenuService, Guid>(s => s.SaveGroupAsync(input))))
                return;
            // The id is recorded before the reload so LoadAsync can find this group and reopen the
            // editor on its saved state.
            _editId = saved;
            _isNewGroup = false;
            OnPropertyChanged("CanDeleteGroup");
            await LoadAsync();
            // Read after the reload, so it describes the links as saved.
            var linkSummary = LinkCountText;
            ErrorPresenter.Info($"حُفظت مجموعة «{input.Name}» بخياراتها.\n{linkSummary}");
        }

        private void ApplyFilter()
        {
            // The name is matched culture-aware and case-insensitive, the code ordinally and
            // case-insensitive; an empty filter shows all products.
            var q = (_filter ?? "").Trim();
            Products.Clear();
            foreach (var p in _products)
                if (q.Length == 0 || p.NameAr.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase))
                    Products.Add(p);
        }

        // ---------------- التفاصيل ----------------

        private void SelectProduct()
        {
            // Clears the previous product's details at once, so nothing stale shows while the
            // recipe loads.
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedInfo));
            Recipe.Clear(); GroupChecks.Clear(); RecipeCost = "";
            // Resetting this blocks SaveItemAsync until LoadRecipeAsync completes for this
            // product.
            _recipeFor = null;
            var p = _selected;
            if (p is null) return;

            // A product with no menu entry shows defaults: off menu, available, no station, made
            // to order, sort 0 and no groups.
            var item = _menu.GetValueOrDefault(p.Id);
            OnMenu = item is not null && item.OnMenu;
            IsAvailable = item?.IsAvailable ?? true;
            // Falls back to the first choice, the null station, when the stored station is absent
            // or inactive.
            Station = StationChoices.FirstOrDefault(s => s.Value == item?.StationId) ?? StationChoices.FirstOrDefault();
            Mode = Modes.FirstOrDefault(m => m.Value == (item?.PrepMode ?? PrepMode.MadeToOrder));
            Sort = (item?.SortOrder ?? 0).ToString();

            // One check per known group, pre-checked for groups already attached to the item.
            foreach (var g in Groups)
                GroupChecks.Add(new FsGroupCheck(g, item?.ModifierGroupIds.Contains(g.Id) ?? false));

            // Not awaited; LoadRecipeAsync catches its own errors and drops results for a product
            // that is no longer selected.
            _ = LoadRecipeAsync(p.Id);
        }

        private async Task LoadRecipeAsync(Guid productId)
        {
            try
            {
                var recipe = await AppHost.Run<FoodMenuService, RecipeView>(s => s.GetRecipeAsync(productId));
                // The selection can change during the await, and a late result for another product
                // is dropped so it never fills the wrong recipe.
                if (_selected?.Id != productId) return;      // تغيّر الصنف المحدد
                Recipe.Clear();
                // An ingredient id not found among the loaded products leaves that row's
                // ingredient empty, and TryRows rejects the row on save.
                foreach (var l in recipe.Lines)
                    Recipe.Add(new FsRecipeRow
                    {
                        Ingredient = _products.FirstOrDefault(x => x.Id == l.IngredientId),
                        Quantity = l.Quantity.ToString("0.####"),
                    });
                // Marked as loaded only after the lines are in place, which is what enables
                // saving.
                _recipeFor = productId;
                // TaxRate is a percent: a price of 115 at 15% gives a base of 100, and a recipe
                // cost of 30 then shows a margin of 70.
                decimal priceBase = _selected!.TaxRate > 0 ? recipe.Price / (1 + _selected.TaxRate / 100m) : recipe.Price;
                RecipeCost = recipe.Lines.Count == 0 ? "لا توجد وصفة"
                    : $"تكلفة الوصفة {Display.Money(recipe.Cost)} ريال · {recipe.CostPercent(priceBase):0.#}% من السعر قبل الضريبة · الهامش {Display.Money(priceBase - recipe.Cost)}";
            }
            catch (Exception ex)
            {
                FileLog.Error("FS recipe load", ex);
                // _recipeFor stays unset after a failure, so saving stays blocked until a reload.
                if (_selected?.Id == productId) RecipeCost = "تعذّر تحميل الوصفة — حدّث الصفحة قبل الحفظ";
            }
        }

        private bool TryRows(IEnumerable<FsRecipeRow> rows, bool allowNegative, out List<IngredientQty> result)
        {
            // Turns rows into ingredient quantities and stops at the first invalid row, leaving a
            // message in Error.
            result = new();
            foreach (var r in rows)
            {
                // Fully blank rows are skipped; a row with only one of ingredient or quantity is
                // an error.
                if (r.Ingredient is null && string.IsNullOrWhiteSpace(r.Quantity)) continue;
                var q = (r.Quantity ?? "").Trim();
                // With allowNegative, a leading ASCII hyphen or Unicode minus is removed and the
                // parsed amount negated, so -0.5 yields -0.5; without it the sign stays in the
                // text given to the parser.
                bool neg = allowNegative && (q.StartsWith('-') || q.StartsWith('−'));
                if (neg) q = q[1..];
                // Zero is rejected in both modes, as is a row with no ingredient.
                if (r.Ingredient is null || !Amount.TryParseAny(q, out var qty, 4) || qty == 0)
                { Error = allowNegative ? "لكل مكوّن في الخيار: الصنف والكمية (موجبة للإضافة وسالبة للإزالة)."
                                        : "لكل سطر في الوصفة: المكوّن وكمية أكبر من صفر."; return false; }
                result.Add(new IngredientQty(r.Ingredient.Id, neg ? -qty : qty));
            }
            return true;
        }

        private async Task SaveItemAsync()
        {
            if (_selected is not { } p) return;
            if (_recipeFor != p.Id) { Error = "لم تُحمَّل وصفة الصنف بعد — حدّث الصفحة ثم احفظ."; return; }
            // The recipe is validated before anything is written.
            if (!TryRows(Recipe, false, out var recipe)) return;
            var groups = GroupChecks.Where(g => g.IsChecked).Select(g => g.Group.Id).ToList();
            // Missing station or mode choices fall back to no station and made to order, and a
            // non-numeric sort becomes 0.
            var input = new MenuItemInput(_station?.Value, _mode?.Value ?? PrepMode.MadeToOrder,
                IsAvailable, OnMenu, int.TryParse(Sort, out var so) ? so : 0);

            // The three writes run in this order inside one RunAsync; if one throws, the later
            // ones are not attempted and the page is not reloaded.
            if (!await RunAsync(async () =>
            {
                await AppHost.Run<FoodMenuService>(s => s.SaveMenuItemAsync(p.Id, input));
                await AppHost.Run<FoodMenuService>(s => s.SaveRecipeAsync(p.Id, recipe));
                await AppHost.Run<FoodMenuService>(s => s.SetItemGroupsAsync(p.Id, groups));
            })) return;

            // The reload refreshes _menu and reselects this product through its kept id.
            await LoadAsync();
            ErrorPresenter.Info($"حُفظ «{p.NameAr}» في المنيو.");
        }

        private async Task ImageAsync()
        {
            if (_selected is not { } p) return;
            // The filter limits the picker to common image extensions, and cancelling ends the
            // command.
            var dlg = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp;*.webp" };
            if (dlg.ShowDialog() != true) return;
            byte[] bytes;
            // The file is reduced to a thumbnail before upload; a read error is shown as a warning
            // and nothing is sent.
            try { bytes = Controls.ImageTools.LoadThumbnail(dlg.FileName); }
            catch (Exception ex) { ErrorPresenter.Warn("تعذرت قراءة الصورة: " + ex.Message); return; }
            if (await RunAsync(() => AppHost.Run<CatalogService>(s => s.SetProductImageAsync(p.Id, bytes))))
                ErrorPresenter.Info("حُفظت صورة الصنف وتظهر في شاشة الكاشير.");
        }
    }
}
