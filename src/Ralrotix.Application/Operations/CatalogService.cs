/*
 * Serves a tenant's product catalog: listing and lookup by code or barcode, saving products and
 * their packaging units, internal barcode generation, images and activation, plus lookups for
 * units, categories, tax codes and warehouses. Every repository call is scoped to
 * current.TenantId. Reads pass DemandView first, and writes demand "products.manage". Each write
 * follows the same order: validate against repository data, add or mutate the entity, write an
 * audit entry, then call uow.SaveChangesAsync once. ListProductsAsync builds the full product
 * views in memory from bulk loads, and ScanAsync and FindAsync reuse it rather than querying a
 * single product.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;
using System.Globalization;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Dependencies are held only as primary-constructor parameters, and the class keeps no other state
/// between calls.
/// </summary>
public sealed class CatalogService(
    ICatalogRepository catalog,
    IInventoryRepository inventory,
    ITaxCodeRepository taxCodes,
    ITenantRepository tenants,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    /// <summary>
    /// This is the read gate for every query method except ListWarehousesAsync, which checks only
    /// authentication. Holding "products.manage" is enough to read.
    /// </summary>
    private void DemandView() =>
        current.DemandAny("inventory.view", "sales.view", "purchases.view", "products.manage");

    // ---------- Products ----------

    public async Task<IReadOnlyList<ProductView>> ListProductsAsync(bool includeInactive = false, CancellationToken ct = default)
    {
        DemandView();
        // Five tenant-wide loads are made up front so the projection below does only dictionary
        // lookups per product, with no query per row.
        var products = await catalog.ListProductsAsync(current.TenantId, ct);
        var units = (await catalog.ListUnitsAsync(current.TenantId, ct)).ToDictionary(u => u.Id);
        var cats = (await catalog.ListCategoriesAsync(current.TenantId, ct)).ToDictionary(c => c.Id);
        var taxes = (await taxCodes.ListAsync(current.TenantId, ct)).ToDictionary(t => t.Id);
        // رصيد الكميات والقيم للأصناف: يُحسب من عدّادات الرصيد مباشرةً.
        var stock = (await inventory.ListBalancesAsync(current.TenantId, null, ct))
            .GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Quantity), Value: g.Sum(x => x.TotalValue)));

        // جميع وحدات التعبئة دفعة واحدة.
        var packs = (await catalog.ListPackagingsAsync(current.TenantId, null, ct))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<PackagingView>)g.OrderBy(x => x.Factor).Select(x => ToView(x, units)).ToList());

        // Codes are sorted ordinally, so uppercase sorts before lowercase and "P10" sorts before
        // "P2".
        return products
            .Where(p => includeInactive || p.IsActive)
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p =>
            {
                // A null CategoryId is mapped to Guid.Empty so TryGetValue simply misses and the
                // category name stays null.
                cats.TryGetValue(p.CategoryId ?? Guid.Empty, out var c);
                taxes.TryGetValue(p.TaxCodeId, out var t);
                // A product with no balance rows gets (0, 0). Average cost is total value divided
                // by quantity, rounded to 4 places: value 100 and qty 3 give 33.3333. A quantity
                // of zero or less yields 0 instead of dividing.
                var (qty, val) = stock.GetValueOrDefault(p.Id);
                // A missing unit or tax code produces an empty name, the Standard category and a 0
                // rate, so the view is never null-filled for those fields.
                return new ProductView(
                    p.Id, p.Code, p.NameAr, p.NameEn, p.Type, p.CategoryId, c?.NameAr,
                    p.UnitId, units.TryGetValue(p.UnitId, out var u) ? u.NameAr : "",
                    p.SalePrice, p.WholesalePrice, p.PriceIncludesTax,
                    p.TaxCodeId, t?.NameAr ?? "", t?.Category ?? Ralrotix.Domain.Tax.TaxCategory.Standard, t?.RatePercent ?? 0m,
                    p.ReorderLevel, p.Description, p.IsActive,
                    [.. p.Barcodes.Select(b => b.Barcode).Order(StringComparer.Ordinal)],
                    qty, qty > 0 ? Math.Round(val / qty, 4) : 0m,
                    packs.GetValueOrDefault(p.Id) ?? []);
            })
            .ToList();
    }

    /// <summary>
    /// Shared by ListProductsAsync and ListPackagingsAsync. An unknown UnitId yields empty code and
    /// name rather than failing.
    /// </summary>
    private static PackagingView ToView(ProductPackaging x, IReadOnlyDictionary<Guid, Unit> units)
    {
        var u = units.GetValueOrDefault(x.UnitId);
        return new PackagingView(x.Id, x.ProductId, x.UnitId, u?.Code ?? "", u?.NameAr ?? "", x.Factor, x.Barcode, x.SalePrice, x.IsActive);
    }

    /// <summary>بحث بالباركود: الصنف الأساسي أو وحدة التعبئة (كرتون…).</summary>
    public async Task<ScanResult?> ScanAsync(string codeOrBarcode, CancellationToken ct = default)
    {
        DemandView();
        var q = codeOrBarcode.Trim();
        // Blank or whitespace-only input returns null without touching the repository.
        if (q.Length == 0) return null;

        // Packaging barcodes are checked first. An inactive packaging is ignored and the search
        // falls through to FindAsync.
        var pkg = await catalog.FindPackagingByBarcodeAsync(current.TenantId, q, ct);
        if (pkg is { IsActive: true })
        {
            // The whole active product list is rebuilt to pick one product. A packaging whose
            // product is inactive therefore scans as null.
            var product = (await ListProductsAsync(ct: ct)).FirstOrDefault(p => p.Id == pkg.ProductId);
            return product is null ? null : new ScanResult(product, product.Packagings?.FirstOrDefault(x => x.Id == pkg.Id));
        }
        var found = await FindAsync(q, ct);
        return found is null ? null : new ScanResult(found, null);
    }

    /// <summary>وحدات التعبئة لصنف — لشاشة الأصناف (قائمة الفرعية).</summary>
    public async Task<IReadOnlyList<PackagingView>> ListPackagingsAsync(Guid productId, CancellationToken ct = default)
    {
        DemandView();
        var units = (await catalog.ListUnitsAsync(current.TenantId, ct)).ToDictionary(u => u.Id);
        // Packagings are returned smallest factor first, the same order used inside ProductView.
        return [.. (await catalog.ListPackagingsAsync(current.TenantId, [productId], ct)).OrderBy(x => x.Factor).Select(x => ToView(x, units))];
    }

    /// <summary>حفظ وحدة تعبئة (جديد أو تعديل) — يلزم للصنف المخزني فقط، ولا تتطابق مع وحدته الأساسية.</summary>
    public async Task<Guid> SavePackagingAsync(Guid productId, Guid? id, PackagingInput input, CancellationToken ct = default)
    {
        current.Demand("products.manage");
        var product = await catalog.GetProductAsync(current.TenantId, productId, ct)
                      ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
        // Packagings are allowed only on stock products, and the chosen unit must differ from the
        // product's base unit.
        if (!product.IsStock) throw new ValidationException("packaging.service", "وحدات التعبئة للأصناف المخزنية فقط.");
        if (input.UnitId == product.UnitId)
            throw new ValidationException("packaging.base_unit", "اختر وحدة مختلفة عن الوحدة الأساسية للصنف.");
        // The unit is checked against the repository list with no IsActive filter, unlike the
        // public ListUnitsAsync.
        if (!(await catalog.ListUnitsAsync(current.TenantId, ct)).Any(u => u.Id == input.UnitId))
            throw new ValidationException("packaging.unit", "الوحدة غير موجودة.");
        // الوحدة + المعامل يحددان الحالة فعلياً (كرتون/غلاف/باليت شراء بتكاليف وأسعار مختلفة).
        if ((await catalog.ListPackagingsAsync(current.TenantId, [productId], ct))
            .Any(x => x.Id != id && x.UnitId == input.UnitId && x.Factor == input.Factor))
            throw new ConflictException("packaging.duplicate", "وحدة التعبئة بنفس المعامل معرّفة مسبقاً لهذا الصنف.");
        // Product barcodes and packaging barcodes share one namespace. Any product match is a
        // conflict, while a packaging match is a conflict only when it is a different packaging
        // from the one being edited.
        if (!string.IsNullOrWhiteSpace(input.Barcode))
        {
            var barcode = input.Barcode.Trim();
            if (await catalog.FindProductIdByBarcodeAsync(current.TenantId, barcode, ct) is not null
                || (await catalog.FindPackagingByBarcodeAsync(current.TenantId, barcode, ct)) is { } owner && owner.Id != id)
                throw new ConflictException("product.duplicate_barcode", $"الباركود «{barcode}» مستخدم لصنف أو وحدة أخرى.");
        }

        ProductPackaging pkg;
        // When an id is given the packaging is updated; otherwise a new one is created and added.
        if (id is { } pid)
        {
            pkg = await catalog.GetPackagingAsync(current.TenantId, pid, ct)
                  ?? throw new NotFoundException("packaging.not_found", "وحدة التعبئة غير موجودة.");
            // This stops a packaging from being edited through another product's id.
            if (pkg.ProductId != productId) throw new ValidationException("packaging.product", "وحدة التعبئة لصنف آخر.");
            pkg.Update(input.UnitId, input.Factor, input.Barcode, input.SalePrice);
        }
        else
        {
            pkg = new ProductPackaging(current.TenantId, productId, input.UnitId, input.Factor, input.Barcode, input.SalePrice);
            catalog.Add(pkg);
        }
        // Active state is applied on both paths, so a new packaging can be created inactive.
        pkg.SetActive(input.IsActive);
        // The audit action depends on whether an id was passed, and the entry is written before
        // the single save.
        await audit.WriteAsync(current.TenantId, current.UserId, id is null ? "packaging.create" : "packaging.update",
            "product", productId, new { product.Code, input.Factor, pkg.Barcode, input.SalePrice, input.IsActive }, ct);
        await uow.SaveChangesAsync(ct);
        return pkg.Id;
    }

    /// <summary>بحث: باركود ثم رمز الصنف.</summary>
    public async Task<ProductView?> FindAsync(string codeOrBarcode, CancellationToken ct = default)
    {
        DemandView();
        var q = codeOrBarcode.Trim();
        if (q.Length == 0) return null;
        // The barcode is looked up first. If it belongs to a product, the code match is never
        // tried, and an inactive owner yields null.
        var pid = await catalog.FindProductIdByBarcodeAsync(current.TenantId, q, ct);
        var products = await ListProductsAsync(false, ct);
        // The code fallback ignores case, so "p00001" finds "P00001".
        return pid is { } id
            ? products.FirstOrDefault(p => p.Id == id)
            : products.FirstOrDefault(p => string.Equals(p.Code, q, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Guid> SaveProductAsync(Guid? id, ProductInput input, CancellationToken ct = default)
    {
        current.Demand("products.manage");
        // The trimmed code is checked for uniqueness while excluding the product being edited. It
        // is only applied through the constructor; Update below takes no code.
        var code = input.Code.Trim();
        if (await catalog.ProductCodeExistsAsync(current.TenantId, code, id, ct))
            throw new ConflictException("product.duplicate_code", $"رمز الصنف «{code}» مستخدم لصنف آخر.");
        if (!(await catalog.ListUnitsAsync(current.TenantId, ct)).Any(u => u.Id == input.UnitId))
            throw new ValidationException("product.unit", "الوحدة غير موجودة.");
        if (input.CategoryId is { } cat && !(await catalog.ListCategoriesAsync(current.TenantId, ct)).Any(c => c.Id == cat))
            throw new ValidationException("product.category", "التصنيف غير موجود.");
        // The tax code must exist and also be active. The unit and category checks only require
        // existence.
        if (!(await taxCodes.ListAsync(current.TenantId, ct)).Any(t => t.Id == input.TaxCodeId && t.IsActive))
            throw new ValidationException("product.tax", "رمز الضريبة غير موجود أو غير نشط.");

        Product product;
        if (id is { } pid)
        {
            product = await catalog.GetProductAsync(current.TenantId, pid, ct)
                      ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
            // Type is fixed after creation.
            if (product.Type != input.Type)
                throw new ValidationException("product.type_change", "لا يمكن تغيير نوع الصنف بعد إنشائه.");
        }
        else
        {
            product = new Product(current.TenantId, code, input.Type, clock.UtcNow);
            catalog.Add(product);
        }

        // For conflict checks, barcodes are trimmed, blanks are dropped and duplicates are
        // removed.
        var inputBarcodes = input.Barcodes.Select(b => b.Trim()).Where(b => b.Length > 0).Distinct().ToList();
        foreach (var barcode in inputBarcodes)
        {
            // باركود الصنف الأساسي ووحدات تعبئته في مساحة واحدة: فحص الاثنين.
            if (await catalog.FindProductIdByBarcodeAsync(current.TenantId, barcode, ct) is { } owner && owner != product.Id)
                throw new ConflictException("product.duplicate_barcode", $"الباركود «{barcode}» مستخدم لصنف آخر.");
            // Any packaging owning the barcode conflicts, including a packaging of this same
            // product.
            if (await catalog.FindPackagingByBarcodeAsync(current.TenantId, barcode, ct) is not null)
                throw new ConflictException("product.duplicate_barcode", $"الباركود «{barcode}» مستخدم لوحدة تعبئة (كرتون…).");
        }

        product.Update(input.NameAr, input.NameEn, input.CategoryId, input.UnitId,
            input.SalePrice, input.WholesalePrice, input.PriceIncludesTax, input.TaxCodeId, input.ReorderLevel, input.Description);
        product.SetBarcodes(input.Barcodes);
        await audit.WriteAsync(current.TenantId, current.UserId, id is null ? "product.create" : "product.update",
            "product", product.Id, new { product.Code, product.NameAr, product.SalePrice, Type = product.Type.ToString() }, ct);
        await uow.SaveChangesAsync(ct);
        return product.Id;
    }

    /// <summary>توليد باركود داخلي (EAN‑13) للأصناف التي لا باركود لها — يعيد عدد ما أُنشئ.</summary>
    public async Task<int> AssignInternalBarcodesAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
    {
        current.Demand("products.manage");

        // Only product barcodes are collected here. Packaging barcodes are not in the used set.
        var all = await catalog.ListProductsAsync(current.TenantId, ct);
        var used = all.SelectMany(p => p.Barcodes.Select(b => b.Barcode)).ToHashSet(StringComparer.Ordinal);
        // The counter continues after the highest existing 13-digit all-digit code starting with
        // '2', read from its 11 digits after the '2'. For example, "2000000000057" gives 5, so
        // next is 6. With no such codes it starts at 1.
        var next = used.Where(b => b.Length == 13 && b[0] == '2' && b.All(char.IsAsciiDigit))
                       .Select(b => long.Parse(b.AsSpan(1, 11), CultureInfo.InvariantCulture))
                       .DefaultIfEmpty(0).Max() + 1;

        var count = 0;
        foreach (var pid in productIds.Distinct())
        {
            var product = await catalog.GetProductAsync(current.TenantId, pid, ct)
                          ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
            // Products that already have any barcode are skipped and not counted.
            if (product.Barcodes.Count > 0) continue; // يُعيَّن للفاقد فقط — لا يُستبدل باركود قائم
            string ean;
            // The loop advances until the generated code is not already in the set. Adding it to
            // used keeps codes unique across this batch too.
            do { ean = Barcodes.InternalEan13(next++); } while (!used.Add(ean));
            product.SetBarcodes([ean]);
            await audit.WriteAsync(current.TenantId, current.UserId, "product.barcode_generate",
                "product", product.Id, new { product.Code, Barcode = ean }, ct);
            count++;
        }
        // Nothing is saved when no product received a barcode.
        if (count > 0) await uow.SaveChangesAsync(ct);
        return count;
    }

    /// <summary>صورة الصنف (null إن لم تُعيَّن).</summary>
    public async Task<byte[]?> GetProductImageAsync(Guid productId, CancellationToken ct = default)
    {
        DemandView();
        // Returns null when the product has no image.
        return (await catalog.GetProductImageAsync(current.TenantId, productId, ct))?.Content;
    }

    /// <summary>معرّفات الأصناف التي لها صورة — لمؤشر رأس القائمة.</summary>
    public async Task<IReadOnlyList<Guid>> ListProductIdsWithImageAsync(CancellationToken ct = default)
    {
        DemandView();
        return await catalog.ListProductIdsWithImageAsync(current.TenantId, ct);
    }

    /// <summary>تعيين أو إزالة صورة الصنف (null = إزالة).</summary>
    public async Task SetProductImageAsync(Guid productId, byte[]? content, CancellationToken ct = default)
    {
        current.Demand("products.manage");
        // The product must exist even when removing.
        var product = await catalog.GetProductAsync(current.TenantId, productId, ct)
                      ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
        var existing = await catalog.GetProductImageAsync(current.TenantId, productId, ct);
        if (content is null)
        {
            // Removing an absent image returns early, with no audit entry and no save.
            if (existing is null) return;
            catalog.Remove(existing);
        }
        else if (existing is null)
        {
            catalog.Add(new ProductImage(current.TenantId, productId, content, clock.UtcNow));
        }
        else
        {
            existing.Replace(content, clock.UtcNow);
        }
        // On removal the audit Size is 0.
        await audit.WriteAsync(current.TenantId, current.UserId, content is null ? "product.image_remove" : "product.image_set",
            "product", productId, new { product.Code, Size = content?.Length ?? 0 }, ct);
        await uow.SaveChangesAsync(ct);
    }

    public async Task SetProductActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        current.Demand("products.manage");
        var product = await catalog.GetProductAsync(current.TenantId, id, ct)
                      ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
        // An audit entry is written even if the state was already the requested one.
        product.SetActive(active);
        await audit.WriteAsync(current.TenantId, current.UserId, active ? "product.activate" : "product.deactivate",
            "product", id, new { product.Code }, ct);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>اقتراح رمز صنف تسلسلي غير مستخدم (P00001…).</summary>
    public async Task<string> SuggestProductCodeAsync(CancellationToken ct = default)
    {
        DemandView();
        var used = (await catalog.ListProductsAsync(current.TenantId, ct)).Select(p => p.Code).ToHashSet();
        // The search starts at count + 1. With codes P00001, P00002 and X, n is 4 and "P00004" is
        // returned. A taken candidate steps n up. D5 pads to five digits and widens past 99999.
        // The code is not reserved; SaveProductAsync's duplicate check still applies.
        var n = used.Count + 1;
        while (true)
        {
            var candidate = $"P{n:D5}";
            if (!used.Contains(candidate)) return candidate;
            n++;
        }
    }

    // ---------- Units, Categories, Tax Codes ----------

    public async Task<IReadOnlyList<LookupItem>> ListUnitsAsync(CancellationToken ct = default)
    {
        DemandView();
        // Only active units are returned, in repository order.
        return (await catalog.ListUnitsAsync(current.TenantId, ct))
            .Where(u => u.IsActive)
            .Select(u => new LookupItem(u.Id, u.Code, u.NameAr))
            .ToList();
    }

    public async Task<IReadOnlyList<LookupItem>> ListCategoriesAsync(CancellationToken ct = default)
    {
        DemandView();
        // Only active categories are returned, sorted by Arabic name with the default string
        // comparer.
        return (await catalog.ListCategoriesAsync(current.TenantId, ct))
            .Where(c => c.IsActive).OrderBy(c => c.NameAr)
            .Select(c => new LookupItem(c.Id, c.Code, c.NameAr))
            .ToList();
    }

    /// <summary>إضافة تصنيف سريعة من شاشة الأصناف.</summary>
    public async Task<Guid> AddCategoryAsync(string nameAr, CancellationToken ct = default)
    {
        current.Demand("products.manage");
        var existing = await catalog.ListCategoriesAsync(current.TenantId, ct);
        // The name is compared exactly, after trimming the input.
        if (existing.Any(c => c.NameAr == nameAr.Trim()))
            throw new ConflictException("category.duplicate", "التصنيف موجود مسبقاً.");
        // The code is derived from the current count: 7 existing categories give "C008".
        var cat = new ProductCategory(current.TenantId, $"C{existing.Count + 1:D3}", nameAr, null);
        catalog.Add(cat);
        await uow.SaveChangesAsync(ct);
        return cat.Id;
    }

    public async Task<IReadOnlyList<TaxCodeView>> ListTaxCodesAsync(CancellationToken ct = default)
    {
        DemandView();
        // Only tax codes effective on clock.Today are listed, ordered by category, then code.
        var today = clock.Today;
        return (await taxCodes.ListAsync(current.TenantId, ct))
            .Where(t => t.IsEffectiveOn(today))
            .OrderBy(t => t.Category).ThenBy(t => t.Code)
            .Select(t => new TaxCodeView(t.Id, t.Code, t.NameAr, t.Category, t.RatePercent))
            .ToList();
    }

    public async Task<IReadOnlyList<WarehouseView>> ListWarehousesAsync(CancellationToken ct = default)
    {
        // Warehouses require only an authenticated user, with no catalog permission. Inactive ones
        // are filtered out.
        if (!current.IsAuthenticated) throw new UnauthenticatedException();
        return (await tenants.ListWarehousesAsync(current.TenantId, ct))
            .Where(w => w.IsActive)
            .OrderBy(w => w.Code)
            .Select(w => new WarehouseView(w.Id, w.Code, w.NameAr, w.BranchId))
            .ToList();
    }
}
