/*
 * Builds the food-service reports: sales grouped by branch, hour, channel, payment method and
 * item, plus recipe costing, profit and waste. Every sales report starts from SalesAsync, which
 * checks the permission, validates the period and drops cancelled invoices, then groups the
 * invoices and sums each group through Row. Local dates and hours come from converting timestamps
 * with the fixed LocalOffset. ProfitAsync calls WasteAsync, so both reports share the same waste
 * rows.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.FoodService;
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.FoodService;

public sealed class FoodReportService
{
    /// <summary>
    /// A fixed UTC+3 offset with no daylight-saving handling, used to turn stored timestamps into
    /// local calendar days and clock hours.
    /// </summary>
    public static readonly TimeSpan LocalOffset = TimeSpan.FromHours(3);
    private IFoodServiceRepository fs;
    private IDocumentRepository documents;
    private ICatalogRepository catalog;
    private IGroceryRepository movements;
    private ITenantRepository tenants;
    private ITaxCodeRepository taxCodes;
    private FoodMenuService menu;
    private ICurrentUser current;

    public FoodReportService(IFoodServiceRepository fs, IDocumentRepository documents, ICatalogRepository catalog,
        IGroceryRepository movements, ITenantRepository tenants, ITaxCodeRepository taxCodes, FoodMenuService menu, ICurrentUser current)
    { this.fs = fs; this.documents = documents; this.catalog = catalog; this.movements = movements; this.tenants = tenants; this.taxCodes = taxCodes; this.menu = menu; this.current = current; }

    private async Task<List<SalesInvoice>> SalesAsync(DateOnly from, DateOnly to, Guid? branchId, CancellationToken ct)
    {
        // Each sales report goes through this check, so "reports.view" guards all of them.
        current.Demand("reports.view");
        if (to < from) throw new ValidationException("report.period", "تاريخ النهاية قبل البداية.");
        var list = await documents.ListSalesWithLinesAsync(current.TenantId, from, to, ct);
        // A null branchId keeps all branches; otherwise only invoices of that branch remain.
        return list.Where(i => !i.IsCancelled && (!branchId.HasValue || i.BranchId == branchId)).ToList();
    }

    /// <summary>
    /// Materialises the group once so that the count and the three sums do not re-enumerate a lazy
    /// grouping.
    /// </summary>
    private static FsSalesRow Row(string key, string label, IEnumerable<SalesInvoice> s)
    {
        var list = s.ToList();
        return new FsSalesRow(key, label, list.Count, list.Sum(x => x.TotalNet), list.Sum(x => x.TotalTax), list.Sum(x => x.GrandTotal));
    }

    public async Task<IReadOnlyList<FsSalesRow>> ByBranchAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var sales = await SalesAsync(from, to, null, ct);
        var branches = await tenants.ListBranchesAsync(current.TenantId, ct);
        var names = branches.ToDictionary(b => b.Id, b => b.NameAr);
        // A branch missing from the tenant's branch list is shown as "—" instead of failing. Rows
        // are ordered by grand total, highest first.
        return sales.GroupBy(s => s.BranchId).Select(g => Row(g.Key.ToString(), names.GetValueOrDefault(g.Key) ?? "—", g)).OrderByDescending(r => r.Total).ToList();
    }

    public async Task<IReadOnlyList<FsSalesRow>> ByHourAsync(DateOnly from, DateOnly to, Guid? branchId = null, CancellationToken ct = default)
    {
        var sales = await SalesAsync(from, to, branchId, ct);
        // Hours are local (UTC+3) and only hours that have sales produce rows. The label wraps
        // past midnight: hour 23 becomes "23:00 – 00:00".
        return sales.GroupBy(s => s.CreatedAt.ToOffset(LocalOffset).Hour).OrderBy(g => g.Key)
            .Select(g => Row(g.Key.ToString("00"), $"{g.Key:00}:00 – {(g.Key + 1) % 24:00}:00", g)).ToList();
    }

    /// <summary>
    /// Unknown keys, including "Other", fall back to the generic label.
    /// </summary>
    internal static string ChannelLabel(string? k) => k switch { "DineIn" => "داخلي", "Takeaway" => "سفري", "Delivery" => "توصيل", "PreOrder" => "طلبات مسبقة", _ => "مبيعات أخرى" };

    public async Task<IReadOnlyList<FsSalesRow>> ByChannelAsync(DateOnly from, DateOnly to, Guid? branchId = null, CancellationToken ct = default)
    {
        var sales = await SalesAsync(from, to, branchId, ct);
        var payments = await fs.ListPaymentsByInvoicesAsync(current.TenantId, sales.Select(s => s.Id).ToList(), ct);
        // Orders are fetched from two days before the period, so an invoice paid inside the period
        // can still find an order opened shortly before it.
        var orders = (await fs.ListOrdersAsync(current.TenantId, from.AddDays(-2), to, ct)).ToDictionary(o => o.Id);
        // The wide ±400-day window collects pre-orders whose invoice falls in the period even if
        // the pre-order itself was placed or due far away.
        var pre = (await fs.ListPreOrdersAsync(current.TenantId, from.AddDays(-400), to.AddDays(400), ct)).Where(p => p.InvoiceId != null).Select(p => p.InvoiceId!.Value).ToHashSet();
        // An invoice's channel comes from the order of its first payment. The value is null when
        // that order was not loaded or has no service type.
        var channel = payments.GroupBy(p => p.InvoiceId).ToDictionary(g => g.Key, g => orders.GetValueOrDefault(g.First().OrderId)?.ServiceType);
        // Precedence is the order's service type, then a linked pre-order, then "Other". Invoices
        // without payments therefore land in PreOrder or Other.
        return sales.GroupBy(s => channel.TryGetValue(s.Id, out var t) && t.HasValue ? t.Value.ToString() : pre.Contains(s.Id) ? "PreOrder" : "Other")
            .Select(g => Row(g.Key, ChannelLabel(g.Key), g)).OrderByDescending(r => r.Total).ToList();
    }

    public async Task<IReadOnlyList<FsSalesRow>> ByPaymentAsync(DateOnly from, DateOnly to, Guid? branchId = null, CancellationToken ct = default)
    {
        var sales = await SalesAsync(from, to, branchId, ct);
        decimal cash = 0, card = 0, bank = 0, credit = 0;
        // PaymentSplit is a four-part tuple read in the order cash, card, bank, credit.
        foreach (var s in sales) { var (c, m, b, crd) = s.PaymentSplit; cash += c; card += m; bank += b; credit += crd; }
        // Each count is the number of invoices with a positive amount in that method. An invoice
        // split between cash and card counts once in each, so the counts can add up to more than
        // the number of invoices.
        var split = new[] { ("cash", "نقداً", cash, sales.Count(s => s.PaymentSplit.Item1 > 0)), ("card", "شبكة / مدى", card, sales.Count(s => s.PaymentSplit.Item2 > 0)),
            ("bank", "تحويل بنكي", bank, sales.Count(s => s.PaymentSplit.Item3 > 0)), ("credit", "آجل (طلبات مسبقة وعملاء)", credit, sales.Count(s => s.PaymentSplit.Item4 > 0)) };
        // Net and tax are left at zero. Only the amount per method is filled, in the total column,
        // and all four methods appear even when their amount is zero.
        return split.Select(x => new FsSalesRow(x.Item1, x.Item2, x.Item4, 0, 0, x.Item3)).ToList();
    }

    public async Task<IReadOnlyList<FsItemRow>> ByItemAsync(DateOnly from, DateOnly to, Guid? branchId = null, CancellationToken ct = default)
    {
        var sales = await SalesAsync(from, to, branchId, ct);
        // Consumption cost is added to each sold product's cost. A product that was consumed but
        // never sold in the period gets no row.
        var consumption = await ConsumptionByProductAsync(from, to, ct);
        var rows = sales.SelectMany(s => s.Lines).GroupBy(l => l.ProductId)
            .Select(g => (ProductId: g.Key, Code: g.First().ProductCode, Qty: g.Sum(l => l.BaseQuantity), Net: g.Sum(l => l.NetAmount), Total: g.Sum(l => l.TotalAmount), Cost: g.Sum(l => l.CostAmount))).ToList();
        var nameById = (await catalog.GetProductsAsync(current.TenantId, rows.Select(r => r.ProductId).ToList(), ct)).ToDictionary(p => p.Id, p => p.NameAr);
        return rows.Select(r => new FsItemRow(r.ProductId, r.Code, nameById.GetValueOrDefault(r.ProductId) ?? "", r.Qty, r.Net, r.Total,
            r.Cost + consumption.GetValueOrDefault(r.ProductId))).OrderByDescending(r => r.Net).ToList();
    }

    /// <summary>
    /// Sums the consumed cost of non-wasted order lines per product, counting only lines whose
    /// local consumption date lies in the period. Orders are loaded from two days earlier to catch
    /// lines consumed later than the order started.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> ConsumptionByProductAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var orders = await fs.ListOrdersAsync(current.TenantId, from.AddDays(-2), to, ct);
        return orders.SelectMany(o => o.Lines).Where(l => !l.Wasted && l.ConsumedAt is { } d &&
                DateOnly.FromDateTime(d.ToOffset(LocalOffset).DateTime) >= from &&
                DateOnly.FromDateTime(d.ToOffset(LocalOffset).DateTime) <= to)
            .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.ConsumedCost));
    }

    /// <summary>تحليل ربحية الوصفات (Menu Engineering): تكلفة كل صنف مقابل سعره.</summary>
    public async Task<IReadOnlyList<RecipeCostRow>> RecipeCostsAsync(Guid? warehouseId = null, CancellationToken ct = default)
    {
        // Either permission is enough, so menu staff can view costing without general report
        // access.
        current.DemandAny("reports.view", "fs.menu");
        var m = await menu.GetMenuAsync(null, true, ct);
        var products = (await catalog.GetProductsAsync(current.TenantId, m.Items.Select(i => i.ProductId).ToList(), ct)).ToDictionary(p => p.Id);
        var taxes = (await taxCodes.ListAsync(current.TenantId, ct)).ToDictionary(t => t.Id);
        var allRecipes = await fs.ListRecipeLinesAsync(current.TenantId, null, ct);
        var recipes = allRecipes.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        // Average costs are fetched only for ingredients that appear in some recipe. The optional
        // warehouse narrows where averages are taken.
        var costs = await menu.AverageCostsAsync(recipes.Values.SelectMany(v => v.Select(r => r.IngredientId)).Distinct().ToList(), warehouseId, ct);
        var stockCosts = await menu.AverageCostsAsync(m.Items.Where(i => i.PrepMode == PrepMode.ReadyMade).Select(i => i.ProductId).ToList(), warehouseId, ct);
        return m.Items.Select(i =>
        {
            // Every menu item's product must be returned by the catalog; otherwise the dictionary
            // indexer throws.
            var p = products[i.ProductId];
            var rate = taxes.TryGetValue(p.TaxCodeId, out var t) ? t.RatePercent : 0;
            // Removes tax from the menu price. For example, a price of 115 with a 15% tax code
            // gives 115 / 1.15 = 100. A missing tax code counts as 0%.
            var priceNet = MoneyMath.Round(i.Price / (1 + rate / 100m));
            // A recipe wins: its cost is the sum of quantity times ingredient average cost.
            // Without a recipe, a ready-made item uses its own stock average cost, and any other
            // item costs 0.
            var cost = recipes.TryGetValue(i.ProductId, out var lines) ? MoneyMath.Round(lines.Sum(l => l.Quantity * costs.GetValueOrDefault(l.IngredientId)))
                : i.PrepMode == PrepMode.ReadyMade ? MoneyMath.Round(stockCosts.GetValueOrDefault(i.ProductId)) : 0m;
            // The last flag marks whether a recipe exists, separating a real zero cost from an
            // item with no recipe.
            return new RecipeCostRow(i.ProductId, i.Code, i.Name, i.Category, i.Price, priceNet, cost, recipes.ContainsKey(i.ProductId));
        }).OrderByDescending(r => r.CostPercent).ToList();
    }

    public async Task<FsProfitReport> ProfitAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var sales = await SalesAsync(from, to, null, ct);
        // Returns are dated by the same period and only cancelled ones are excluded.
        var rets = (await documents.ListSalesReturnsWithLinesAsync(current.TenantId, from, to, ct)).Where(r => r.Status != DocumentStatus.Cancelled).ToList();
        var consumptions = await movements.ListMovementsByTypeAsync(current.TenantId, StockMovementType.Consumption, from, to, ct);
        var consumed = consumptions.Sum(m => m.CostAmount);
        // الموجودات المدرجة في الاستهلاك هي "المُهدر" نفسه فلا تُخصم مرة ثانية عند احتسابها
        // تالفاً (Double counting)؛ فكل موجودة تدخل في المهدر فقط.
        var waste = await WasteAsync(from, to, ct);
        // Selects only the rows WasteAsync builds from wasted order lines, matched by the source
        // label it assigns them.
        var wasteCost = waste.Where(w => w.Source == "إلغاء بعد التحضير").Sum(w => w.Cost);
        // Arguments in order: net sales, net returns, cost of sales, consumption net of
        // cancelled-after-preparation waste, cost of returned lines, total waste cost.
        return new FsProfitReport(
            sales.Sum(s => s.TotalNet), rets.Sum(r => r.TotalNet), sales.Sum(s => s.TotalCost),
            consumed - wasteCost, rets.Sum(r => r.Lines.Sum(l => l.CostAmount)), waste.Sum(w => w.Cost));
    }

    /// <summary>تقرير الهدر: ما أُنفق على الوصفات وانتهى عملياً (بما يشمل التحضير المُلغى).</summary>
    public async Task<IReadOnlyList<WasteRow>> WasteAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        current.DemandAny("reports.view", "fs.production");
        var rows = new List<WasteRow>();
        // Orders are loaded from two days before the period. Rows are then kept by the local date
        // on which the wasted line was consumed.
        var orders = await fs.ListOrdersAsync(current.TenantId, from.AddDays(-2), to, ct);
        foreach (var o in orders)
            foreach (var l in o.Lines.Where(l => l.Wasted && l.ConsumedAt is { } d &&
                     DateOnly.FromDateTime(d.ToOffset(LocalOffset).DateTime) >= from &&
                     DateOnly.FromDateTime(d.ToOffset(LocalOffset).DateTime) <= to))
                rows.Add(new WasteRow(DateOnly.FromDateTime(l.ConsumedAt!.Value.ToOffset(LocalOffset).DateTime), l.Name,
                    l.Quantity, l.ConsumedCost, l.CancelReason ?? "", "إلغاء بعد التحضير"));
        // الموجودات: أصناف من النوع "مُهدر".
        var damaged = await movements.ListMovementsByTypeAsync(current.TenantId, StockMovementType.Damaged, from, to, ct);
        // Product names are loaded once for the distinct damaged products, and a missing product
        // shows an empty name.
        var names = (await catalog.GetProductsAsync(current.TenantId, damaged.Select(d => d.ProductId).Distinct().ToList(), ct))
            .ToDictionary(p => p.Id, p => p.NameAr);
        // Damaged movements whose source type is "fs_waste" get a different source label from
        // other damaged stock. The movement's own date is used as is.
        rows.AddRange(damaged.Select(d => new WasteRow(d.Date, names.GetValueOrDefault(d.ProductId) ?? "", d.QuantityOut,
            d.CostAmount, d.Reference ?? "", d.SourceType == "fs_waste" ? "هدر/إتلاف" : "تالف")));
        // Order-line waste and stock damage are merged into one list sorted by date.
        return rows.OrderBy(r => r.Date).ToList();
    }
}
