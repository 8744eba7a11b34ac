using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

/// <summary>
/// مستندات حركات المخزون: المستودعات (بيانات رئيسية)، التحويل، والجرد.
///
/// <para>
/// التحويل حركة حيادية محاسبياً: لا قيد إطلاقاً. التكلفة تنتقل
/// كما هي بقيمتها الفعلية من المستودع المُرسِل إلى المستلِم، فيبقى إجمالي قيمة المخزون
/// دون تغيير — وهذا هو المقصود. تنفيذه في معاملة واحدة: إن فشل بند واحد رجع الجميع،
/// فلا يتكوّن صنف في الطريق بين مستودعين.
/// </para>
/// <para>
/// الجرد تسوية النظام على واقع الرفوف دفعة واحدة: المستند يحمل الرصيد الذي استند إليه
/// وقت الحفظ، والفرق يُسوَّى بحركة جرد، ومجموع الزيادات والنقص يُرحَّل قيداً واحداً
/// مرتبطاً بالمستند. لا يُسوَّى ما لم يُعدّ (البند بلا عدّ لا فرق له) ولا يُلمس سوى
/// الأصناف المعدودة.
/// </para>
/// </summary>
public sealed class StockDocumentsService(
    IInventoryRepository inventory,
    ICatalogRepository catalog,
    ITenantRepository tenants,
    DocumentNumbering numbering,
    StockEngine stock,
    AutoPostingService posting,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    public async Task<IReadOnlyList<WarehouseAdminView>> ListWarehousesAsync(CancellationToken ct = default)
    {
        current.Demand("inventory.view");
        // The null filter loads balances for every warehouse at once. They are then summed per
        // warehouse in memory.
        var balances = await inventory.ListBalancesAsync(current.TenantId, null, ct);
        var list = await tenants.ListWarehousesAsync(current.TenantId, ct);
        return list.OrderBy(w => w.Code, StringComparer.Ordinal)
            .Select(w => new WarehouseAdminView(
                w.Id, w.Code, w.NameAr, w.NameEn, w.IsActive,
                balances.Where(b => b.WarehouseId == w.Id).Sum(b => b.TotalValue),
                balances.Count(b => b.WarehouseId == w.Id && b.Quantity != 0m)))
            .ToList();
    }

    public async Task<Guid> SaveWarehouseAsync(Guid? id, string code, string nameAr, string nameEn,
        CancellationToken ct = default)
    {
        current.Demand("settings.manage");
        var all = await tenants.ListWarehousesAsync(current.TenantId, ct);
        // Null becomes empty, and the code is trimmed and upper-cased. On update the code is
        // ignored and only the names change.
        var normalized = (code ?? "").Trim().ToUpperInvariant();
        Warehouse w;
        if (id is { } wid)
        {
            w = await tenants.GetWarehouseAsync(current.TenantId, wid, ct)
                ?? throw new NotFoundException("warehouse.not_found", "المستودع غير موجود.");
            w.Rename(nameAr, nameEn);
        }
        else
        {
            // The duplicate check ignores case and applies only when creating a warehouse.
            if (all.Any(x => string.Equals(x.Code, normalized, StringComparison.OrdinalIgnoreCase)))
                throw new ConflictException("warehouse.duplicate_code", $"رمز المستودع «{normalized}» مستخدم مسبقاً.");
            var branches = await tenants.ListBranchesAsync(current.TenantId, ct);
            // New warehouses are always placed under the main branch.
            var main = branches.FirstOrDefault(b => b.IsMain)
                ?? throw new ValidationException("branch.main", "لا يوجد فرع رئيسي.");
            w = new Warehouse(current.TenantId, main.Id, normalized, nameAr, nameEn);
            tenants.Add(w);
        }

        await audit.WriteAsync(current.TenantId, current.UserId,
            id is null ? "warehouse.create" : "warehouse.update",
            "warehouse", w.Id, new { w.Code, w.NameAr }, ct);
        await uow.SaveChangesAsync(ct);
        return w.Id;
    }

    /// <summary>إيقاف/تفعيل المستودع. لا يُوقف وفيه كميات (لئلا تتعطل الحركات) ولا الأخير.</summary>
    public async Task SetWarehouseActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        current.Demand("settings.manage");
        var wh = await tenants.GetWarehouseAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("warehouse.not_found", "المستودع غير موجود.");
        if (!active)
        {
            // Negative balances also block deactivation. Activation runs no checks.
            var balances = await inventory.ListBalancesAsync(current.TenantId, id, ct);
            if (balances.Any(b => b.Quantity != 0m))
                throw new ValidationException("warehouse.has_stock",
                    "في المستودع كميات. حوّلها لمستودع آخر قبل إيقافه.");
            var all = await tenants.ListWarehousesAsync(current.TenantId, ct);
            // At least one other active warehouse must remain.
            if (all.Count(x => x.IsActive && x.Id != id) == 0)
                throw new ValidationException("warehouse.last", "لا يمكن إيقاف آخر مستودع نشط.");
        }
        wh.SetActive(active);
        await audit.WriteAsync(current.TenantId, current.UserId,
            active ? "warehouse.activate" : "warehouse.deactivate",
            "warehouse", wh.Id, new { wh.Code }, ct);
        await uow.SaveChangesAsync(ct);
    }

    private async Task<Warehouse> ActiveWarehouseAsync(Guid id, CancellationToken ct)
    {
        var list = await tenants.ListWarehousesAsync(current.TenantId, ct);
        return list.FirstOrDefault(w => w.Id == id && w.IsActive)
            ?? throw new ValidationException("document.warehouse", "المستودع غير موجود أو موقوف.");
    }

    private async Task<Dictionary<Guid, Product>> StockProductsAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Duplicate ids are dropped. Every id must exist and be a stock item, so services are
        // rejected.
        var list = ids.Distinct().ToList();
        var products = (await catalog.GetProductsAsync(current.TenantId, list, ct))
            .ToDictionary(p => p.Id);
        foreach (var id in list)
        {
            if (!products.TryGetValue(id, out var p))
                throw new ValidationException("stock.product", "صنف غير موجود.");
            if (!p.IsStock)
                throw new ValidationException("stock.service", $"«{p.NameAr}» خدمة لا تُخزَّن.");
        }
        return products;
    }

    // ---------------------------------------------------------------- transfer

    public Task<DocumentPostResult> TransferAsync(StockTransferRequest r, CancellationToken ct = default)
    {
        current.Demand("inventory.transfer");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var existing = await inventory.FindTransferByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            if (existing is not null)
                return new DocumentPostResult(existing.Id, existing.Number, existing.TotalValue, true);

            var from = await ActiveWarehouseAsync(r.FromWarehouseId, t);
            var to = await ActiveWarehouseAsync(r.ToWarehouseId, t);
            var tenant = await tenants.GetAsync(current.TenantId, t)
                ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            var products = await StockProductsAsync(r.Lines.Select(l => l.ProductId), t);

            var number = await numbering.NextAsync(current.TenantId, "TR", r.Date, t);
            var doc = StockTransfer.Create(current.TenantId, number, r.Date, from.Id, to.Id,
                r.Lines.Select(l => new StockItemInput(l.ProductId, products[l.ProductId].Code,
                    products[l.ProductId].NameAr, l.Quantity)).ToList(),
                r.Notes, r.IdempotencyKey, current.UserId, clock.UtcNow);

            var reference = $"تحويل {number}: {from.NameAr} ← {to.NameAr}";
            foreach (var line in doc.Lines)
            {
                // يخرج من المستودع بالمتوسط الحالي، ويدخل المستودع الآخر بعينه: إجمالي قيمة
                // المخزون لا يتغيّر (TotalValue(from)+TotalValue(to) ثابت). الخادم يحسب التكلفة
                // دائماً — لا تُؤخذ من العميل قط.
                var cost = await stock.IssueAsync(line.ProductId, line.Description, from.Id, r.Date,
                    line.Quantity, tenant.AllowNegativeStock,
                    StockMovementType.TransferOut, "stock_transfer", doc.Id, reference, t);
                // The receive must follow the issue because it needs the cost the issue returns.
                await stock.ReceiveAsync(line.ProductId, to.Id, r.Date, line.Quantity, cost,
                    StockMovementType.TransferIn, "stock_transfer", doc.Id, reference, t);
                doc.SetLineCost(line.LineNo, cost);
            }

            inventory.Add(doc);
            await audit.WriteAsync(current.TenantId, current.UserId, "stock.transfer",
                "stock_transfer", doc.Id, new { number, from = from.Code, to = to.Code, doc.Lines.Count, doc.TotalValue }, t);
            await uow.SaveChangesAsync(t);
            return new DocumentPostResult(doc.Id, number, doc.TotalValue, false);
        }, ct);
    }

    // ------------------------------------------------------------------- count

    /// <summary>
    /// كشف الجرد: أصناف المخزون النشطة، والموقوف منها إن بقي له رصيد في المستودع — فجرد
    /// الصنف الذي لا رصيد له (مستودع فارغ/افتتاح لم يُقيَّد) يحتاج الكشف عنه أيضاً. الرصيد الظاهر
    /// للمشغّل استرشاد فقط؛ الخادم يستند إلى رصيده وقت الحفظ ويعتمد ما يُدخله هو.
    /// الباركودات معها لأن الجرد الحقيقي يُسحب بالماسح؛ القائمة فارغة لصنف بلا باركود.
    /// </summary>
    public async Task<IReadOnlyList<CountSheetLine>> GetCountSheetAsync(Guid warehouseId,
        CancellationToken ct = default)
    {
        current.Demand("inventory.view");
        var balances = (await inventory.ListBalancesAsync(current.TenantId, warehouseId, ct))
            .ToDictionary(b => b.ProductId);
        var units = (await catalog.ListUnitsAsync(current.TenantId, ct)).ToDictionary(u => u.Id);
        var products = await catalog.ListProductsAsync(current.TenantId, ct);
        return products
            .Where(p => p.IsStock && (p.IsActive || balances.TryGetValue(p.Id, out var b) && b.Quantity != 0m))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p =>
            {
                balances.TryGetValue(p.Id, out var b);
                return new CountSheetLine(p.Id, p.Code, p.NameAr,
                    units.TryGetValue(p.UnitId, out var u) ? u.NameAr : "",
                    b?.Quantity ?? 0m, b?.AverageCost ?? 0m,
                    p.Barcodes.Select(x => x.Barcode).ToList());
            })
            .ToList();
    }

    /// <summary>
    /// تنفيذ الجرد. الفرق يُعدَّل عبر StockEngine (الزيادة بحركة جرد — دخل مجاني لا يُضخِّم
    /// المتوسط؛ النقص بحركة جرد خارج المتوسط)، ويُرحَّل محاسبياً: الزيادات للمخزون مقابل
    /// دخل متنوع، والنقص من متنوع للمخزون — قيدان في قيد واحد، ولا يُرحَّل شيء إن لم يوجد فرق.
    /// </summary>
    public Task<StockCountResult> CountAsync(StockCountRequest r, CancellationToken ct = default)
    {
        current.Demand("inventory.adjust");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            var existing = await inventory.FindCountByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            if (existing is not null)
                return new StockCountResult(existing.Id, existing.Number, existing.TotalGain,
                    existing.TotalLoss, existing.Lines.Count(l => l.Difference != 0m), true);

            var wh = await ActiveWarehouseAsync(r.WarehouseId, t);
            var products = await StockProductsAsync(r.Lines.Select(l => l.ProductId), t);

            var number = await numbering.NextAsync(current.TenantId, "SC", r.Date, t);
            var doc = StockCount.Create(current.TenantId, number, r.Date, wh.Id,
                r.Lines.Select(l => new StockCountInput(l.ProductId, products[l.ProductId].Code,
                    products[l.ProductId].NameAr, l.Quantity)).ToList(),
                r.Notes, r.IdempotencyKey, current.UserId, clock.UtcNow);

            var reference = $"جرد {number} — {wh.NameAr}";
            foreach (var line in doc.Lines)
            {
                // الرصيد يُقرأ الآن — لا كما ظهر للعدّاد لحظة الفتح (قد تكون خرجت بيعات منذ
                // ذلك، ولا معنى لتعديل على رصيد ماضٍ).
                var system = await stock.CurrentQuantityAsync(line.ProductId, wh.Id, t);
                // The difference is rounded as a quantity. For example, counted 10 against a
                // system quantity of 12.5 gives -2.5, which is a loss.
                var diff = Ralrotix.Domain.Common.MoneyMath.RoundQuantity(line.CountedQuantity - system);
                var unitCost = 0m;
                if (diff > 0m)
                {
                    // الزيادة مُقيَّمة بمتوسط الصنف. حركة جرد (لا شراء): لا تُضخِّم المتوسط
                    // ولا تُعدِّله — فالزيادة عن وجود قديم مجهول الكلفة دخل مجاني لا معنى
                    // له إن بنينا متوسطاً على افتراض أنها اشتُريت.
                    var avg = await stock.CurrentAverageAsync(line.ProductId, wh.Id, t);
                    // A gain is valued at the diff times the current average, rounded. With no
                    // prior average (0), the gain is valued at 0.
                    unitCost = await stock.ReceiveAsync(line.ProductId, wh.Id, r.Date, diff,
                        Ralrotix.Domain.Common.MoneyMath.Round(diff * avg), StockMovementType.AdjustmentIn,
                        "stock_count", doc.Id, reference, t);
                }
                else if (diff < 0m)
                {
                    // Shortfalls are issued with allowNegative forced on, whatever the tenant
                    // setting, so a count can always settle. The value is stored negated, so
                    // losses are negative.
                    unitCost = -await stock.IssueAsync(line.ProductId, line.Description, wh.Id, r.Date,
                        -diff, allowNegative: true,
                        StockMovementType.AdjustmentOut, "stock_count", doc.Id, reference, t);
                }
                doc.SettleLine(line.LineNo, system, unitCost);
            }

            inventory.Add(doc);
            // Only a count with some gain or loss gets a journal entry. A count with no
            // differences stays without one.
            if (doc.TotalGain > 0m || doc.TotalLoss > 0m)
            {
                var result = await posting.PostAsync(new AutoPostingRequest(
                    JournalSource.Inventory, doc.Id, number, r.Date, r.Date,
                    $"فروق {reference}",
                    Ralrotix.Domain.Accounting.Posting.PostingRules.StockCount(doc.TotalGain, doc.TotalLoss, number),
                    $"stock-count:{doc.Id}", wh.BranchId), t);
                doc.LinkJournal(result.EntryId);
            }

            var changed = doc.Lines.Count(l => l.Difference != 0m);
            await audit.WriteAsync(current.TenantId, current.UserId, "stock.count",
                "stock_count", doc.Id, new { number, wh = wh.Code, doc.Lines.Count, changed,
                    gain = doc.TotalGain, loss = doc.TotalLoss }, t);
            await uow.SaveChangesAsync(t);
            return new StockCountResult(doc.Id, number, doc.TotalGain, doc.TotalLoss, changed, false);
        }, ct);
    }

    // --------------------------------------------------------------- listings

    public async Task<IReadOnlyList<StockDocumentSummary>> ListTransfersAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        current.Demand("inventory.view");
        var names = (await tenants.ListWarehousesAsync(current.TenantId, ct)).ToDictionary(w => w.Id, w => w.NameAr);
        var rows = await inventory.ListTransfersAsync(current.TenantId, from, to, ct);
        return rows.OrderByDescending(x => x.Date).ThenByDescending(x => x.Number, StringComparer.Ordinal)
            .Select(x => new StockDocumentSummary(x.Id, x.Number, x.Date,
                names.GetValueOrDefault(x.FromWarehouseId) + " ← " + names.GetValueOrDefault(x.ToWarehouseId),
                x.Lines.Count, x.TotalValue, 0m, 0m))
            .ToList();
    }

    public async Task<IReadOnlyList<StockDocumentSummary>> ListCountsAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        current.Demand("inventory.view");
        var names = (await tenants.ListWarehousesAsync(current.TenantId, ct)).ToDictionary(w => w.Id, w => w.NameAr);
        var rows = await inventory.ListCountsAsync(current.TenantId, from, to, ct);
        return rows.OrderByDescending(x => x.Date).ThenByDescending(x => x.Number, StringComparer.Ordinal)
            .Select(x => new StockDocumentSummary(x.Id, x.Number, x.Date,
                names.GetValueOrDefault(x.WarehouseId) ?? "",
                x.Lines.Count, x.TotalGain - x.TotalLoss, x.TotalGain, x.TotalLoss))
            .ToList();
    }
}
