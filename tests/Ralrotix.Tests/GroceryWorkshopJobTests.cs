/*
 * Exercises the grocery till and workshop flows end to end through the application services, each
 * test building a fresh TestApp and checking the results against stock balances and posted
 * journals. Small helpers create products, cartons, credit purchases and vehicles, and open work
 * orders, so each test can stage its data in a few calls. JournalAsync and StockAsync read back
 * what the services wrote, so assertions check ledger and warehouse effects rather than only
 * return values. ShopAsync sets up a shared shop state of stock, an open shift and one cash sale,
 * and two tests build on it.
 */
using Microsoft.EntityFrameworkCore;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Common;
using Ralrotix.Application.Grocery;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Application.Workshop;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Workshop;
using Ralrotix.Persistence;

namespace Ralrotix.Tests;

/// <summary>Grocery and workshop jobs through the services as the desktop calls them.</summary>
public class GroceryWorkshopJobTests
{

    /// <summary>
    /// Creates a product costed at 15% tax in the "PCE" unit, with a code taken from
    /// SuggestProductCodeAsync so repeated calls in one test get distinct codes; reorder is passed
    /// through as the product's reorder level.
    /// </summary>
    private static async Task<Guid> ProductAsync(TestApp app, string name, decimal price, decimal? reorder = null, ProductType type = ProductType.Stock)
    {
        // The code is asked for before saving, so it reflects the products already saved in this
        // app instance.
        var code = await app.Run<CatalogService, string>(s => s.SuggestProductCodeAsync());
        // First throws if no unit with code "PCE" is seeded, so a missing unit fails the helper
        // rather than saving a product without one.
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync())).First(u => u.Code == "PCE");
        var tax = (await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync())).First(t => t.RatePercent == 15m);
        // Null as the first argument makes this a new product; the result is the id the caller
        // uses for every later call.
        return await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput(
            code, name, null, type, null, unit.Id, price, null, false, tax.Id, reorder, null, [])));
    }

    /// <summary>
    /// Adds a carton packaging where factor is the number of base units per carton, so a factor of
    /// 10 means receiving 2 cartons adds 20 units to stock.
    /// </summary>
    private static async Task<Guid> CartonAsync(TestApp app, Guid product, decimal factor, decimal price)
    {
        var ct = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync())).First(x => x.Code == "CT");
        // The barcode is left out with null!, so the packaging is saved without one.
        return await app.Run<CatalogService, Guid>(s => s.SavePackagingAsync(product, null, new PackagingInput(ct.Id, factor, null!, price)));
    }

    /// <summary>
    /// Posts a supplier purchase on credit into the company's main warehouse; the supplier
    /// reference gets six random hex characters so two receipts in one test never share a
    /// reference.
    /// </summary>
    private static Task<DocumentPostResult> ReceiveAsync(TestApp app, Guid supplier, DateOnly date, params GroceryPurchaseLine[] lines) =>
        app.Run<GroceryService, DocumentPostResult>(s => s.ReceivePurchaseAsync(new GroceryPurchaseRequest(
            date, supplier, "SUP-" + Guid.NewGuid().ToString("N")[..6], SettlementType.Credit, app.Company.WarehouseId, lines, Key())));

    /// <summary>Every entry posted for a source, each balanced; net debit per role account over them all.</summary>
    private static async Task<Func<AccountRole, decimal>> JournalAsync(TestApp app, Guid sourceId)
    {
        // Collects every entry whose SourceId is the document, since one document may post more
        // than one entry.
        var ids = await app.Run<RalrotixDbContext, List<Guid>>(db => db.JournalEntries.Where(e => e.SourceId == sourceId).Select(e => e.Id).ToListAsync());
        // Fails at once if the document posted nothing, rather than letting every later role total
        // read as zero.
        Assert.NotEmpty(ids);
        var lines = new List<JournalLineView>();
        foreach (var id in ids)
        {
            var j = await app.Run<JournalService, JournalView>(s => s.GetAsync(id));
            // Each entry must balance on its own in base currency, not only the combined set.
            Assert.Equal(j.Lines.Sum(l => l.DebitBase), j.Lines.Sum(l => l.CreditBase));
            lines.AddRange(j.Lines);
        }
        // The role-to-account map is per tenant, so the role totals are read against the test
        // company's chart.
        var roles = await app.Run<IAccountRepository, IReadOnlyDictionary<AccountRole, Guid>>(r => r.GetMappingsAsync(app.Company.TenantId));
        // Debit minus credit per account, so a credit balance comes back negative; indexing the
        // map throws if a role has no account mapped.
        return role => lines.Where(l => l.AccountId == roles[role]).Sum(l => l.DebitBase - l.CreditBase);
    }

    /// <summary>
    /// A product with no balance row in the warehouse reads as 0; warehouse defaults to the
    /// company's main warehouse, and SingleOrDefault throws if two rows match.
    /// </summary>
    private static async Task<decimal> StockAsync(TestApp app, Guid product, Guid? warehouse = null) =>
        (await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync(null)))
            .SingleOrDefault(b => b.ProductId == product && b.WarehouseId == (warehouse ?? app.Company.WarehouseId))?.Quantity ?? 0m;

    [Fact]
    public async Task Packaging_units_and_expiry_settings_per_item()
    {
        await using var app = await TestApp.NewAsync();
        var milk = await ProductAsync(app, "حليب", 6m);
        var rice = await ProductAsync(app, "أرز", 20m);
        var service = await ProductAsync(app, "توصيل", 10m, type: ProductType.Service);
        var carton = await CartonAsync(app, rice, 12m, 220m);
        var ct = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync())).First(u => u.Code == "CT");
        // Passing the existing carton id updates that packaging instead of adding one, so the list
        // below still holds a single entry carrying the new factor, barcode and price.
        await app.Run<CatalogService, Guid>(s => s.SavePackagingAsync(rice, carton, new PackagingInput(ct.Id, 10m, "6281000000014", 190m)));
        var p = Assert.Single(await app.Run<CatalogService, IReadOnlyList<PackagingView>>(s => s.ListPackagingsAsync(rice)));
        Assert.Equal((10m, 190m, "6281000000014"), (p.Factor, p.SalePrice, p.Barcode));

        await app.Run<GroceryService>(s => s.SaveItemSettingsAsync(milk, new GroceryItemSettingsInput(true, 7)));
        // Saving milk a second time replaces its settings, so the alert window read back is 10
        // days, not 7.
        await app.Run<GroceryService>(s => s.SaveItemSettingsAsync(milk, new GroceryItemSettingsInput(true, 10)));
        await app.Run<GroceryService>(s => s.SaveItemSettingsAsync(rice, new GroceryItemSettingsInput(false)));
        // A service product cannot track expiry, and the rejected call leaves no settings row
        // behind, which keeps the count below at 2.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<GroceryService>(s => s.SaveItemSettingsAsync(service, new GroceryItemSettingsInput(true))));
        var settings = await app.Run<GroceryService, IReadOnlyList<GroceryItemSettingsView>>(s => s.ListItemSettingsAsync());
        Assert.Equal(2, settings.Count);
        Assert.Equal((true, 10), settings.Where(x => x.ProductId == milk).Select(x => (x.TracksExpiry, x.ExpiryAlertDays)).Single());
        Assert.False(settings.Single(x => x.ProductId == rice).TracksExpiry);
    }

    [Fact]
    public async Task Receive_purchase_with_expiry_batches()
    {
        await using var app = await TestApp.NewAsync();
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد الألبان");
        var milk = await ProductAsync(app, "حليب", 6m);
        var rice = await ProductAsync(app, "أرز", 20m);
        var carton = await CartonAsync(app, rice, 10m, 190m);
        await app.Run<GroceryService>(s => s.SaveItemSettingsAsync(milk, new GroceryItemSettingsInput(true, 10)));

        // Milk now tracks expiry, so a milk line with no expiry date is expected to be rejected.
        await Assert.ThrowsAsync<ValidationException>(() => ReceiveAsync(app, supplier, Today, new GroceryPurchaseLine(milk, 24, 4m)));
        var r = await ReceiveAsync(app, supplier, Today,
            new GroceryPurchaseLine(milk, 24, 4m, ExpiryDate: Today.AddDays(20), BatchNo: "B-1"),
            new GroceryPurchaseLine(rice, 2, 150m, carton));
        // Milk 24 × 4 = 96 plus rice 2 cartons × 150 = 300 gives 396; 15% VAT adds 59.4, for
        // 455.4.
        Assert.Equal(455.4m, r.GrandTotal);
        var dr = await JournalAsync(app, r.Id);
        // Inventory takes the net cost, input VAT the tax, and payables the whole total as a
        // credit, since the receipt is on credit.
        Assert.Equal((396m, 59.4m, -455.4m), (dr(AccountRole.Inventory), dr(AccountRole.InputVat), dr(AccountRole.AccountsPayable)));
        // Rice is counted in base units: 2 cartons × factor 10 = 20.
        Assert.Equal((24m, 20m), (await StockAsync(app, milk), await StockAsync(app, rice)));

        // Only milk tracks expiry, so the rice line makes no batch.
        var batch = Assert.Single(await app.Run<GroceryService, IReadOnlyList<BatchView>>(s => s.ListBatchesAsync()));
        // Expiry is Today plus 20 days, so DaysLeft is 20 and nothing has been drawn from the
        // batch yet.
        Assert.Equal((milk, "B-1", 24m, 24m, 20), (batch.ProductId, batch.BatchNo, batch.Received, batch.Remaining, batch.DaysLeft));
    }

    [Fact]
    public async Task Expiry_and_low_stock_alerts_write_off_expired_batch()
    {
        await using var app = await TestApp.NewAsync(fiscalStart: LastMonth);   // the days before today stay in the year
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد");
        var milk = await ProductAsync(app, "حليب", 6m);
        // A reorder level of 5 against 3 received puts rice on the low-stock list.
        var rice = await ProductAsync(app, "أرز", 20m, reorder: 5m);
        await app.Run<GroceryService>(s => s.SaveItemSettingsAsync(milk, new GroceryItemSettingsInput(true, 10)));
        // This receipt is dated three days back, which is why the fiscal year starts last month;
        // its milk batch expired yesterday.
        await ReceiveAsync(app, supplier, Today.AddDays(-3),
            new GroceryPurchaseLine(milk, 10, 4m, ExpiryDate: Today.AddDays(-1), BatchNo: "OLD"),
            new GroceryPurchaseLine(rice, 3, 15m));
        // The new batch expires in 5 days, inside milk's 10-day alert window, so it is listed too.
        await ReceiveAsync(app, supplier, Today, new GroceryPurchaseLine(milk, 5, 4m, ExpiryDate: Today.AddDays(5), BatchNo: "NEW"));

        var alerts = await app.Run<GroceryService, GroceryAlerts>(s => s.AlertsAsync());
        // The expired batch is listed before the one still in date.
        Assert.Equal(["OLD", "NEW"], alerts.Expiring.Select(b => b.BatchNo));
        Assert.True(alerts.Expiring[0].Expired);
        Assert.Equal(rice, Assert.Single(alerts.LowStock).ProductId);

        var old = alerts.Expiring[0];
        // A reason of only a space is expected to be rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<GroceryService, DocumentPostResult>(s => s.WriteOffAsync(
            new WriteOffRequest(old.ProductId, old.WarehouseId, Today, old.Remaining, " ", Key()))));
        var w = await app.Run<GroceryService, DocumentPostResult>(s => s.WriteOffAsync(
            new WriteOffRequest(old.ProductId, old.WarehouseId, Today, old.Remaining, "منتهي الصلاحية", Key())));
        // The whole OLD batch of 10 at cost 4 is written off: 10 × 4 = 40.
        Assert.Equal(40m, w.GrandTotal);
        var dr = await JournalAsync(app, w.Id);
        // The loss goes to inventory adjustment and the same amount comes out of inventory.
        Assert.Equal((40m, -40m), (dr(AccountRole.InventoryAdjustment), dr(AccountRole.Inventory)));
        // 15 milk received minus the 10 written off leaves 5.
        Assert.Equal(5m, await StockAsync(app, milk));
        // The written-off batch is gone from the list, leaving only NEW.
        Assert.Equal("NEW", Assert.Single(await app.Run<GroceryService, IReadOnlyList<BatchView>>(s => s.ListBatchesAsync())).BatchNo);
    }

    /// <summary>Stock of milk 20 @ 4 and rice 30 @ 15 (cartons of 10), a shift, and a cash sale of 4 milk and 1 rice carton.</summary>
    private static async Task<(Guid Milk, Guid Rice, Guid Carton, Guid Supplier, ShiftView Shift, GrocerySaleResult Sale)> ShopAsync(TestApp app)
    {
        // Rice cost per unit is 150 / 10 = 15, since a carton holds 10.
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد");
        var milk = await ProductAsync(app, "حليب", 6m);
        var rice = await ProductAsync(app, "أرز", 20m);
        var carton = await CartonAsync(app, rice, 10m, 190m);
        // Milk 20 × 4 = 80 and rice 3 cartons × 150 = 450 are bought on credit, owing (80 + 450) ×
        // 1.15 = 609.5 to the supplier.
        await ReceiveAsync(app, supplier, Today, new GroceryPurchaseLine(milk, 20, 4m), new GroceryPurchaseLine(rice, 3, 150m, carton));
        // The shift opens with a float of 100 in the company warehouse, and later sales go through
        // its id.
        var shift = await app.Run<GroceryService, ShiftView>(s => s.OpenShiftAsync(app.Company.WarehouseId, 100m));
        // Sells 4 milk at 6 and one rice carton at 190: (24 + 190) × 1.15 = 246.1, paid from 300
        // cash.
        var sale = await app.Run<GroceryService, GrocerySaleResult>(s => s.SellAsync(new GrocerySaleRequest(shift.Id,
            [new CartLine(milk, 4), new CartLine(rice, 1, carton)], new GroceryPayment(SettlementType.Cash, CashTendered: 300m), Key())));
        return (milk, rice, carton, supplier, shift, sale);
    }

    [Fact]
    public async Task Customer_return_damaged_and_restock()
    {
        await using var app = await TestApp.NewAsync();
        var (milk, rice, _, _, _, sale) = await ShopAsync(app);
        // Milk 20 − 4 = 16; rice 30 − 10 = 20, since the carton removes 10 base units.
        Assert.Equal((16m, 20m), (await StockAsync(app, milk), await StockAsync(app, rice)));

        // The invoice is found even when the number is lowercased, so the lookup ignores case.
        var inv = await app.Run<GroceryService, InvoiceForReturn>(s => s.FindInvoiceForReturnAsync(sale.Number.ToLowerInvariant()));
        Assert.Equal(2, inv.Lines.Count);
        var milkLine = inv.Lines.Single(l => l.ProductId == milk).LineNo;
        var riceLine = inv.Lines.Single(l => l.ProductId == rice).LineNo;
        // Declaring 2 of the returned milk damaged when only 1 is returned is expected to be
        // rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<GroceryService, GroceryReturnResult>(s => s.ReturnAsync(
            new GroceryReturnRequest(inv.Id, [new GroceryReturnLine(milkLine, 1, 2)], "تالف", Key()))));
        // Returns 2 milk with 1 of them damaged, and the whole rice carton in good condition.
        var r = await app.Run<GroceryService, GroceryReturnResult>(s => s.ReturnAsync(new GroceryReturnRequest(inv.Id,
            [new GroceryReturnLine(milkLine, 2, 1), new GroceryReturnLine(riceLine, 1)], "عبوة تالفة", Key())));
        // The refund follows the original cash settlement; the damaged milk is valued at its cost
        // of 4.
        Assert.Equal((SettlementType.Cash, 1m, 4m), (r.Refund, r.DamagedQuantity, r.DamagedValue));
        Assert.Equal(232.3m, r.GrandTotal);                                  // (2 × 6 + 190) × 1.15
        // Only undamaged goods go back on the shelf: milk 16 + 1 = 17, rice 20 + 10 = 30.
        Assert.Equal((17m, 30m), (await StockAsync(app, milk), await StockAsync(app, rice)));

        var dr = await JournalAsync(app, r.ReturnId);
        // The whole refund leaves the cash account.
        Assert.Equal(-r.GrandTotal, dr(AccountRole.Cash));
        // VAT reversed on the returned net of 202: 202 × 0.15 = 30.3.
        Assert.Equal(30.3m, dr(AccountRole.OutputVat));
        // The damaged unit is expensed to inventory adjustment at cost.
        Assert.Equal(4m, dr(AccountRole.InventoryAdjustment));
        // Inventory gets back the cost of everything returned, 8 + 150, less the 4 moved to
        // adjustment.
        Assert.Equal(2 * 4m + 150m - 4m, dr(AccountRole.Inventory));
    }

    [Fact]
    public async Task Grocery_reports_agree_with_what_was_sold()
    {
        await using var app = await TestApp.NewAsync();
        var (milk, rice, carton, supplier, shift, cash) = await ShopAsync(app);
        // A second sale on the same shift, 2 milk by card: 12 × 1.15 = 13.8.
        var card = await app.Run<GroceryService, GrocerySaleResult>(s => s.SellAsync(new GrocerySaleRequest(shift.Id,
            [new CartLine(milk, 2)], new GroceryPayment(SettlementType.Card), Key())));
        var inv = await app.Run<GroceryService, InvoiceForReturn>(s => s.FindInvoiceForReturnAsync(cash.Number));
        // Returns 1 milk, damaged, so it does not come back into stock; refund 6 × 1.15 = 6.9.
        var ret = await app.Run<GroceryService, GroceryReturnResult>(s => s.ReturnAsync(new GroceryReturnRequest(inv.Id,
            [new GroceryReturnLine(inv.Lines.Single(l => l.ProductId == milk).LineNo, 1, 1)], "تالف", Key())));
        // Passing the carton packaging writes off one carton, 10 base units at cost 15, so 150.
        await app.Run<GroceryService, DocumentPostResult>(s => s.WriteOffAsync(new WriteOffRequest(rice, app.Company.WarehouseId, Today, 1, "كسر", Key(), carton)));
        Task<T> Report<T>(Func<GroceryReportService, Task<T>> f) => app.Run<GroceryReportService, T>(f);

        var day = Assert.Single(await Report(s => s.DailySalesAsync(Today, Today)));
        // Both sales and the one return fall on today, so there is a single day row.
        Assert.Equal((2, cash.GrandTotal + card.GrandTotal, 1, ret.GrandTotal), (day.Invoices, day.Total, day.Returns, day.ReturnsTotal));
        var items = await Report(s => s.SalesByItemAsync(Today, Today));
        // Milk sold 4 + 2 = 6, returned 1; net (6 − 1) × 6 = 30 and cost 5 × 4 = 20.
        Assert.Equal((6m, 1m, 30m, 20m), items.Where(i => i.ProductId == milk).Select(i => (i.QuantitySold, i.QuantityReturned, i.Net, i.Cost)).Single());
        // Rice counts in base units: one carton is 10 sold, 190 net, at cost 150.
        Assert.Equal((10m, 190m, 150m), items.Where(i => i.ProductId == rice).Select(i => (i.QuantitySold, i.Net, i.Cost)).Single());
        var pay = await Report(s => s.SalesByPaymentAsync(Today, Today));
        // Cash refunds are reported against the cash method, next to cash sales.
        Assert.Equal((cash.GrandTotal, ret.GrandTotal), pay.Where(p => p.Method == "نقداً").Select(p => (p.Sales, p.Refunds)).Single());
        Assert.Equal(card.GrandTotal, pay.Single(p => p.Method == "مدى / بطاقة").Sales);
        var cashier = Assert.Single(await Report(s => s.SalesByCashierAsync(Today, Today)));
        // Every document was made by the company owner, so there is one cashier row.
        Assert.Equal((app.Company.OwnerUserId, 2, 1), (cashier.UserId, cashier.Invoices, cashier.Returns));
        var stock = await Report(s => s.StockAsync(null));
        // Milk 20 − 4 − 2 = 14, as the damaged return is not restocked; rice 30 − 10 sold − 10
        // written off = 10.
        Assert.Equal((14m, 10m), (stock.Single(x => x.ProductId == milk).Quantity, stock.Single(x => x.ProductId == rice).Quantity));
        var damaged = await Report(s => s.DamagedAsync(Today, Today));
        // Damaged lists the damaged return and the write-off, each at cost.
        Assert.Equal([(milk, 1m, 4m), (rice, 10m, 150m)], damaged.Select(d => (d.ProductId, d.Quantity, d.Value)));
        // The purchase on credit was never paid, so the balance is the whole 609.5.
        Assert.Equal(609.5m, (await Report(s => s.SupplierBalancesAsync())).Single(x => x.SupplierId == supplier).Balance);
        var gp = await Report(s => s.GrossProfitAsync(Today, Today));
        // Net sales 30 + 190 = 220, net cost 20 + 150 = 170, and damaged 4 + 150 = 154.
        Assert.Equal((220m, 170m, 154m), (gp.NetSales, gp.NetCost, gp.Damaged));
        // An end date before the start date is expected to be rejected.
        await Assert.ThrowsAsync<ValidationException>(() => Report(s => s.DailySalesAsync(Today, Today.AddDays(-1))));
    }

    [Fact]
    public async Task Till_sell_hold_resume_shift_cash_in_out_and_close()
    {
        await using var app = await TestApp.NewAsync();
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد");
        var milk = await ProductAsync(app, "حليب", 6m);
        var bread = await ProductAsync(app, "خبز", 2m);
        await ReceiveAsync(app, supplier, Today, new GroceryPurchaseLine(milk, 20, 4m), new GroceryPurchaseLine(bread, 50, 1m));

        var shift = await app.Run<GroceryService, ShiftView>(s => s.OpenShiftAsync(app.Company.WarehouseId, 100m));
        // Cash in and out change the drawer total the close expects, and show up as the shift's
        // movements.
        await app.Run<GroceryService, CashMovementView>(s => s.CashInAsync(shift.Id, 50m, "فكة"));
        await app.Run<GroceryService, CashMovementView>(s => s.CashOutAsync(shift.Id, 20m, "مصروف"));
        var held = await app.Run<GroceryService, HeldCartView>(s => s.HoldAsync(null, [new CartLine(milk, 2), new CartLine(bread, 5)], 23m));
        // The first held cart gets a numbered default label since none was given.
        Assert.Equal("سلة 1", held.Label);
        Assert.Single(await app.Run<GroceryService, IReadOnlyList<HeldCartView>>(s => s.ListHeldAsync()));
        // Resuming hands back the lines and removes the hold, so the same id can't be resumed
        // twice.
        var cart = await app.Run<GroceryService, HeldCartView>(s => s.ResumeAsync(held.Id));
        Assert.Empty(await app.Run<GroceryService, IReadOnlyList<HeldCartView>>(s => s.ListHeldAsync()));
        await Assert.ThrowsAsync<NotFoundException>(() => app.Run<GroceryService, HeldCartView>(s => s.ResumeAsync(held.Id)));

        // A till sale settled on credit is expected to be rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<GroceryService, GrocerySaleResult>(s => s.SellAsync(
            new GrocerySaleRequest(shift.Id, cart.Lines, new GroceryPayment(SettlementType.Credit), Key()))));
        var sale = await app.Run<GroceryService, GrocerySaleResult>(s => s.SellAsync(new GrocerySaleRequest(shift.Id, cart.Lines,
            new GroceryPayment(SettlementType.Cash, CashTendered: 30m), Key())));
        // Milk 2 × 6 + bread 5 × 2 = 22, plus 15% = 25.3; 30 tendered leaves 4.7 change.
        Assert.Equal((25.3m, 25.3m, 4.7m), (sale.GrandTotal, sale.PaidCash, sale.Change));
        var mixed = await app.Run<GroceryService, GrocerySaleResult>(s => s.SellAsync(new GrocerySaleRequest(shift.Id,
            [new CartLine(milk, 10)], new GroceryPayment(SettlementType.Mixed, CardAmount: 50m), Key())));
        // Milk 10 × 6 × 1.15 = 69; with 50 on card, cash covers the other 19.
        Assert.Equal((69m, 19m, 50m), (mixed.GrandTotal, mixed.PaidCash, mixed.PaidCard));
        var dr = await JournalAsync(app, sale.InvoiceId);
        // Cost of goods is milk 2 × 4 + bread 5 × 1 = 13, moved out of inventory.
        Assert.Equal((25.3m, -3.3m, -22m, 13m, -13m), (dr(AccountRole.Cash), dr(AccountRole.OutputVat), dr(AccountRole.SalesRevenue),
            dr(AccountRole.CostOfGoodsSold), dr(AccountRole.Inventory)));
        // Milk 20 − 2 − 10 = 8; bread 50 − 5 = 45.
        Assert.Equal((8m, 45m), (await StockAsync(app, milk), await StockAsync(app, bread)));

        var open = await app.Run<GroceryService, ShiftCloseSummary>(s => s.ShiftSummaryAsync(shift.Id));
        // Expected cash is the float, plus cash in, minus cash out, plus only the cash part of
        // each sale.
        Assert.Equal(100m + 50m - 20m + 25.3m + 19m, open.Expected);
        Assert.Equal(2, open.Movements.Count);
        // Counting one less than expected records a shortage with the given note.
        var closed = await app.Run<GroceryService, ShiftCloseSummary>(s => s.CloseShiftAsync(shift.Id, open.Expected - 1m, "عجز ريال"));
        Assert.Equal((open.Expected - 1m, -1m), (closed.Counted, closed.Difference));
        // By method, cash sales are 25.3 + 19 = 44.3, listed before card at 50.
        Assert.Equal((44.3m, 50m), (closed.ByMethod[0].Sales, closed.ByMethod[1].Sales));
        var over = await JournalAsync(app, shift.Id);
        // The 1 short posts under the shift's own id, debiting cash over/short and crediting cash.
        Assert.Equal((1m, -1m), (over(AccountRole.CashOverShort), over(AccountRole.Cash)));
    }

    // ───────────── workshop ─────────────

    private static async Task<(Guid Customer, Guid Vehicle)> CarAsync(TestApp app, string plate)
    {
        // The trailing empty string is given for the third field of the quick customer.
        var customer = await app.Run<WorkshopService, Guid>(s => s.RegisterCustomerAsync(new QuickCustomerInput("عميل " + plate, "0550000000", "")));
        var vehicle = await app.Run<WorkshopService, Guid>(s => s.SaveVehicleAsync(null, new VehicleInput(customer, plate, null, "تويوتا", "كامري", 2020, "أبيض", 50000, null)));
        return (customer, vehicle);
    }

    /// <summary>
    /// Each call gets a fresh "wo-" key, so repeated opens for a vehicle are not the same request.
    /// </summary>
    private static Task<DocumentPostResult> OpenAsync(TestApp app, Guid vehicle, string complaint = "صوت في الفرامل") =>
        app.Run<WorkshopService, DocumentPostResult>(s => s.OpenAsync(new OpenWorkOrderRequest(vehicle, Today, 51000, complaint, "سالم", null, null, "wo-" + Guid.NewGuid().ToString("N"))));

    [Fact]
    public async Task Work_order_list_makes_workshop_setup_on_first_use()
    {
        await using var app = await TestApp.NewAsync();
        var (_, vehicle) = await CarAsync(app, "ABC 1234");
        var wo = await OpenAsync(app, vehicle);
        // Before setup exists, issuing parts (here an unknown product) is expected to be rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<WorkshopService, DocumentPostResult>(s => s.IssuePartsAsync(wo.Id,
            new PartsMoveRequest(app.Company.WarehouseId, Today, [new PartQuantity(Guid.NewGuid(), 1)], Key()))));

        var setup = await app.Run<WorkshopService, WorkshopSetupView>(s => s.EnsureSetupAsync());
        // A second call returns the same warehouse and labour product, so setup is made once and
        // then reused.
        var again = await app.Run<WorkshopService, WorkshopSetupView>(s => s.EnsureSetupAsync());
        Assert.Equal((setup.WipWarehouseId, setup.LaborProductId), (again.WipWarehouseId, again.LaborProductId));
        // The company's main warehouse is the only parts warehouse.
        Assert.Equal(app.Company.WarehouseId, Assert.Single(again.PartsWarehouses).Id);
        var labour = await app.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync(false));
        // The labour product is not a stock item, so billing it moves no stock.
        Assert.False(labour.Single(p => p.Id == setup.LaborProductId).IsStock);
        Assert.Contains(await app.Run<CatalogService, IReadOnlyList<WarehouseView>>(s => s.ListWarehousesAsync()), w => w.Id == setup.WipWarehouseId);

        var list = await app.Run<WorkshopService, IReadOnlyList<WorkOrderSummary>>(s => s.ListAsync(false, null));
        Assert.Equal((wo.Number, "ABC 1234", WorkOrderStatus.Open), list.Select(w => (w.Number, w.PlateNumber, w.Status)).Single());
        // The search matches "ABC 1234" from "abc1234", ignoring case and the space.
        Assert.Single(await app.Run<WorkshopService, IReadOnlyList<WorkOrderSummary>>(s => s.ListAsync(true, "abc1234")));
    }

    [Fact]
    public async Task Work_order_estimate_approve_parts_invoice_pay_and_cancel_another()
    {
        await using var app = await TestApp.NewAsync();
        var setup = await app.Run<WorkshopService, WorkshopSetupView>(s => s.EnsureSetupAsync());
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد قطع");
        var pads = await ProductAsync(app, "فحمات فرامل", 100m);
        var oil = await ProductAsync(app, "زيت", 40m);
        await ReceiveAsync(app, supplier, Today, new GroceryPurchaseLine(pads, 10, 50m), new GroceryPurchaseLine(oil, 10, 20m));
        var (_, vehicle) = await CarAsync(app, "XYZ 9876");
        var wo = (await OpenAsync(app, vehicle)).Id;
        // A second open order for the same vehicle is expected to conflict.
        await Assert.ThrowsAsync<ConflictException>(() => OpenAsync(app, vehicle));
        await app.Run<WorkshopService>(s => s.UpdateDetailsAsync(wo, new WorkOrderDetailsInput("صوت في الفرامل", "تآكل الفحمات", "سالم", Today.AddDays(1), null)));

        // Labour 200, pads 2 × 100 and oil 40 give a net of 440.
        await app.Run<WorkshopService, DocumentPostResult>(s => s.SaveEstimateAsync(wo, new EstimateRequest(Today,
            [new EstimateLine(setup.LaborProductId, 1, 200m, 0, "تبديل فحمات"), new EstimateLine(pads, 2, 100m), new EstimateLine(oil, 1, 40m)])));
        PartsMoveRequest Move(params PartQuantity[] l) => new(app.Company.WarehouseId, Today, l, Key());
        // Parts can't be issued before the customer approves the estimate.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<WorkshopService, DocumentPostResult>(s => s.IssuePartsAsync(wo, Move(new PartQuantity(pads, 2)))));
        await app.Run<WorkshopService>(s => s.ApproveAsync(wo, new CustomerApproval("العميل", ApprovalMethod.Phone, null)));
        // Issuing 3 pads is expected to be rejected when the estimate has 2.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<WorkshopService, DocumentPostResult>(s => s.IssuePartsAsync(wo, Move(new PartQuantity(pads, 3)))));
        await app.Run<WorkshopService, DocumentPostResult>(s => s.IssuePartsAsync(wo, Move(new PartQuantity(pads, 2), new PartQuantity(oil, 1))));
        // Oil is returned and issued again, so the net issue is still 1.
        await app.Run<WorkshopService, DocumentPostResult>(s => s.ReturnPartsAsync(wo, Move(new PartQuantity(oil, 1))));
        await app.Run<WorkshopService, DocumentPostResult>(s => s.IssuePartsAsync(wo, Move(new PartQuantity(oil, 1))));
        // Issued parts sit in the work-in-progress warehouse until the order is invoiced.
        Assert.Equal((8m, 2m, 9m, 1m), (await StockAsync(app, pads), await StockAsync(app, pads, setup.WipWarehouseId),
            await StockAsync(app, oil), await StockAsync(app, oil, setup.WipWarehouseId)));
        await app.Run<WorkshopService>(s => s.CompleteAsync(wo));

        var inv = await app.Run<WorkshopService, DocumentPostResult>(s => s.InvoiceAsync(wo, new WorkOrderInvoiceRequest(Today, SettlementType.Credit, "wo-inv-" + wo.ToString("N"))));
        // 440 net plus 15% VAT is 506.
        Assert.Equal(506m, inv.GrandTotal);
        // Invoicing consumes the parts held in work in progress.
        Assert.Equal(0m, await StockAsync(app, pads, setup.WipWarehouseId));
        var dr = await JournalAsync(app, inv.Id);
        // Cost of goods is pads 2 × 50 + oil 1 × 20 = 120.
        Assert.Equal((506m, -66m, 120m, -120m), (dr(AccountRole.AccountsReceivable), dr(AccountRole.OutputVat),
            dr(AccountRole.CostOfGoodsSold), dr(AccountRole.Inventory)));
        // Parts are billed as sales revenue, 200 + 40, and labour as service revenue, 200.
        Assert.Equal((-240m, -200m), (dr(AccountRole.SalesRevenue), dr(AccountRole.ServiceRevenue)));

        // A payment of 600 is more than the 506 outstanding and is expected to be rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<WorkshopService, DocumentPostResult>(s => s.RecordPaymentAsync(wo, new WorkOrderPaymentRequest(Today, SettlementType.Cash, 600m, Key()))));
        var pay = await app.Run<WorkshopService, DocumentPostResult>(s => s.RecordPaymentAsync(wo, new WorkOrderPaymentRequest(Today, SettlementType.Cash, 306m, Key())));
        var pj = await JournalAsync(app, pay.Id);
        Assert.Equal((306m, -306m), (pj(AccountRole.Cash), pj(AccountRole.AccountsReceivable)));
        // 306 cash plus 200 card settles 506, which leaves the order closed with nothing
        // outstanding.
        await app.Run<WorkshopService, DocumentPostResult>(s => s.RecordPaymentAsync(wo, new WorkOrderPaymentRequest(Today, SettlementType.Card, 200m, Key())));
        var view = await app.Run<WorkshopService, WorkOrderView>(s => s.GetAsync(wo));
        Assert.Equal((WorkOrderStatus.Closed, 506m, 0m, "تآكل الفحمات", 3), (view.Status, view.PaidAmount, view.Outstanding, view.Diagnosis, view.Lines.Count));

        var (_, other) = await CarAsync(app, "LMN 1111");
        var second = (await OpenAsync(app, other, "تغيير زيت")).Id;
        await app.Run<WorkshopService, DocumentPostResult>(s => s.SaveEstimateAsync(second, new EstimateRequest(Today, [new EstimateLine(oil, 1, 40m)])));
        await app.Run<WorkshopService>(s => s.CancelAsync(second, "العميل لم يحضر"));
        Assert.Equal(WorkOrderStatus.Cancelled, (await app.Run<WorkshopService, WorkOrderView>(s => s.GetAsync(second))).Status);
        // A cancelled order still shows up when the flag is false.
        Assert.Single(await app.Run<WorkshopService, IReadOnlyList<WorkOrderSummary>>(s => s.ListAsync(false, "LMN")));
        // With the flag true, both the closed and the cancelled order are left out.
        Assert.Empty(await app.Run<WorkshopService, IReadOnlyList<WorkOrderSummary>>(s => s.ListAsync(true, null)));
    }

    [Fact]
    public async Task Vehicles_quick_customer_plate_normalised_visit_history()
    {
        await using var app = await TestApp.NewAsync();
        var setup = await app.Run<WorkshopService, WorkshopSetupView>(s => s.EnsureSetupAsync());
        var customer = await app.Run<WorkshopService, Guid>(s => s.RegisterCustomerAsync(new QuickCustomerInput("خالد", " 0551234567 ", "")));
        var party = (await app.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(PartyKind.Customer, false))).Single(p => p.Id == customer);
        Assert.Equal("خالد", party.NameAr);

        // The plate mixes spaces, a dash and Arabic-Indic digits; the VIN is given in lowercase.
        var v = await app.Run<WorkshopService, Guid>(s => s.SaveVehicleAsync(null, new VehicleInput(customer, "ا ب ج - ١٢٣٤", "jt123", "هيونداي", "النترا", 2019, null, 80000, null)));
        // The same plate written without spaces conflicts, since both reduce to one key.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<WorkshopService, Guid>(s => s.SaveVehicleAsync(null,
            new VehicleInput(customer, "ابج1234", null, "كيا", "ريو", 2018, null, null, null))));
        // Resaving lowers the odometer to 79000 and adds a colour.
        await app.Run<WorkshopService, Guid>(s => s.SaveVehicleAsync(v, new VehicleInput(customer, "ا ب ج - ١٢٣٤", "jt123", "هيونداي", "النترا", 2019, "رمادي", 79000, null)));
        // The key drops spaces and the dash and turns the digits into ASCII.
        Assert.Equal("ابج1234", await app.Run<RalrotixDbContext, string>(db => db.Set<Vehicle>().Select(x => x.PlateKey).SingleAsync()));
        var found = Assert.Single(await app.Run<WorkshopService, IReadOnlyList<VehicleView>>(s => s.ListVehiclesAsync("ابج 1234")));
        // The VIN comes back uppercased, and the last odometer stays at 80000, not the lower
        // 79000.
        Assert.Equal(("JT123", "رمادي", 80000, "خالد"), (found.Vin, found.Color, found.LastOdometer, found.CustomerName));

        // Each pass runs one full visit: open, estimate labour, approve, complete and invoice for
        // cash.
        foreach (var (complaint, price) in new[] { ("تغيير زيت", 100m), ("فحص كمبيوتر", 150m) })
        {
            var wo = (await OpenAsync(app, v, complaint)).Id;
            await app.Run<WorkshopService, DocumentPostResult>(s => s.SaveEstimateAsync(wo, new EstimateRequest(Today, [new EstimateLine(setup.LaborProductId, 1, price, 0, complaint)])));
            await app.Run<WorkshopService>(s => s.ApproveAsync(wo, new CustomerApproval("خالد", ApprovalMethod.InPerson, null)));
            await app.Run<WorkshopService>(s => s.CompleteAsync(wo));
            await app.Run<WorkshopService, DocumentPostResult>(s => s.InvoiceAsync(wo, new WorkOrderInvoiceRequest(Today, SettlementType.Cash, Key())));
        }
        var history = await app.Run<WorkshopService, VehicleHistory>(s => s.GetHistoryAsync(v));
        Assert.Equal(2, history.Vehicle.Visits);
        // Visits come newest first.
        Assert.Equal(["فحص كمبيوتر", "تغيير زيت"], history.Visits.Select(x => x.Complaint));
        Assert.Equal(["فحص كمبيوتر", "تغيير زيت"], history.Visits.Select(x => Assert.Single(x.Work)));
        // Total spent is (100 + 150) × 1.15 = 287.5.
        Assert.Equal(287.5m, history.TotalSpent);
    }
}
