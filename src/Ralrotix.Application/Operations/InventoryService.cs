/*
 * Adjusts stock quantities for the current tenant and reports stock balances and per-item movement
 * cards. AdjustAsync checks the permission and the reason first. Inside one transaction it then
 * validates the product and warehouse, records the movement through StockEngine, posts a journal
 * entry when the movement has value, writes an audit record and saves. A repeated idempotency key
 * returns the entry posted earlier instead. ListBalancesAsync joins balances with product and
 * warehouse names, and GetItemCardAsync accumulates a running quantity over ordered movements.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Common;
using Ralrotix.Application.Auditing;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

public sealed class InventoryService(
    IInventoryRepository inventory, ICatalogRepository catalog, ITenantRepository tenants, IJournalRepository journals,
    StockEngine stock, AutoPostingService posting, IUnitOfWork uow, AuditService audit, ICurrentUser current)
{
    /// <summary>تسوية رصيد بالزيادة أو النقصان، وتثبت قيدها آليًا.</summary>
    public Task<DocumentPostResult> AdjustAsync(StockAdjustmentRequest r, CancellationToken ct = default)
    {
        current.Demand("inventory.adjust");
        // A blank or whitespace-only reason throws here, before any transaction is opened.
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new ValidationException("stock.reason", "سبب التسوية مطلوب.");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            // The prefixed key is searched among journal entries; when the same request was
            // already posted, its entry id, number and total debit are returned with the last flag
            // set to true, and stock is not moved again.
            var key = $"stock-adjust:{r.IdempotencyKey}";
            var prior = await journals.FindByIdempotencyKeyAsync(current.TenantId, key, t);
            if (prior is not null) return new DocumentPostResult(prior.Id, prior.Number ?? "", prior.TotalDebit, true);

            var product = await catalog.GetProductAsync(current.TenantId, r.ProductId, t)
                ?? throw new ValidationException("stock.product", "الصنف غير موجود.");
            if (!product.IsStock) throw new ValidationException("stock.service", "الخدمات لا تُخزَّن.");
            var tenant = await tenants.GetAsync(current.TenantId, t)
                ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            // The warehouse must be one of the tenant's own warehouses, not just any existing id.
            if (!(await tenants.ListWarehousesAsync(current.TenantId, t)).Any(w => w.Id == r.WarehouseId))
                throw new ValidationException("stock.warehouse", "المستودع غير موجود.");

            var reference = $"تسوية: {r.Reason.Trim()}";
            decimal value;
            if (r.Increase)
            {
                // Without an explicit unit cost, the current average cost of the product in that
                // warehouse is used; the value passed is the rounded product, e.g. 3 units at
                // 2.335 pass MoneyMath.Round(7.005).
                var unitCost = r.UnitCost ?? await stock.CurrentAverageAsync(product.Id, r.WarehouseId, t);
                value = await stock.ReceiveAsync(product.Id, r.WarehouseId, r.Date, r.Quantity,
                    MoneyMath.Round(r.Quantity * unitCost), StockMovementType.AdjustmentIn,
                    "stock_adjustment", null, reference, t);
            }
            else
            {
                // For a decrease, the value comes from IssueAsync, and the tenant's
                // AllowNegativeStock setting is passed through to it.
                value = await stock.IssueAsync(product.Id, product.NameAr, r.WarehouseId, r.Date, r.Quantity,
                    tenant.AllowNegativeStock, StockMovementType.AdjustmentOut, "stock_adjustment", null,
                    reference, t);
            }

            // This default, with an empty id and number, is returned unchanged when the movement
            // value is zero or less, so no journal entry is posted then.
            var result = new DocumentPostResult(Guid.Empty, "", value, false);
            if (value > 0)
            {
                // The entry carries the same idempotency key that the lookup above searches for,
                // and uses r.Date both as document date and posting date.
                var p = await posting.PostAsync(
                    new AutoPostingRequest(JournalSource.Inventory, product.Id, product.Code, r.Date, r.Date,
                        $"{reference} — {product.NameAr}",
                        PostingRules.InventoryAdjustment(value, r.Increase, product.Code), key), t);
                result = new DocumentPostResult(p.EntryId, p.Number, value, false);
            }

            // The audit record is written in the same transaction, so it is saved together with
            // the movement and the entry.
            await audit.WriteAsync(current.TenantId, current.UserId, "stock.adjust", "product", product.Id,
                new { product.Code, r.Quantity, r.Increase, Value = value, r.Reason }, t);
            await uow.SaveChangesAsync(t);
            return result;
        }, ct);
    }

    public async Task<IReadOnlyList<StockBalanceView>> ListBalancesAsync(Guid? warehouseId = null, CancellationToken ct = default)
    {
        current.Demand("inventory.view");
        var balances = await inventory.ListBalancesAsync(current.TenantId, warehouseId, ct);
        var products = (await catalog.ListProductsAsync(current.TenantId, ct)).ToDictionary(p => p.Id);
        var warehouses = (await tenants.ListWarehousesAsync(current.TenantId, ct)).ToDictionary(w => w.Id);
        // Balances whose product is missing from the catalog are dropped, a missing warehouse
        // gives an empty name, and rows are ordered by product code using ordinal comparison.
        return balances.Where(b => products.ContainsKey(b.ProductId))
            .Select(b => { var p = products[b.ProductId]; return new StockBalanceView(p.Id, p.Code, p.NameAr,
                b.WarehouseId, warehouses.TryGetValue(b.WarehouseId, out var w) ? w.NameAr : "", b.Quantity,
                b.AverageCost, b.TotalValue, p.ReorderLevel); })
            .OrderBy(v => v.Code, StringComparer.Ordinal).ToList();
    }

    /// <summary>بطاقة صنف: حركاته مع الرصيد الجاري بالكمية.</summary>
    public async Task<IReadOnlyList<ItemCardLine>> GetItemCardAsync(Guid productId, Guid? warehouseId,
        DateOnly to, CancellationToken ct = default)
    {
        current.Demand("inventory.view");
        var movements = await inventory.ListMovementsAsync(current.TenantId, productId, warehouseId, to, ct);
        decimal run = 0; var card = new List<ItemCardLine>();
        // Movements are ordered by date and then by creation time, so movements on the same day
        // keep the order in which they were recorded.
        foreach (var m in movements.OrderBy(m => m.Date).ThenBy(m => m.CreatedAt.UtcTicks))
        {
            // The running quantity starts at zero; for example, 10 in and then 4 out give 10 and
            // then 6.
            run += m.QuantityIn - m.QuantityOut;
            card.Add(new ItemCardLine(m.Date, m.Type, m.Reference, m.QuantityIn, m.QuantityOut, m.UnitCost,
                m.CostAmount, run));
        }
        return card;
    }
}
