/*
 * Manages a tenant's food-service setup: per-branch business type and feature flags, preparation
 * stations, tables, which catalog products appear on the menu and how they are prepared, product
 * recipes, and modifier groups with options and ingredient deltas. Most public methods first check
 * permissions through ICurrentUser and take its TenantId to scope every repository query. Changes
 * are staged on the repositories and reach storage only at IUnitOfWork.SaveChangesAsync.
 * Multi-step writes run inside ExecuteInTransactionAsync, and their validation errors are thrown
 * before that save. Read methods load whole tenant lists once and join them in memory through
 * dictionaries and sets keyed by id.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

/// <summary>
/// إعداد المطعم: الفرع والمحطات والطاولات والمنيو والوصفات
/// ومجموعات الخيارات — القاعدة قبل بدء المحضّر والكاشير والمطبخ بناءً
/// عليه في السلايسات 2-5.
/// </summary>
public sealed class FoodMenuService
{
    /// <summary>
    /// Held for the instance's lifetime; every repository query below passes _current.TenantId, and
    /// every entity created here is constructed with it.
    /// </summary>
    private readonly IFoodServiceRepository _fs;
    private readonly ICatalogRepository _catalog;
    private readonly IInventoryRepository _inventory;
    private readonly ITenantRepository _tenants;
    private readonly ITaxCodeRepository _taxCodes;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;

    public FoodMenuService(IFoodServiceRepository fs, ICatalogRepository catalog,
        IInventoryRepository inventory, ITenantRepository tenants,
        ITaxCodeRepository taxCodes, IUnitOfWork uow, AuditService audit,
        ICurrentUser current)
    {
        _fs = fs;
        _catalog = catalog;
        _inventory = inventory;
        _tenants = tenants;
        _taxCodes = taxCodes;
        _uow = uow;
        _audit = audit;
        _current = current;
    }

    // ── الفرع والنشاط ───────────────────────────────────────────────────────
    public async Task<IReadOnlyList<BranchSettingsView>> ListBranchesAsync(
        CancellationToken ct = default)
    {
        // Any one of the listed permissions is enough to read branches, so this view is shared by
        // the menu, order, kitchen, sales and reporting permissions.
        _current.DemandAny("fs.orders", "fs.menu", "fs.kitchen", "pos.sell", "reports.view");
        // Settings are keyed by branch id for lookup in the projection below; ToDictionary throws
        // if two settings rows ever come back for one branch.
        var settings = (await _fs.ListBranchSettingsAsync(_current.TenantId, ct))
            .ToDictionary(s => s.BranchId);
        var warehouses = await _tenants.ListWarehousesAsync(_current.TenantId, ct);
        // Only active branches are returned. The main branch comes first, because true sorts after
        // false and so the order is descending. Ties are broken by code with ordinal comparison,
        // so the order does not depend on the current culture.
        return (await _tenants.ListBranchesAsync(_current.TenantId, ct))
            .Where(b => b.IsActive)
            .OrderByDescending(b => b.IsMain)
            .ThenBy(b => b.Code, StringComparer.Ordinal)
            // فرع بلا إعداد: العرض الافتراضي هو المطعم (كل الأقسام معطلة).
            .Select(b =>
            {
                // The branch's default warehouse is its active warehouse with the lowest code in
                // ordinal order, or null when the branch has none.
                var warehouse = warehouses
                    .Where(w => w.BranchId == b.Id && w.IsActive)
                    .OrderBy(w => w.Code, StringComparer.Ordinal)
                    .FirstOrDefault()?.Id;
                // A branch with a settings row reports true in the fourth argument and its stored
                // flags. Without one it gets a Restaurant default with every section off,
                // pay-on-order timing and no receipt header, so callers tell unconfigured branches
                // apart by that flag alone.
                return settings.TryGetValue(b.Id, out var s)
                    ? new BranchSettingsView(b.Id, b.NameAr, warehouse, true, s.BusinessType,
                        s.TablesEnabled, s.KitchenEnabled, s.PreOrdersEnabled,
                        s.DeliveryEnabled, s.DineInPayTiming, s.ReceiptHeader)
                    : new BranchSettingsView(b.Id, b.NameAr, warehouse, false,
                        BusinessType.Restaurant, false, false, false, false,
                        PayTiming.OnOrder, null);
            })
            .ToList();
    }

    /// <summary>اختيار نشاط الفرع وزرع القاعدة: محطاته والوحدات اللازمة
    /// ووحدة المبيعات عند أول إعداد.</summary>
    public Task<BranchSettingsView> SetupBranchAsync(Guid branchId,
        BusinessType type, int tables = 10, CancellationToken ct = default)
    {
        // Requires fs.menu. The whole setup runs in one transaction, so a missing branch or a
        // failure midway leaves no partial settings, units, stations or tables.
        _current.Demand("fs.menu");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // The branch is found in the current tenant's branch list, so an id belonging to
            // another tenant is reported as not found.
            var branch = (await _tenants.ListBranchesAsync(_current.TenantId, t))
                .FirstOrDefault(b => b.Id == branchId)
                ?? throw new Common.NotFoundException("branch.not_found", "الفرع غير موجود.");
            // On first setup, the settings row is created with the chosen type. A repeat call
            // keeps the existing row and calls ApplyDefaults on it with the new type, so setup can
            // be run again to switch the type.
            var settings = await _fs.GetBranchSettingsAsync(_current.TenantId, branchId, t);
            if (settings is null)
            {
                settings = new FsBranchSettings(_current.TenantId, branchId, type);
                _fs.Add(settings);
            }
            else
            {
                settings.ApplyDefaults(type);
            }

            // وحدات خفيفة للمقادير الصغيرة (الجرام والمل) إن لم تكن موجودة.
            var units = await _catalog.ListUnitsAsync(_current.TenantId, t);
            // Each unit is added only when no unit with exactly that code exists, so repeated
            // setup calls do not duplicate GRM or MLT.
            if (units.All(u => u.Code != "GRM"))
            {
                _catalog.Add(new Domain.Catalog.Unit(_current.TenantId, "GRM", "جرام", "Gram"));
            }
            if (units.All(u => u.Code != "MLT"))
            {
                _catalog.Add(new Domain.Catalog.Unit(_current.TenantId, "MLT", "مل", "Millilitre"));
            }

            // محطات النشاط الافتراضية: لا تُكرَّر إن وُجدت بالرمز.
            var stations = await _fs.ListStationsAsync(_current.TenantId, t);
            // The helper works from the station list read once above and adds a station only if no
            // existing station has exactly that code. Stations added during this call are not in
            // that list. The codes inside each case below are distinct, so none is added twice.
            void addStation(string code, string name, int order)
            {
                if (stations.All(s => s.Code != code))
                {
                    _fs.Add(new FsStation(_current.TenantId, code, name, order));
                }
            }
            // Each business type seeds its own stations, numbered from 1. For example, Cafe gets
            // BARISTA at 1 and KITCHEN at 2, while Restaurant puts KITCHEN at 1. A type not listed
            // here seeds no stations.
            switch (type)
            {
                case BusinessType.Restaurant:
                    addStation("KITCHEN", "المطبخ", 1);
                    addStation("BAR", "المشروبات", 2);
                    break;
                case BusinessType.Cafe:
                    addStation("BARISTA", "الباريستا", 1);
                    addStation("KITCHEN", "المطبخ", 2);
                    break;
                case BusinessType.Bakery:
                    addStation("BAKERY", "المخبز", 1);
                    break;
                case BusinessType.CloudKitchen:
                    addStation("KITCHEN", "المطبخ", 1);
                    break;
            }

            // طاولات أولية للنشاط المطعمي فقط إن لم توجد طاولات.
            if (type == BusinessType.Restaurant
                && (await _fs.ListTablesAsync(_current.TenantId, branchId, t)).Count == 0)
            {
                // This runs only for Restaurant, and only while the branch has no tables, so
                // re-running setup never adds a second batch. The count is clamped to 0..100:
                // tables = 150 creates 100, and 0 or a negative value creates none. Each table
                // gets a sequential name, the same area label, 4 seats and a sort order equal to
                // its number.
                for (var i = 1; i <= Math.Clamp(tables, 0, 100); i++)
                {
                    _fs.Add(new FsTable(_current.TenantId, branchId, $"طاولة {i}", "الصالة", 4, i));
                }
            }

            // The audit entry records the branch code and the type's enum name, not the ids of the
            // stations, units or tables seeded.
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.branch_setup",
                "branch", branchId, new { Branch = branch.Code, Type = type.ToString() }, t);
            await _uow.SaveChangesAsync(t);
            // After saving, the result is rebuilt through ListBranchesAsync, so the caller gets
            // exactly what listing shows, including the configured flag and the default warehouse.
            return (await ListBranchesAsync(t)).First(b => b.BranchId == branchId);
        }, ct);
    }

    /// <summary>حفظ إعدادات الفرع: الأقسام والتدفقات وبيانات الإيصال.</summary>
    public async Task SaveBranchSettingsAsync(Guid branchId,
        BranchSettingsInput input, CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        // Settings can be saved only after SetupBranchAsync has created the row. This method never
        // changes the business type; it only updates the section flags, the pay timing and the
        // receipt header.
        var settings = await _fs.GetBranchSettingsAsync(_current.TenantId, branchId, ct)
            ?? throw new Common.ValidationException("fs.branch_not_setup",
                "اختر نشاط الفرع أولاً (الإعداد الأول).");
        settings.Update(input.TablesEnabled, input.KitchenEnabled,
            input.PreOrdersEnabled, input.DeliveryEnabled, input.DineInPayTiming,
            input.ReceiptHeader);
        // The input record is audited as received, before the save.
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.branch_settings",
            "branch", branchId, input, ct);
        await _uow.SaveChangesAsync(ct);
    }

    // ── محطات النشاط ────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<StationView>> ListStationsAsync(
        CancellationToken ct = default)
    {
        // Stations are ordered by SortOrder, then by code in ordinal order. Inactive stations are
        // included, carrying their IsActive flag.
        _current.DemandAny("fs.orders", "fs.menu", "fs.kitchen", "pos.sell");
        return (await _fs.ListStationsAsync(_current.TenantId, ct))
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Code, StringComparer.Ordinal)
            .Select(s => new StationView(s.Id, s.Code, s.Name, s.SortOrder, s.IsActive))
            .ToList();
    }

    public async Task<Guid> SaveStationAsync(Guid? id, string code, string name,
        int sortOrder, bool active, CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        var stations = await _fs.ListStationsAsync(_current.TenantId, ct);
        FsStation s;
        // An update goes through Rename, which takes no code, so a station's code cannot change
        // after creation. The duplicate-code check below is needed only when creating.
        if (id is Guid sid)
        {
            s = await _fs.GetStationAsync(_current.TenantId, sid, ct)
                ?? throw new Common.NotFoundException("fs.station_not_found", "المحطة غير موجودة.");
            s.Rename(name, sortOrder, active);
        }
        else
        {
            // The new code is compared trimmed and case-insensitively against every station of the
            // tenant. For example, an existing KITCHEN makes a new " kitchen " a conflict.
            if (stations.Any(x => string.Equals(x.Code, code?.Trim(),
                StringComparison.OrdinalIgnoreCase)))
            {
                throw new Common.ConflictException("fs.station_code",
                    $"رمز المحطة «{code}» مستخدم.");
            }
            s = new FsStation(_current.TenantId, code, name, sortOrder);
            _fs.Add(s);
        }
        // A single save covers both paths. The returned Id is read after saving, for new and
        // existing stations alike.
        await _uow.SaveChangesAsync(ct);
        return s.Id;
    }

    // ── الطاولات ────────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<TableView>> ListTablesAsync(Guid? branchId,
        CancellationToken ct = default)
    {
        // branchId is passed to the repository as given, including null. Results are ordered by
        // SortOrder, then by name using the current culture.
        _current.DemandAny("fs.orders", "fs.menu", "pos.sell");
        return (await _fs.ListTablesAsync(_current.TenantId, branchId, ct))
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .Select(x => new TableView(x.Id, x.BranchId, x.Name, x.Area, x.Seats,
                x.SortOrder, x.IsActive))
            .ToList();
    }

    public async Task<Guid> SaveTableAsync(Guid? id, TableInput input,
        CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        var tables = await _fs.ListTablesAsync(_current.TenantId, input.BranchId, ct);
        // Name uniqueness applies within input.BranchId, trimmed and case-insensitive under the
        // current culture. The table being edited is excluded by id; when id is null, no row
        // matches it, so every existing name counts.
        if (tables.Any(x => x.Id != id
            && string.Equals(x.Name, input.Name?.Trim(), StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new Common.ConflictException("fs.table_name",
                $"الطاولة «{input.Name}» موجودة في هذا الفرع.");
        }
        FsTable table;
        if (id is Guid tid)
        {
            table = await _fs.GetTableAsync(_current.TenantId, tid, ct)
                ?? throw new Common.NotFoundException("fs.table_not_found", "الطاولة غير موجودة.");
            // Update takes no branch id, so an existing table keeps its original branch whatever
            // input.BranchId holds.
            table.Update(input.Name, input.Area, input.Seats, input.SortOrder, input.IsActive);
        }
        else
        {
            table = new FsTable(_current.TenantId, input.BranchId, input.Name, input.Area,
                input.Seats, input.SortOrder);
            _fs.Add(table);
        }
        await _uow.SaveChangesAsync(ct);
        return table.Id;
    }

    // ── المنيو ──────────────────────────────────────────────────────────────
    /// <summary>منيو للعرض: الأصناف المفعّلة في المنيو مجمعة بأقسام الكتالوج
    /// ومجموعات الخيارات. السعر المعروض = السعر شاملاً الضريبة.</summary>
    /// <param name="warehouseId">🆕-B: مخزن (فرع) — يُظهر رصيد كل صنف مخزني
    /// كما هو مسجّل في المخزون (عرض القراءة فقط). غيابه لا يضيف أصنافاً جديدة.</param>
    public async Task<MenuView> GetMenuAsync(Guid? warehouseId = null,
        bool includeHidden = false, CancellationToken ct = default)
    {
        // Every lookup the loop needs is loaded up front as a dictionary or set, so building each
        // menu row makes no further repository calls.
        _current.DemandAny("fs.orders", "fs.menu", "pos.sell", "fs.kitchen");
        var items = await _fs.ListMenuItemsAsync(_current.TenantId, ct);
        var products = (await _catalog.GetProductsAsync(_current.TenantId,
                items.Select(i => i.ProductId).ToList(), ct))
            .ToDictionary(p => p.Id);
        var categories = (await _catalog.ListCategoriesAsync(_current.TenantId, ct))
            .ToDictionary(c => c.Id);
        var stations = (await _fs.ListStationsAsync(_current.TenantId, ct))
            .ToDictionary(s => s.Id);
        // The lines read with a null product filter are reduced to a set of product ids, used only
        // to flag which items have a recipe.
        var recipes = (await _fs.ListRecipeLinesAsync(_current.TenantId, null, ct))
            .Select(r => r.ProductId).ToHashSet();
        var images = (await _catalog.ListProductIdsWithImageAsync(_current.TenantId, ct)).ToHashSet();
        var itemLinks = await _fs.ListItemModifierGroupsAsync(_current.TenantId, ct);
        var categoryLinks = await _fs.ListCategoryModifierGroupsAsync(_current.TenantId, ct);
        // This maps group id to sort order. It also serves as the set of known groups:
        // EffectiveGroups drops links to any group missing from it.
        var groupSort = (await _fs.ListModifierGroupsAsync(_current.TenantId, ct))
            .ToDictionary(g => g.Id, g => g.SortOrder);
        var taxes = (await _taxCodes.ListAsync(_current.TenantId, ct)).ToDictionary(x => x.Id);
        // 🆕-B: لقطة الرصيد لا تُقرأ إلا بمخزن محدد.
        var balances = warehouseId is { } whId
            ? (await _inventory.ListBalancesAsync(_current.TenantId, whId, ct))
              .ToDictionary(b => b.ProductId, b => b.Quantity)
            : null;

        // Balances are read only when a warehouse id is given. Otherwise balances stays null and
        // every item's stock figure is null.
        var list = new List<MenuItemView>();
        foreach (var m in items)
        {
            // A menu row is skipped when its product is missing from the catalog or inactive. Rows
            // not on the menu are also skipped unless includeHidden is set.
            if (!products.TryGetValue(m.ProductId, out var p) || !p.IsActive)
            {
                continue;
            }
            if (!includeHidden && !m.OnMenu)
            {
                continue;
            }
            // A product without a category, or whose category is not found, gets the fixed
            // fallback label. The station name is null when the item has no station or the station
            // is not found.
            var category = p.CategoryId is { } cid && categories.TryGetValue(cid, out var cat)
                ? cat.NameAr : "أخرى";
            var station = m.StationId is { } sid && stations.TryGetValue(sid, out var st)
                ? st.Name : null;
            // The stock figure is null for non-stock products or when no warehouse was given. A
            // stock product with no balance row in that warehouse gets the default value, zero for
            // a numeric quantity, instead of null.
            list.Add(new MenuItemView(p.Id, p.Code, p.NameAr, GrossPrice(p, taxes),
                p.CategoryId, category, m.IsAvailable, m.OnMenu, m.StationId, station,
                m.PrepMode, m.SortOrder, recipes.Contains(p.Id), images.Contains(p.Id),
                EffectiveGroups(p.Id, p.CategoryId, itemLinks, categoryLinks, groupSort),
                p.IsStock && balances is not null
                    ? balances.GetValueOrDefault(p.Id) : null));
        }
        // Items are ordered by SortOrder, then by name using the current culture.
        list = list.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCulture).ToList();
        // Category headers group by both id and display name and count the items in each.
        // OrderBy(Id is null) puts the uncategorised group last, because false sorts before true;
        // the rest follow alphabetically. A product whose category id was not found keeps that id
        // with the fallback name, so it forms a separate group.
        var categoriesView = list.GroupBy(x => new { x.CategoryId, x.Category })
            .Select(g => new MenuCategoryView(g.Key.CategoryId, g.Key.Category, g.Count()))
            .OrderBy(c => c.Id is null)
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .ToList();
        // The full list of modifier groups is attached, not only those linked to listed items, so
        // each item's group ids can be resolved against it.
        return new MenuView(categoriesView, list, await ListModifierGroupsAsync(ct));
    }

    /// <summary>مجموعات الخيارات المطبّقة على صنف: مجموعاته الخاصة أولاً ثم
    /// مجموعات قسمه مرتبةً — بلا تكرار.</summary>
    internal static IReadOnlyList<Guid> EffectiveGroups(Guid productId, Guid? categoryId,
        IReadOnlyList<FsItemModifierGroup> itemLinks,
        IReadOnlyList<FsCategoryModifierGroup> categoryLinks,
        IReadOnlyDictionary<Guid, int> groupSort)
    {
        // Item-level links come first, in their own SortOrder, keeping only groups present in
        // groupSort. Category-level groups are then appended in the groups' own sort order,
        // skipping any already present. Example: an item link to G2 plus category links to G1
        // (group sort 1) and G2 (group sort 3) give [G2, G1].
        var ids = itemLinks.Where(l => l.ProductId == productId && groupSort.ContainsKey(l.GroupId))
            .OrderBy(l => l.SortOrder).Select(l => l.GroupId).ToList();
        if (categoryId is Guid cid)
        {
            foreach (var g in categoryLinks.Where(l => l.CategoryId == cid
                && groupSort.ContainsKey(l.GroupId)).Select(l => l.GroupId).Distinct()
                .OrderBy(g => groupSort[g]))
            {
                if (!ids.Contains(g))
                {
                    ids.Add(g);
                }
            }
        }
        return ids;
    }

    /// <summary>السعر شاملاً الضريبة: إن كان السعر غير شامل يُضاف معدل ضريبته
    /// (يُقرّب بقواعد MoneyMath). المنيو يعرض السعر النهائي دائماً.</summary>
    internal static decimal GrossPrice(Domain.Catalog.Product p,
        IReadOnlyDictionary<Guid, Domain.Tax.TaxCode> taxes)
    {
        // SalePrice is returned unchanged when it already includes tax, or when the product's tax
        // code is not in the map. Otherwise the rate is added. Example: 10.00 at 15% gives 10.00 ×
        // 1.15 = 11.50 before MoneyMath.Round.
        if (p.PriceIncludesTax || !taxes.TryGetValue(p.TaxCodeId, out var tax))
        {
            return p.SalePrice;
        }
        return Domain.Common.MoneyMath.Round(p.SalePrice * (1m + tax.RatePercent / 100m));
    }

    public async Task SaveMenuItemAsync(Guid productId, MenuItemInput input,
        CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        var product = await _catalog.GetProductAsync(_current.TenantId, productId, ct)
            ?? throw new Common.NotFoundException("product.not_found", "الصنف غير موجود.");
        // Prep mode must match the kind of product: made-to-order needs a non-stock product, and
        // ready-made needs a stock product. Each error message names the alternative.
        if (input.PrepMode == PrepMode.MadeToOrder && product.IsStock)
        {
            throw new Common.ValidationException("fs.prep_stock",
                $"«{product.NameAr}» صنف مخزني: اجعله «جاهز من المخزون»، أو عرّفه صنفاً خدمياً بوصفة ليُحضَّر عند الطلب.");
        }
        if (input.PrepMode == PrepMode.ReadyMade && !product.IsStock)
        {
            throw new Common.ValidationException("fs.ready_service",
                $"«{product.NameAr}» صنف خدمي: الأصناف الجاهزة من المخزون يجب أن تكون مخزنية.");
        }
        // Products priced without tax are rejected. Items saved through this method therefore
        // always take the SalePrice-as-is branch of GrossPrice.
        if (!product.PriceIncludesTax)
        {
            throw new Common.ValidationException("fs.price_gross",
                $"«{product.NameAr}»: أسعار المنيو شاملة الضريبة؛ فعّل «السعر شامل الضريبة» في بطاقة الصنف.");
        }
        // A station id, when supplied, must exist for this tenant. A null station id skips this
        // lookup.
        if (input.StationId is Guid sid
            && await _fs.GetStationAsync(_current.TenantId, sid, ct) is null)
        {
            throw new Common.ValidationException("fs.station_not_found", "المحطة غير موجودة.");
        }
        // This is an upsert keyed by product: the menu row is created on first save. Every call
        // then overwrites station, prep mode, availability, visibility and sort order through
        // Update.
        var item = await _fs.GetMenuItemAsync(_current.TenantId, productId, ct);
        if (item is null)
        {
            item = new FsMenuItem(_current.TenantId, productId);
            _fs.Add(item);
        }
        item.Update(input.StationId, input.PrepMode, input.IsAvailable,
            input.OnMenu, input.SortOrder);
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.menu_item", "product",
            productId, new { product.Code, input }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>إيقاف/تفعيل سريع من الكاشير أو المطبخ (مفعّل فوراً، رفض
    /// قاطع من الطرفية).</summary>
    public async Task SetAvailableAsync(Guid productId, bool available,
        CancellationToken ct = default)
    {
        // Either menu or kitchen permission suffices. The product must already have a menu row;
        // this method raises not-found rather than creating one.
        _current.DemandAny("fs.menu", "fs.kitchen");
        var item = await _fs.GetMenuItemAsync(_current.TenantId, productId, ct)
            ?? throw new Common.NotFoundException("fs.menu_item", "الصنف ليس في المنيو.");
        // Only the availability flag changes. Visibility, station and prep mode set by
        // SaveMenuItemAsync are left as they are.
        item.SetAvailable(available);
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.availability", "product",
            productId, new { available }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    // ── الوصفة ──────────────────────────────────────────────────────────────
    public async Task<RecipeView> GetRecipeAsync(Guid productId,
        Guid? warehouseId = null, CancellationToken ct = default)
    {
        // The header shows the product's gross price through GrossPrice. Each line carries an
        // ingredient cost taken from AverageCostsAsync for the given warehouse filter.
        _current.DemandAny("fs.menu", "fs.production", "reports.view");
        var product = await _catalog.GetProductAsync(_current.TenantId, productId, ct)
            ?? throw new Common.NotFoundException("product.not_found", "الصنف غير موجود.");
        var lines = await _fs.ListRecipeLinesAsync(_current.TenantId, [productId], ct);
        // Ingredients with no balance rows have no entry in costs, so GetValueOrDefault below
        // gives them a cost of 0.
        var costs = await AverageCostsAsync(lines.Select(l => l.IngredientId).ToList(), warehouseId, ct);
        var ingredients = (await _catalog.GetProductsAsync(_current.TenantId,
                lines.Select(l => l.IngredientId).Distinct().ToList(), ct))
            .ToDictionary(x => x.Id);
        var units = (await _catalog.ListUnitsAsync(_current.TenantId, ct)).ToDictionary(u => u.Id);
        var taxes = (await _taxCodes.ListAsync(_current.TenantId, ct)).ToDictionary(x => x.Id);
        return new RecipeView(product.Id, product.NameAr, GrossPrice(product, taxes),
            lines.Select(l =>
            {
                // An ingredient missing from the catalog still yields a line with empty code, name
                // and unit, so recipe lines are never dropped from the view.
                var ing = ingredients.GetValueOrDefault(l.IngredientId);
                var unit = ing is not null && units.TryGetValue(ing.UnitId, out var u)
                    ? u.NameAr : "";
                var cost = costs.GetValueOrDefault(l.IngredientId);
                // Line cost is unit cost times quantity, rounded by MoneyMath. For example, 0.25
                // of an ingredient at 8.00 gives 2.00.
                return new RecipeLineView(l.IngredientId, ing?.Code ?? "",
                    ing?.NameAr ?? "", unit, l.Quantity, cost,
                    Domain.Common.MoneyMath.Round(cost * l.Quantity));
            })
            .OrderBy(l => l.Name, StringComparer.CurrentCulture)
            .ToList());
    }

    /// <summary>متوسط تكلفة المكوّنات من أرصدة المخزون مرجّحاً بالكمية.
    /// بلا رصيد موجب: أعلى متوسط مسجّل.</summary>
    internal async Task<Dictionary<Guid, decimal>> AverageCostsAsync(
        IReadOnlyCollection<Guid> ids, Guid? warehouseId,
        CancellationToken ct)
    {
        // Balances matching the warehouse filter are restricted to the requested ingredients and
        // grouped per product. With a positive total quantity, the cost is the quantity-weighted
        // mean rounded to 6 places: 2 units at 5 and 3 units at 10 give (10 + 30) / 5 = 8. When
        // the total is zero or negative, the highest recorded AverageCost is used instead, which
        // avoids dividing by zero.
        var set = ids.ToHashSet();
        return (await _inventory.ListBalancesAsync(_current.TenantId, warehouseId, ct))
            .Where(b => set.Contains(b.ProductId))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g =>
            {
                var qty = g.Sum(x => x.Quantity);
                return qty > 0 ? Math.Round(g.Sum(x => x.Quantity * x.AverageCost) / qty, 6)
                    : g.Max(x => x.AverageCost);
            });
    }

    public Task SaveRecipeAsync(Guid productId, IReadOnlyList<IngredientQty> lines,
        CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var product = await _catalog.GetProductAsync(_current.TenantId, productId, t)
                ?? throw new Common.NotFoundException("product.not_found", "الصنف غير موجود.");
            // A repeated ingredient is rejected here, unlike option ingredients, which are summed.
            // Callers must merge quantities into one line first.
            if (lines.GroupBy(l => l.IngredientId).Any(g => g.Count() > 1))
            {
                throw new Common.ValidationException("fs.recipe_duplicate",
                    "المكوّن مكرر في الوصفة؛ اجمع كميته في سطر واحد.");
            }
            var ingredients = (await _catalog.GetProductsAsync(_current.TenantId,
                    lines.Select(l => l.IngredientId).ToList(), t))
                .ToDictionary(x => x.Id);
            // Every ingredient must exist in the catalog and be a stock product, and this is
            // checked before any existing line is touched.
            foreach (var l in lines)
            {
                if (!ingredients.TryGetValue(l.IngredientId, out var ing))
                {
                    throw new Common.ValidationException("fs.recipe_ingredient",
                        "مكوّن غير موجود في الأصناف.");
                }
                if (!ing.IsStock)
                {
                    throw new Common.ValidationException("fs.recipe_stock",
                        $"المكوّن «{ing.NameAr}» يجب أن يكون صنفاً مخزنياً.");
                }
            }
            // This is a full replacement: all stored lines are removed and the input lines added
            // in the same transaction and save, so an empty list clears the recipe.
            foreach (var old in await _fs.ListRecipeLinesAsync(_current.TenantId, [productId], t))
            {
                _fs.Remove(old);
            }
            foreach (var l in lines)
            {
                _fs.Add(new FsRecipeLine(_current.TenantId, productId, l.IngredientId,
                    l.Quantity));
            }
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.recipe", "product",
                productId, new { product.Code, lines = lines.Select(l =>
                    new { l.IngredientId, l.Quantity }) }, t);
            await _uow.SaveChangesAsync(t);
            // The value exists only because the transaction helper returns a result; callers of
            // this method see a plain Task.
            return true;
        }, ct);
    }

    // ── مجموعات الخيارات ────────────────────────────────────────────────────
    public async Task<IReadOnlyList<ModifierGroupView>> ListModifierGroupsAsync(
        CancellationToken ct = default)
    {
        // This is called by GetMenuAsync and ListGroupDetailsAsync after their own permission
        // checks, and it reads groups, options and option ingredients for the whole tenant.
        var groups = await _fs.ListModifierGroupsAsync(_current.TenantId, ct);
        var options = await _fs.ListModifierOptionsAsync(_current.TenantId, ct);
        // Ingredient deltas are grouped per option. An option without any gets an empty array
        // instead of null.
        var ing = (await _fs.ListOptionIngredientsAsync(_current.TenantId, ct))
            .GroupBy(x => x.OptionId)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<IngredientQty>)g.Select(x =>
                    new IngredientQty(x.IngredientId, x.QuantityDelta)).ToList());
        // Groups, and the options inside each group, are ordered by SortOrder and then by name.
        // Options are matched to their group by scanning the full option list. Inactive options
        // are included with their flag.
        return groups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.CurrentCulture)
            .Select(g => new ModifierGroupView(g.Id, g.Name, g.MinSelect, g.MaxSelect, g.SortOrder,
                options.Where(o => o.GroupId == g.Id)
                    .OrderBy(o => o.SortOrder).ThenBy(o => o.Name, StringComparer.CurrentCulture)
                    .Select(o => new ModifierOptionView(o.Id, o.GroupId, o.Name,
                        o.PriceDelta, o.SizeFactor, o.IsActive, o.SortOrder,
                        ing.GetValueOrDefault(o.Id) ?? Array.Empty<IngredientQty>()))
                    .ToList()))
            .ToList();
    }

    public async Task<Guid> SaveModifierGroupAsync(Guid? id, string name,
        int min, int max, int sortOrder, CancellationToken ct = default)
    {
        // When id is null a group is created; otherwise the found group is updated, and an unknown
        // id raises not-found. Name, min and max are handed to the entity as received.
        _current.Demand("fs.menu");
        FsModifierGroup g;
        if (id is Guid gid)
        {
            g = await _fs.GetModifierGroupAsync(_current.TenantId, gid, ct)
                ?? throw new Common.NotFoundException("fs.group_not_found", "المجموعة غير موجودة.");
            g.Update(name, min, max, sortOrder);
        }
        else
        {
            g = new FsModifierGroup(_current.TenantId, name, min, max, sortOrder);
            _fs.Add(g);
        }
        await _uow.SaveChangesAsync(ct);
        return g.Id;
    }

    public Task<Guid> SaveModifierOptionAsync(Guid groupId, Guid? id, string name,
        decimal priceDelta, decimal sizeFactor, int sortOrder, bool active,
        IReadOnlyList<IngredientQty> ingredients, CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // The group must exist. Every ingredient, repeats included, must be a stock product,
            // and this is checked before the option is created or changed.
            if (await _fs.GetModifierGroupAsync(_current.TenantId, groupId, t) is null)
            {
                throw new Common.NotFoundException("fs.group_not_found", "المجموعة غير موجودة.");
            }
            var ing = (await _catalog.GetProductsAsync(_current.TenantId,
                ingredients.Select(i => i.IngredientId).ToList(), t))
                .ToDictionary(p => p.Id);
            foreach (var i in ingredients)
            {
                if (!ing.TryGetValue(i.IngredientId, out var p) || !p.IsStock)
                {
                    throw new Common.ValidationException("fs.option_ingredient",
                        "مكوّنات الخيار يجب أن تكون أصنافاً مخزنية.");
                }
            }
            FsModifierOption o;
            if (id is Guid oid)
            {
                o = await _fs.GetModifierOptionAsync(_current.TenantId, oid, t)
                    ?? throw new Common.NotFoundException("fs.option_not_found", "الخيار غير موجود.");
                // An option stays in its group: passing another groupId for an existing option is
                // rejected, not treated as a move.
                if (o.GroupId != groupId)
                {
                    throw new Common.ValidationException("fs.option_group",
                        "الخيار في مجموعة أخرى.");
                }
                o.Update(name, priceDelta, sizeFactor, sortOrder, active);
            }
            else
            {
                o = new FsModifierOption(_current.TenantId, groupId, name, priceDelta,
                    sizeFactor, sortOrder);
                _fs.Add(o);
            }
            // The option's ingredient rows are replaced wholesale. For a newly created option, the
            // filter matches nothing.
            foreach (var old in (await _fs.ListOptionIngredientsAsync(_current.TenantId, t))
                .Where(x => x.OptionId == o.Id))
            {
                _fs.Remove(old);
            }
            // إذا تكرر المكوّن (صغير/كبير) تُجمع الكمية الصافية في سطر واحد.
            foreach (var g in ingredients.GroupBy(i => i.IngredientId))
            {
                // Repeated ingredients are netted into one row: +20 and −5 of the same ingredient
                // become a single 15. +10 and −10 cancel out, and no row is written.
                var qty = g.Sum(x => x.Quantity);
                if (qty != 0m)
                {
                    _fs.Add(new FsOptionIngredient(_current.TenantId, o.Id, g.Key, qty));
                }
            }
            await _uow.SaveChangesAsync(t);
            return o.Id;
        }, ct);
    }

    /* مجموعات الخيارات إدارياً: إنشاء بالاسم والخيارات والأصناف
       والأقسام دفعة واحدة + تفاصيل من دون تحميل منيو المحضّر (EF) + حذف ناعم. */

    /// <summary>كل مجموعة مع خياراتها والأصناف والأقسام المربوطة بها
    /// ("الملفات والقواعد" تعمل من دون تحميل منيو المحضّر).</summary>
    public async Task<IReadOnlyList<GroupDetailView>> ListGroupDetailsAsync(
        CancellationToken ct = default)
    {
        // Product links are deduplicated per group. Groups with no product links get an empty list
        // below.
        _current.DemandAny("fs.menu", "fs.orders", "pos.sell");
        var links = (await _fs.ListItemModifierGroupsAsync(_current.TenantId, ct))
            .GroupBy(l => l.GroupId)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<Guid>)g.Select(l => l.ProductId).Distinct().ToList());
        var categories = (await _catalog.ListCategoriesAsync(_current.TenantId, ct))
            .ToDictionary(c => c.Id, c => c.NameAr);
        // Category links are kept only for categories that still exist, which guarantees the
        // categories[c] lookup below always finds a name.
        var catLinks = (await _fs.ListCategoryModifierGroupsAsync(_current.TenantId, ct))
            .Where(l => categories.ContainsKey(l.CategoryId))
            .GroupBy(l => l.GroupId)
            .ToDictionary(g => g.Key,
                g => g.Select(l => l.CategoryId).Distinct().ToList());
        return (await ListModifierGroupsAsync(ct)).Select(g =>
        {
            // The group detail pairs the category ids with their Arabic names in the same order,
            // and uses empty lists when a group has no links.
            var cats = catLinks.GetValueOrDefault(g.Id) ?? [];
            return new GroupDetailView(g,
                links.GetValueOrDefault(g.Id) ?? Array.Empty<Guid>(),
                cats,
                cats.Select(c => categories[c]).ToList());
        })
            .ToList();
    }

    /// <summary>إنشاء مجموعة خيارات (أو تحديثها واستبدال تطبيقاتها) دفعة
    /// واحدة: خياراتها، الأصناف، والأقسام.</summary>
    public Task<Guid> SaveGroupAsync(GroupInput input, CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // The name is trimmed and required. Uniqueness is checked case-insensitively under the
            // current culture against trimmed stored names, excluding the group being edited; a
            // null input.Id excludes none.
            var name = (input.Name ?? "").Trim();
            if (name.Length == 0)
            {
                throw new Common.ValidationException("fs.group_name",
                    "اكتب اسم المجموعة (مثل: الحجم، السكر، الإضافات).");
            }
            var groups = await _fs.ListModifierGroupsAsync(_current.TenantId, t);
            if (groups.Any(g => g.Id != input.Id
                && string.Equals(g.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase)))
            {
                throw new Common.ConflictException("fs.group_duplicate",
                    $"توجد مجموعة باسم «{name}»؛ اختر اسماً مختلفاً أو عدّل المجموعة الموجودة.");
            }

            // Option rows with blank names are dropped silently before any other rule runs. At
            // least one remaining row must be active.
            var rows = input.Options.Where(o => !string.IsNullOrWhiteSpace(o.Name)).ToList();
            var active = rows.Count(o => o.IsActive);
            if (active == 0)
            {
                throw new Common.ValidationException("fs.group_options",
                    "أضف خياراً مفعّلاً واحداً على الأقل.");
            }
            // Option names must be unique within the request after trimming, ignoring case.
            var dup = rows.GroupBy(o => o.Name.Trim(), StringComparer.CurrentCultureIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (dup is not null)
            {
                throw new Common.ValidationException("fs.option_duplicate",
                    $"الخيار «{dup.Key}» مكرر في المجموعة.");
            }
            // Selection bounds are checked against the number of active options. With 3 active,
            // MinSelect 4 or MaxSelect 5 is rejected.
            if (input.MinSelect > active)
            {
                throw new Common.ValidationException("fs.group_min",
                    $"أقل عدد مطلوب ({input.MinSelect}) أكبر من عدد الخيارات المفعّلة ({active}).");
            }
            if (input.MaxSelect > active && input.MaxSelect > 1)
            {
                throw new Common.ValidationException("fs.group_max",
                    $"أقصى عدد مسموح ({input.MaxSelect}) أكبر من عدد الخيارات المفعّلة ({active}).");
            }
            // مكونات الخيارات: أصناف مخزنية فقط (تماثل مسار الشاشة).
            var ingredientIds = rows.SelectMany(o => o.Ingredients.Select(i => i.IngredientId)).Distinct().ToList();
            // Every ingredient across the kept rows must exist and be a stock product, the same
            // rule SaveModifierOptionAsync applies.
            var ingredients = (await _catalog.GetProductsAsync(_current.TenantId, ingredientIds, t)).ToDictionary(p => p.Id);
            foreach (var ing in ingredientIds)
            {
                if (!ingredients.TryGetValue(ing, out var p) || !p.IsStock)
                {
                    throw new Common.ValidationException("fs.option_ingredient",
                        "مكوّنات الخيار يجب أن تكون أصنافاً مخزنية.");
                }
            }

            FsModifierGroup group;
            if (input.Id is { } gid)
            {
                // An update keeps the group's current SortOrder. A new group goes after the last
                // one: existing orders 1 and 4 give 5, and the tenant's first group gets 1.
                group = await _fs.GetModifierGroupAsync(_current.TenantId, gid, t)
                    ?? throw new Common.NotFoundException("fs.group_not_found", "المجموعة غير موجودة.");
                group.Update(name, input.MinSelect, input.MaxSelect, group.SortOrder);
            }
            else
            {
                group = new FsModifierGroup(_current.TenantId, name, input.MinSelect, input.MaxSelect,
                    groups.Count == 0 ? 1 : groups.Max(g => g.SortOrder) + 1);
                _fs.Add(group);
            }

            // الخيارات: مطابقة بالمعرّف؛ السطر الذي لا معرّف له ينشئ جديداً؛
            // الخيار الموجود وغير المتضمن يصبح غير مفعّل (التاريخ لا يفقد ربطه).
            var existing = (await _fs.ListModifierOptionsAsync(_current.TenantId, t))
                .Where(o => o.GroupId == group.Id).Select(o => o.Id).ToHashSet();
            // The set of existing options holds only ids already in this group. A row reuses an
            // option only when its id is in that set; otherwise a new option is created, even if
            // the row carried some other id.
            var allIngredients = (await _fs.ListOptionIngredientsAsync(_current.TenantId, t)).ToList();
            var kept = new HashSet<Guid>();
            // Sort orders follow request order starting at 1, for reused and new options alike.
            var sort = 0;
            foreach (var o in rows)
            {
                sort++;
                FsModifierOption option;
                if (o.Id is { } oid && existing.Contains(oid))
                {
                    option = await _fs.GetModifierOptionAsync(_current.TenantId, oid, t)
                        ?? throw new Common.NotFoundException("fs.option_not_found", "الخيار غير موجود.");
                    option.Update(o.Name.Trim(), o.PriceDelta, o.SizeFactor, sort, o.IsActive);
                    kept.Add(oid);
                }
                else
                {
                    option = new FsModifierOption(_current.TenantId, group.Id, o.Name.Trim(),
                        o.PriceDelta, o.SizeFactor, sort);
                    // A new row marked inactive is switched off through Update right after
                    // construction, because the constructor takes no active flag.
                    if (!o.IsActive)
                    {
                        option.Update(o.Name.Trim(), o.PriceDelta, o.SizeFactor, sort, false);
                    }
                    _fs.Add(option);
                }
                // أثر المخزون: استبدال كامل لمكوّنات الخيار.
                foreach (var old in allIngredients.Where(x => x.OptionId == option.Id))
                {
                    _fs.Remove(old);
                }
                // Stored ingredients come from the snapshot read before the loop, so a new option
                // matches none. Quantities are then netted per ingredient, and zero nets are
                // dropped, as in SaveModifierOptionAsync.
                foreach (var grp in o.Ingredients.GroupBy(i => i.IngredientId))
                {
                    var qty = grp.Sum(x => x.Quantity);
                    if (qty != 0m)
                    {
                        _fs.Add(new FsOptionIngredient(_current.TenantId, option.Id, grp.Key, qty));
                    }
                }
            }
            // خيارات محذوفة من المجموعة تُعطّل (الأسطر المُحاسَبة تحفظ الاسم).
            foreach (var id in existing.Where(id => !kept.Contains(id)))
            {
                // Options of this group missing from the request are kept but deactivated. They
                // receive sort orders after the last submitted row, so they move to the end.
                var removedOption = await _fs.GetModifierOptionAsync(_current.TenantId, id, t);
                if (removedOption is not null)
                {
                    removedOption.Update(removedOption.Name, removedOption.PriceDelta,
                        removedOption.SizeFactor, ++sort, false);
                }
            }

            // الأصناف: استبدال كامل لقائمة أصناف المجموعة.
            var menuItems = (await _fs.ListMenuItemsAsync(_current.TenantId, t))
                .Select(m => m.ProductId).ToHashSet();
            // Every product must already have a menu row. The group's product links then become
            // exactly this set: unwanted links are removed and missing ones added.
            var wanted = input.ProductIds.Distinct().ToList();
            if (wanted.Any(p => !menuItems.Contains(p)))
            {
                throw new Common.ValidationException("fs.menu_item",
                    "اختر أصنافاً من المنيو فقط.");
            }
            var links = await _fs.ListItemModifierGroupsAsync(_current.TenantId, t);
            foreach (var l in links.Where(l => l.GroupId == group.Id && !wanted.Contains(l.ProductId)))
            {
                _fs.Remove(l);
            }
            foreach (var p in wanted.Where(p => !links.Any(l => l.GroupId == group.Id && l.ProductId == p)))
            {
                // A new link is placed after the product's existing links across all groups.
                // Orders 0 and 2 give 3, and a product with no links gets 0.
                var order = links.Where(l => l.ProductId == p).Select(l => l.SortOrder)
                    .DefaultIfEmpty(-1).Max() + 1;
                _fs.Add(new FsItemModifierGroup(_current.TenantId, p, group.Id, order));
            }

            // الأقسام: استبدال كامل لقائمة أقسام المجموعة.
            var wantedCats = (input.CategoryIds ?? []).Distinct().ToList();
            // Category ids default to empty when null, must all exist, and are reconciled the same
            // way as products, but without a sort order.
            var knownCats = (await _catalog.ListCategoriesAsync(_current.TenantId, t))
                .Select(c => c.Id).ToHashSet();
            if (wantedCats.Any(c => !knownCats.Contains(c)))
            {
                throw new Common.ValidationException("fs.category", "القسم غير موجود.");
            }
            var catLinks = await _fs.ListCategoryModifierGroupsAsync(_current.TenantId, t);
            foreach (var l in catLinks.Where(l => l.GroupId == group.Id && !wantedCats.Contains(l.CategoryId)))
            {
                _fs.Remove(l);
            }
            foreach (var c in wantedCats.Where(c => !catLinks.Any(l => l.GroupId == group.Id && l.CategoryId == c)))
            {
                _fs.Add(new FsCategoryModifierGroup(_current.TenantId, c, group.Id));
            }

            // The audit stores the number of products and categories rather than their ids, along
            // with the options as submitted after blank rows were dropped.
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.modifier_group",
                "fs_modifier_group", group.Id, new
                {
                    Name = name,
                    input.MinSelect,
                    input.MaxSelect,
                    Options = rows.Select(o => new { o.Name, o.PriceDelta, o.SizeFactor, o.IsActive }),
                    Items = wanted.Count,
                    Categories = wantedCats.Count,
                }, t);
            await _uow.SaveChangesAsync(t);
            return group.Id;
        }, ct);
    }

    /// <summary>حذف مجموعة: أرشفة (الفواتير لا تتأثر) وتعطيل خياراتها وإزالة
    /// ربطها بالأصناف والأقسام.</summary>
    public Task DeleteGroupAsync(Guid groupId, CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // This is a soft delete in one transaction: product and category links are removed,
            // active options are deactivated while keeping their names, prices and order, and the
            // group is archived rather than removed.
            var group = await _fs.GetModifierGroupAsync(_current.TenantId, groupId, t)
                ?? throw new Common.NotFoundException("fs.group_not_found", "المجموعة غير موجودة.");
            foreach (var l in (await _fs.ListItemModifierGroupsAsync(_current.TenantId, t))
                .Where(l => l.GroupId == groupId))
            {
                _fs.Remove(l);
            }
            foreach (var l in (await _fs.ListCategoryModifierGroupsAsync(_current.TenantId, t))
                .Where(l => l.GroupId == groupId))
            {
                _fs.Remove(l);
            }
            foreach (var o in (await _fs.ListModifierOptionsAsync(_current.TenantId, t))
                .Where(o => o.GroupId == groupId && o.IsActive))
            {
                // Each active option is reloaded by id and then updated with only its active flag
                // cleared.
                var option = await _fs.GetModifierOptionAsync(_current.TenantId, o.Id, t);
                if (option is not null)
                {
                    option.Update(option.Name, option.PriceDelta, option.SizeFactor,
                        option.SortOrder, false);
                }
            }
            group.Archive();
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "fs.modifier_group_delete",
                "fs_modifier_group", group.Id, new { group.Name }, t);
            await _uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }

    /// <summary>تطبيق مجموعات خيارات على صنف (استبدال كامل للقائمة، بترتيب
    /// عرض الإدخال).</summary>
    public Task SetItemGroupsAsync(Guid productId, IReadOnlyList<Guid> groupIds,
        CancellationToken ct = default)
    {
        _current.Demand("fs.menu");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // Only products with a menu row can receive groups, and every requested group must
            // exist for this tenant.
            if (await _fs.GetMenuItemAsync(_current.TenantId, productId, t) is null)
            {
                throw new Common.ValidationException("fs.menu_item",
                    "أضف الصنف إلى المنيو أولاً.");
            }
            var groups = (await _fs.ListModifierGroupsAsync(_current.TenantId, t))
                .Select(g => g.Id).ToHashSet();
            if (groupIds.Any(g => !groups.Contains(g)))
            {
                throw new Common.ValidationException("fs.group_not_found",
                    "مجموعة خيارات غير موجودة.");
            }
            var links = await _fs.ListItemModifierGroupsAsync(_current.TenantId, t);
            // All of the product's links are removed and recreated, so an empty list detaches
            // every group from the product.
            foreach (var l in links.Where(l => l.ProductId == productId))
            {
                _fs.Remove(l);
            }
            // Duplicates are dropped, and each remaining group takes its position as sort order,
            // counting from 0: [A, B, A] gives A at 0 and B at 1.
            foreach (var (g, i) in groupIds.Distinct().Select((g, i) => (g, i)))
            {
                _fs.Add(new FsItemModifierGroup(_current.TenantId, productId, g, i));
            }
            await _uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }
}
