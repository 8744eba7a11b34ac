/*
 * Builds read-only sales, profit, stock, damage and supplier-balance reports for the current
 * user's tenant. Each method first checks a permission on the current user, then loads data
 * through the repositories and shapes it into report rows in memory. The period-based sales
 * reports share one loader, so they all see the same set of invoices and returns. Stock, damage
 * and supplier reports query their own sources directly. No method writes data.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.Grocery;

public sealed class GroceryReportService
{
    /// <summary>
    /// Repositories and services are only read from, and the tenant id always comes from the
    /// current user rather than from a caller argument.
    /// </summary>
    private readonly IDocumentRepository _documents;
    private readonly ICatalogRepository _catalog;
    private readonly IInventoryRepository _inventory;
    private readonly IGroceryRepository _grocery;
    private readonly ITenantRepository _tenants;
    private readonly IUserRepository _users;
    private readonly PartyService _parties;
    private readonly ICurrentUser _current;

    public GroceryReportService(IDocumentRepository documents, ICatalogRepository catalog, IInventoryRepository inventory, IGroceryRepository grocery,
        ITenantRepository tenants, IUserRepository users, PartyService parties, ICurrentUser current)
    { _documents = documents; _catalog = catalog; _inventory = inventory; _grocery = grocery; _tenants = tenants; _users = users; _parties = parties; _current = current; }

    /// <summary>
    /// Shared loader for the period-based sales reports. It returns two lists that the callers then
    /// filter, group and sum in memory.
    /// </summary>
    private async Task<(List<SalesInvoice> Sales, List<SalesReturn> Returns)> LoadAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The permission check runs before the period check, so a caller without access fails here
        // even when given an invalid range.
        _current.Demand("reports.view");
        // A reversed range such as from = 10th, to = 5th throws before any repository call. Equal
        // dates are allowed.
        if (to < from) throw new Common.ValidationException("report.period", "تاريخ النهاية قبل البداية.");
        // Cancelled invoices are dropped, so they add nothing to counts, totals or payment splits
        // in any report built on this loader.
        var sales = (await _documents.ListSalesWithLinesAsync(_current.TenantId, from, to, ct)).Where(i => !i.IsCancelled).ToList();
        // Only posted returns count; returns in any other status are ignored.
        var rets = (await _documents.ListSalesReturnsWithLinesAsync(_current.TenantId, from, to, ct)).Where(r => r.Status == DocumentStatus.Posted).ToList();
        return (sales, rets);
    }

    // Daily (Z-report).
    public async Task<IReadOnlyList<DailySalesRow>> DailySalesAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var (sales, rets) = await LoadAsync(from, to, ct);
        // A row exists only for dates that have at least one sale or return. For example, sales on
        // the 1st and 3rd and a return on the 2nd give three rows in date order, while days with
        // no activity are skipped.
        return sales.Select(s => s.IssueDate).Concat(rets.Select(r => r.IssueDate)).Distinct().Order().Select(d =>
        {
            var daySales = sales.Where(x => x.IssueDate == d).ToList();
            var dayRets = rets.Where(x => x.IssueDate == d).ToList();
            return new DailySalesRow(d, daySales.Count, daySales.Sum(x => x.TotalNet), daySales.Sum(x => x.TotalTax), daySales.Sum(x => x.GrandTotal),
                dayRets.Count, dayRets.Sum(x => x.GrandTotal));
        }).ToList();
    }

    // Item sales analysis.
    public async Task<IReadOnlyList<ItemSalesRow>> SalesByItemAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var (sales, rets) = await LoadAsync(from, to, ct);
        // Lines are grouped by product. Quantities are summed in base units, and the product code
        // is taken from the first line of each group.
        var sold = sales.SelectMany(s => s.Lines).GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(l => l.BaseQuantity), Net: g.Sum(l => l.NetAmount), Cost: g.Sum(l => l.CostAmount), Code: g.First().ProductCode));
        var back = rets.SelectMany(r => r.Lines).GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (Qty: g.Sum(l => l.BaseQuantity), Net: g.Sum(l => l.NetAmount), Cost: g.Sum(l => l.CostAmount), Code: g.First().ProductCode));
        // Products that were only returned still get a row.
        var ids = sold.Keys.Union(back.Keys).ToList();
        var products = await _catalog.GetProductsAsync(_current.TenantId, ids, ct);
        var names = products.ToDictionary(p => p.Id, p => p.NameAr);
        return ids.Select(id =>
        {
            // A missing key yields the default tuple, with zero quantities and amounts and a null
            // code. A product sold for 100 and returned for 30 therefore nets 70, while a product
            // that was only returned shows a net of -30.
            var s = sold.GetValueOrDefault(id); var r = back.GetValueOrDefault(id);
            // The code comes from the sales lines, then from the return lines, and is an empty
            // string if neither has one.
            return new ItemSalesRow(id, s.Code ?? r.Code ?? "", names.GetValueOrDefault(id) ?? "", s.Qty, r.Qty, s.Net - r.Net, s.Cost - r.Cost);
        }).OrderByDescending(x => x.Net).ToList();
    }

    // Payment methods analysis.
    public async Task<IReadOnlyList<PaymentMethodRow>> SalesByPaymentAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var (sales, rets) = await LoadAsync(from, to, ct);
        var cash = 0m; var card = 0m; var transfer = 0m; var credit = 0m;
        // Sales are split by each invoice's payment breakdown, so a mixed invoice adds to several
        // rows.
        foreach (var s in sales) { var p = s.PaymentSplit; cash += p.Cash; card += p.Card; transfer += p.Bank; credit += p.Credit; }
        // A return's whole GrandTotal is counted under its single settlement type.
        decimal Back(SettlementType t) => rets.Where(r => r.Settlement == t).Sum(r => r.GrandTotal);
        return new[]
        {
            new PaymentMethodRow("نقداً", cash, Back(SettlementType.Cash)),
            new PaymentMethodRow("مدى / بطاقة", card, Back(SettlementType.Card)),
            new PaymentMethodRow("تحويل بنكي", transfer, Back(SettlementType.Bank)),
            new PaymentMethodRow("آجل", credit, Back(SettlementType.Credit)),
        };
    }

    // Cashier performance.
    public async Task<IReadOnlyList<CashierRow>> SalesByCashierAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var (sales, rets) = await LoadAsync(from, to, ct);
        var users = await _users.ListAsync(_current.TenantId, ct);
        var names = users.ToDictionary(u => u.Id, u => u.DisplayName);
        // Cashiers are identified by the CreatedBy of each document. Users not found in the
        // tenant's user list are shown as "—". Rows are ordered descending by their Sales
        // property.
        return sales.Select(s => s.CreatedBy).Concat(rets.Select(r => r.CreatedBy)).Distinct().Select(u => new CashierRow(u,
            names.GetValueOrDefault(u) ?? "—",
            sales.Count(s => s.CreatedBy == u), sales.Where(s => s.CreatedBy == u).Sum(s => s.GrandTotal),
            rets.Count(r => r.CreatedBy == u), rets.Where(r => r.CreatedBy == u).Sum(r => r.GrandTotal)))
            .OrderByDescending(x => x.Sales).ToList();
    }

    // Gross profit by date range.
    public async Task<GrossProfitReport> GrossProfitAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var (sales, rets) = await LoadAsync(from, to, ct);
        // Damaged stock movements for the same period are included, and their summed cost is
        // passed to the report next to the net and cost totals.
        var damaged = await _grocery.ListMovementsByTypeAsync(_current.TenantId, StockMovementType.Damaged, from, to, ct);
        return new GrossProfitReport(sales.Sum(s => s.TotalNet), rets.Sum(r => r.TotalNet),
            sales.Sum(s => s.TotalCost), rets.Sum(r => r.TotalCost), damaged.Sum(m => m.CostAmount));
    }

    // Stock report with reorder levels.
    public async Task<IReadOnlyList<StockRow>> StockAsync(Guid? warehouseId = null, CancellationToken ct = default)
    {
        // Either permission is enough.
        _current.DemandAny("reports.view", "inventory.view");
        var products = (await _catalog.ListProductsAsync(_current.TenantId, ct)).ToDictionary(p => p.Id);
        var warehouses = (await _tenants.ListWarehousesAsync(_current.TenantId, ct)).ToDictionary(w => w.Id);
        var balances = await _inventory.ListBalancesAsync(_current.TenantId, warehouseId, ct);
        // Balances for products missing from the catalog list are dropped. A zero balance is kept
        // only when its product is active, so an inactive product with stock still appears.
        return balances.Where(b => products.ContainsKey(b.ProductId) && (b.Quantity != 0m || products[b.ProductId].IsActive))
            .Select(b =>
            {
                var p = products[b.ProductId];
                // An unknown warehouse gives an empty name. Rows are then sorted by product code
                // using ordinal, case-sensitive comparison.
                return new StockRow(p.Id, p.Code, p.NameAr, warehouses.GetValueOrDefault(b.WarehouseId)?.NameAr ?? "",
                    b.Quantity, b.AverageCost, b.TotalValue, p.ReorderLevel);
            }).OrderBy(r => r.Code, StringComparer.Ordinal).ToList();
    }

    // Damaged items report.
    public async Task<IReadOnlyList<DamagedRow>> DamagedAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        _current.DemandAny("reports.view", "inventory.view");
        var moves = await _grocery.ListMovementsByTypeAsync(_current.TenantId, StockMovementType.Damaged, from, to, ct);
        // Only products referenced by the movements are fetched, and a movement whose product
        // isn't found shows an empty code and name.
        var products = (await _catalog.GetProductsAsync(_current.TenantId, moves.Select(m => m.ProductId).Distinct().ToList(), ct)).ToDictionary(p => p.Id);
        // Rows are ordered by movement date, with ties broken by creation time.
        return moves.OrderBy(m => m.Date).ThenBy(m => m.CreatedAt).Select(m =>
            new DamagedRow(m.Date, m.ProductId, products.GetValueOrDefault(m.ProductId)?.Code ?? "", products.GetValueOrDefault(m.ProductId)?.NameAr ?? "",
                m.QuantityOut, m.CostAmount, m.Reference)).ToList();
    }

    // Supplier balances.
    public async Task<IReadOnlyList<SupplierBalanceRow>> SupplierBalancesAsync(CancellationToken ct = default)
    {
        _current.DemandAny("reports.view", "parties.view");
        var parties = await _parties.ListAsync(PartyKind.Supplier, true, ct);
        // Inactive suppliers stay listed while they still carry a nonzero balance. The list is
        // sorted from the largest balance down.
        return parties.Where(p => p.IsActive || p.Balance != 0m)
            .Select(p => new SupplierBalanceRow(p.Id, p.Code, p.NameAr, p.Balance))
            .OrderByDescending(p => p.Balance).ToList();
    }
}
