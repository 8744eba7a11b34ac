/*
 * Drives the purchasing, party, catalog and stock services inside a TestApp, each test starting
 * from its own new company, and checks both returned totals and their side effects. Small helpers
 * create a supplier and stock products taxed at 15%, and build credit purchase invoices and stock
 * adjustments, each with a new Key() value. Results are read back through JournalAsync, which
 * turns an entry into net debit per account role using the company's role mappings, and
 * BalanceAsync, which finds one product's balance in one warehouse. Expected numbers are worked
 * out from quantity × price plus 15% VAT or from average cost.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Tests;

/// <summary>Purchases, parties and inventory through the services.</summary>
public class PurchaseInventoryJobTests
{

    /// <summary>
    /// Only the code and Arabic name vary; the other fields stay null or fixed, with just a city in
    /// the address.
    /// </summary>
    private static PartyInput Party(string code, string name) =>
        new(code, name, null, null, null, null, null, new AddressInput(null, null, null, "الرياض", null, null), 30, null);

    /// <summary>
    /// Takes the next suggested supplier code and reuses it in the name, so repeated calls create
    /// distinct suppliers.
    /// </summary>
    private static async Task<Guid> SupplierAsync(TestApp app)
    {
        var code = await app.Run<PartyService, string>(s => s.SuggestCodeAsync(PartyKind.Supplier));
        return await app.Run<PartyService, Guid>(s => s.SaveAsync(PartyKind.Supplier, null, Party(code, "مورد " + code)));
    }

    /// <summary>
    /// Builds a stock product from the first listed unit and the first tax code with a 15% rate, so
    /// purchase VAT in these tests is 15% of the line net.
    /// </summary>
    private static async Task<Guid> ProductAsync(TestApp app, string name, Guid? category = null, IReadOnlyList<string>? barcodes = null)
    {
        var code = await app.Run<CatalogService, string>(s => s.SuggestProductCodeAsync());
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0];
        var tax = (await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync())).First(t => t.RatePercent == 15m);
        return await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput(
            code, name, null, ProductType.Stock, category, unit.Id, 100m, null, false, tax.Id, 2m, null, barcodes ?? [])));
    }

    /// <summary>
    /// Every invoice is a credit purchase dated Today, with one request line per (product,
    /// quantity, price) tuple and its own Key() value.
    /// </summary>
    private static PurchaseInvoiceRequest Invoice(Guid supplier, Guid warehouse, string number, params (Guid P, decimal Q, decimal Price)[] lines) =>
        new(Today, supplier, number, SettlementType.Credit, warehouse,
            [.. lines.Select(l => new DocumentLineRequest(l.P, l.Q, l.Price))], Key());

    private static Task<IReadOnlyDictionary<AccountRole, Guid>> RolesAsync(TestApp app) =>
        app.Run<IAccountRepository, IReadOnlyDictionary<AccountRole, Guid>>(r => r.GetMappingsAsync(app.Company.TenantId));

    /// <summary>The entry, balanced; net debit per role account.</summary>
    private static async Task<Func<AccountRole, decimal>> JournalAsync(TestApp app, Guid entryId)
    {
        // Fails the test unless base debits equal base credits and the total is positive. The
        // returned function sums debit minus credit on the account mapped to a role, so credits
        // read negative: a 460 payable credit gives -460. An unmapped role throws from the
        // dictionary indexer.
        var j = await app.Run<JournalService, JournalView>(s => s.GetAsync(entryId));
        Assert.Equal(j.Lines.Sum(l => l.DebitBase), j.Lines.Sum(l => l.CreditBase));
        Assert.True(j.TotalDebit > 0);
        var roles = await RolesAsync(app);
        return role => j.Lines.Where(l => l.AccountId == roles[role]).Sum(l => l.DebitBase - l.CreditBase);
    }

    /// <summary>
    /// Reads all balances and picks the single row for the product in the given warehouse,
    /// defaulting to the company's WarehouseId; returns null when the product has no row there.
    /// </summary>
    private static async Task<StockBalanceView?> BalanceAsync(TestApp app, Guid product, Guid? warehouse = null) =>
        (await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync(null)))
            .SingleOrDefault(b => b.ProductId == product && b.WarehouseId == (warehouse ?? app.Company.WarehouseId));

    /// <summary>
    /// Cost is passed only for increases in these tests; decreases leave it null.
    /// </summary>
    private static Task AdjustAsync(TestApp app, Guid product, decimal qty, bool increase, decimal? cost = null, Guid? warehouse = null) =>
        app.Run<InventoryService, DocumentPostResult>(s => s.AdjustAsync(new StockAdjustmentRequest(
            product, warehouse ?? app.Company.WarehouseId, Today, qty, increase, "تسوية اختبار", Key(), cost)));

    [Fact]
    public async Task Customers_and_suppliers_save_suggest_deactivate_list_active()
    {
        await using var app = await TestApp.NewAsync();
        foreach (var kind in new[] { PartyKind.Customer, PartyKind.Supplier })
        {
            var code = await app.Run<PartyService, string>(s => s.SuggestCodeAsync(kind));
            // Numbering runs per kind, so a new company suggests C0001 for customers and S0001 for
            // suppliers.
            Assert.Equal(kind == PartyKind.Customer ? "C0001" : "S0001", code);
            var a = await app.Run<PartyService, Guid>(s => s.SaveAsync(kind, null, Party(code, "الأول")));
            var next = await app.Run<PartyService, string>(s => s.SuggestCodeAsync(kind));
            Assert.NotEqual(code, next);
            var b = await app.Run<PartyService, Guid>(s => s.SaveAsync(kind, null, Party(next, "الثاني")));
            // Reusing an existing code for a new party is a conflict.
            await Assert.ThrowsAsync<ConflictException>(() => app.Run<PartyService, Guid>(s => s.SaveAsync(kind, null, Party(code, "مكرر"))));
            await app.Run<PartyService, Guid>(s => s.SaveAsync(kind, b, Party(next, "الثاني المعدل")));
            // Deactivates the first party, which the active-only list must then omit.
            await app.Run<PartyService>(s => s.SetActiveAsync(kind, a, false));

            // the desktop lists active only (PartiesViewModel: includeInactive: false)
            var active = await app.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(kind, includeInactive: false));
            // Only the edited second party remains active, showing both the update and the
            // deactivation.
            Assert.Equal("الثاني المعدل", Assert.Single(active).NameAr);
            var all = await app.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(kind, includeInactive: true));
            Assert.False(all.Single(p => p.Id == a).IsActive);
        }
    }

    [Fact]
    public async Task PurchaseInvoice_create_post_edit_raises_stock_and_average_cost()
    {
        await using var app = await TestApp.NewAsync();
        var supplier = await SupplierAsync(app);
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var wh = app.Company.WarehouseId;

        // A blank supplier invoice number is rejected before anything posts.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<PurchaseService, DocumentPostResult>(
            s => s.CreateAndPostAsync(Invoice(supplier, wh, " ", (a, 1, 10)))));

        var first = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(Invoice(supplier, wh, "INV-1", (a, 10, 20), (b, 5, 40))));
        // Net 10×20 + 5×40 = 400, VAT 15% = 60, total 460.
        Assert.Equal(460m, first.GrandTotal);
        var inv = await app.Run<PurchaseService, PurchaseInvoice>(s => s.GetAsync(first.Id));
        var dr = await JournalAsync(app, inv.JournalEntryId!.Value);
        // Inventory is debited with the net, input VAT with the tax, and the payable is credited
        // with the full total.
        Assert.Equal(400m, dr(AccountRole.Inventory));
        Assert.Equal(60m, dr(AccountRole.InputVat));
        Assert.Equal(-460m, dr(AccountRole.AccountsPayable));
        // A second invoice from the same supplier with number INV-1 is a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<PurchaseService, DocumentPostResult>(
            s => s.CreateAndPostAsync(Invoice(supplier, wh, "INV-1", (a, 1, 10)))));

        var second = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(Invoice(supplier, wh, "INV-2", (a, 10, 30))));
        var bal = await BalanceAsync(app, a);
        // Average cost is weighted: (10×20 + 10×30) / 20 = 25.
        Assert.Equal((20m, 25m), (bal!.Quantity, bal.AverageCost));

        // edit (cancel and replace) the second invoice: 10 at 40 instead of 10 at 30
        var edit = await app.Run<PurchaseService, DocumentEditResult>(s => s.EditAsync(second.Id, Invoice(supplier, wh, "INV-2", (a, 10, 40)), "تعديل الفاتورة"));
        // Editing cancels the original under its own id and posts a replacement with a new id.
        Assert.Equal(second.Id, edit.CancelledId);
        Assert.True((await app.Run<PurchaseService, PurchaseInvoice>(s => s.GetAsync(second.Id))).IsCancelled);
        bal = await BalanceAsync(app, a);
        // With the second invoice replaced at 40, value is 10×20 + 10×40 = 600 and average 600 /
        // 20 = 30.
        Assert.Equal((20m, 30m, 600m), (bal!.Quantity, bal.AverageCost, bal.TotalValue));
        var replacement = await app.Run<PurchaseService, PurchaseInvoice>(s => s.GetAsync(edit.Id));
        // The replacement's VAT is 15% of 400.
        Assert.Equal(60m, (await JournalAsync(app, replacement.JournalEntryId!.Value))(AccountRole.InputVat));
    }

    [Fact]
    public async Task PurchaseOrder_save_then_convert_to_invoice()
    {
        await using var app = await TestApp.NewAsync();
        var supplier = await SupplierAsync(app);
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        List<DocumentLineRequest> lines = [new(a, 3, 10), new(b, 2, 25)];

        // An order without a supplier fails validation.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<OrderService, DocumentPostResult>(
            s => s.SaveAsync(null, new OrderRequest(OrderKind.Purchase, Today, null, null, null, lines, Key()))));
        var po = await app.Run<OrderService, DocumentPostResult>(s => s.SaveAsync(null,
            new OrderRequest(OrderKind.Purchase, Today, Today.AddDays(7), supplier, null, lines, Key(), 0m, "أمر")));
        // 3×10 + 2×25 = 80 net plus 15% VAT = 92.
        Assert.Equal(92m, po.GrandTotal);
        lines.Add(new(a, 1, 10));
        // Saving with the existing id updates the order in place, so it now holds three lines.
        await app.Run<OrderService, DocumentPostResult>(s => s.SaveAsync(po.Id,
            new OrderRequest(OrderKind.Purchase, Today, null, supplier, null, lines, Key())));
        Assert.Equal(3, (await app.Run<OrderService, OrderDocument>(s => s.GetAsync(OrderKind.Purchase, po.Id))).GetLines().Count);
        // Orders move no stock, so product a has no balance row or a zero one.
        Assert.Equal(0m, (await BalanceAsync(app, a))?.Quantity ?? 0m);

        // Linking the invoice through PurchaseOrderId marks the order converted and records the
        // invoice id and number on it.
        var inv = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(
            Invoice(supplier, app.Company.WarehouseId, "SUP-9", (a, 4, 10), (b, 2, 25)) with { PurchaseOrderId = po.Id }));
        var order = await app.Run<OrderService, OrderDocument>(s => s.GetAsync(OrderKind.Purchase, po.Id));
        Assert.True(order.IsConverted);
        Assert.Equal((inv.Id, inv.Number), (order.ConvertedInvoiceId!.Value, order.ConvertedNumber!));
        // Only the invoice moves stock: 4 units of a.
        Assert.Equal(4m, (await BalanceAsync(app, a))!.Quantity);
    }

    [Fact]
    public async Task Purchase_lists_and_cancel_reverses_journal_and_stock()
    {
        await using var app = await TestApp.NewAsync();
        var supplier = await SupplierAsync(app);
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var wh = app.Company.WarehouseId;
        // keep is 2×10 = 20 net; drop is 5×10 + 3×20 = 110 net with 16.5 VAT.
        var keep = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(Invoice(supplier, wh, "K-1", (a, 2, 10))));
        var drop = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(Invoice(supplier, wh, "D-1", (a, 5, 10), (b, 3, 20))));
        await app.Run<OrderService, DocumentPostResult>(s => s.SaveAsync(null,
            new OrderRequest(OrderKind.Purchase, Today, null, supplier, null, [new(b, 1, 20)], Key())));

        // Cancelling needs a non-blank reason, and a document can be cancelled only once.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<PurchaseService>(s => s.CancelAsync(drop.Id, " ")));
        await app.Run<PurchaseService>(s => s.CancelAsync(drop.Id, "خطأ في الإدخال"));
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<PurchaseService>(s => s.CancelAsync(drop.Id, "مرة ثانية")));

        var inv = await app.Run<PurchaseService, PurchaseInvoice>(s => s.GetAsync(drop.Id));
        var journals = await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today));
        // Cancelling posts a separate entry that points at the original through ReversalOfId.
        var reversal = journals.Single(j => j.ReversalOfId == inv.JournalEntryId);
        var dr = await JournalAsync(app, reversal.Id);
        // The reversal mirrors the original: inventory credited 110, VAT credited 16.5, payable
        // debited 126.5.
        Assert.Equal((-110m, -16.5m, 126.5m), (dr(AccountRole.Inventory), dr(AccountRole.InputVat), dr(AccountRole.AccountsPayable)));
        // Only keep's 2 units of a remain; all of b came from the cancelled invoice.
        Assert.Equal(2m, (await BalanceAsync(app, a))!.Quantity);
        Assert.Equal(0m, (await BalanceAsync(app, b))!.Quantity);

        var list = await app.Run<PurchaseService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(Today.AddDays(-1), Today));
        // Cancelled invoices still appear in the list, with their status.
        Assert.Equal(2, list.Count);
        Assert.Contains(list, d => d.Id == drop.Id && d.Status == DocumentStatus.Cancelled);
        Assert.Contains(list, d => d.Id == keep.Id && d.Status == DocumentStatus.Posted);
        // A range after today returns no invoices; orders and returns are listed by their own
        // services.
        Assert.Empty(await app.Run<PurchaseService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(Today.AddDays(1), Today.AddDays(2))));
        Assert.Single(await app.Run<OrderService, IReadOnlyList<OrderSummary>>(s => s.ListAsync(OrderKind.Purchase, Today, Today)));
        Assert.Empty(await app.Run<ReturnsService, IReadOnlyList<DocumentSummary>>(s => s.ListPurchaseReturnsAsync(Today, Today)));
    }

    [Fact]
    public async Task PurchaseReturn_against_invoice_partial()
    {
        await using var app = await TestApp.NewAsync();
        var supplier = await SupplierAsync(app);
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var posted = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(
            Invoice(supplier, app.Company.WarehouseId, "R-1", (a, 10, 20), (b, 5, 40))));

        var found = await app.Run<ReturnsService, InvoiceForReturn>(s => s.FindPurchaseInvoiceAsync(posted.Number));
        Assert.Equal(2, found.Lines.Count);
        var request = new ReturnRequest(found.Id, Today, SettlementType.Credit, [new(1, 4), new(2, 1)], Key(), "تالف");
        // Returning 11 of a line bought as 10 is a domain error; this attempt uses a fresh key of
        // its own.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<ReturnsService, DocumentPostResult>(
            s => s.CreatePurchaseReturnAsync(request with { Lines = [new(1, 11)], IdempotencyKey = Key() })));
        var ret = await app.Run<ReturnsService, DocumentPostResult>(s => s.CreatePurchaseReturnAsync(request));
        // 4×20 + 1×40 = 120 net plus 15% VAT = 138.
        Assert.Equal(138m, ret.GrandTotal);

        var doc = (await app.Run<ReturnsService, IReadOnlyList<DocumentSummary>>(s => s.ListPurchaseReturnsAsync(Today, Today))).Single();
        Assert.Equal(ret.Id, doc.Id);
        var journal = (await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today)))
            .Single(j => j.Source == JournalSource.PurchaseReturn);
        var dr = await JournalAsync(app, journal.Id);
        // The return reverses the purchase postings: payable debited 138, inventory credited 120,
        // VAT credited 18.
        Assert.Equal((138m, -120m, -18m), (dr(AccountRole.AccountsPayable), dr(AccountRole.Inventory), dr(AccountRole.InputVat)));
        // Product a drops to 10 − 4 = 6 units, worth 6×20 = 120.
        Assert.Equal((6m, 120m), ((await BalanceAsync(app, a))!.Quantity, (await BalanceAsync(app, a))!.TotalValue));
        Assert.Equal(4m, (await BalanceAsync(app, b))!.Quantity);
        var again = await app.Run<ReturnsService, InvoiceForReturn>(s => s.GetPurchaseInvoiceAsync(found.Id));
        Assert.Equal(6m, again.Lines.Single(l => l.LineNo == 1).Remaining);
    }

    [Fact]
    public async Task Products_save_with_category_unit_tax_image_and_deactivate()
    {
        await using var app = await TestApp.NewAsync();
        var category = await app.Run<CatalogService, Guid>(s => s.AddCategoryAsync("مشروبات"));
        // Category names must be unique.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<CatalogService, Guid>(s => s.AddCategoryAsync("مشروبات")));
        var a = await ProductAsync(app, "عصير", category, ["6281000000001"]);
        var b = await ProductAsync(app, "ماء", category);
        var products = await app.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync(false));
        // Product codes are suggested in sequence.
        Assert.Equal(["P00001", "P00002"], products.Select(p => p.Code));
        var pa = products.Single(p => p.Id == a);
        Assert.Equal(("مشروبات", 15m, "6281000000001"), (pa.CategoryName, pa.TaxRate, pa.Barcodes.Single()));
        Assert.NotEmpty(pa.UnitName);
        // Saving a new product with an existing code is a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null,
            new ProductInput("P00001", "مكرر", null, ProductType.Stock, null, pa.UnitId, 1m, null, false, pa.TaxCodeId, null, null, []))));

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2], image = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2];
        await app.Run<CatalogService>(s => s.SetProductImageAsync(a, png));
        // The second image replaces the first, and only the latest bytes are returned.
        await app.Run<CatalogService>(s => s.SetProductImageAsync(a, image));
        Assert.Equal(image, await app.Run<CatalogService, byte[]?>(s => s.GetProductImageAsync(a)));
        // Only a has an image while one is set.
        Assert.Equal([a], await app.Run<CatalogService, IReadOnlyList<Guid>>(s => s.ListProductIdsWithImageAsync()));
        // Passing null removes the image.
        await app.Run<CatalogService>(s => s.SetProductImageAsync(a, null));
        Assert.Null(await app.Run<CatalogService, byte[]?>(s => s.GetProductImageAsync(a)));

        await app.Run<CatalogService>(s => s.SetProductActiveAsync(b, false));
        // Deactivated products drop out of the active list but remain when inactive ones are
        // included.
        Assert.Equal([a], (await app.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync(false))).Select(p => p.Id));
        Assert.False((await app.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync(true))).Single(p => p.Id == b).IsActive);
    }

    [Fact]
    public async Task Stock_balances_item_card_and_adjustments()
    {
        await using var app = await TestApp.NewAsync();
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var wh = app.Company.WarehouseId;
        // A blank reason is rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<InventoryService, DocumentPostResult>(s => s.AdjustAsync(
            new StockAdjustmentRequest(a, wh, Today, 1, true, " ", Key(), 5m))));

        var inc = await app.Run<InventoryService, DocumentPostResult>(s => s.AdjustAsync(
            new StockAdjustmentRequest(a, wh, Today, 10, true, "رصيد أول", Key(), 5m)));
        var dr = await JournalAsync(app, inc.Id);
        // 10 units at 5 post 50: inventory debited, the adjustment account credited.
        Assert.Equal((50m, -50m), (dr(AccountRole.Inventory), dr(AccountRole.InventoryAdjustment)));
        await AdjustAsync(app, b, 4, true, 12.5m);
        // A decrease carries no cost and is valued at the current average cost: 3 × 5 = 15.
        var dec = await app.Run<InventoryService, DocumentPostResult>(s => s.AdjustAsync(
            new StockAdjustmentRequest(a, wh, Today, 3, false, "تالف", Key())));
        dr = await JournalAsync(app, dec.Id);
        Assert.Equal((-15m, 15m), (dr(AccountRole.Inventory), dr(AccountRole.InventoryAdjustment)));
        // b holds 4 units, so removing 5 would take it to −1.
        await Assert.ThrowsAsync<DomainException>(() => AdjustAsync(app, b, 5, false)); // negative stock is forbidden

        var balances = await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync(wh));
        // a is 10 − 3 = 7 at 5 = 35, and b is 4 at 12.5 = 50, in that order.
        Assert.Equal([(7m, 5m, 35m), (4m, 12.5m, 50m)], balances.Select(x => (x.Quantity, x.AverageCost, x.TotalValue)));
        var card = await app.Run<InventoryService, IReadOnlyList<ItemCardLine>>(s => s.GetItemCardAsync(a, wh, Today));
        // The item card's Balance runs after each movement: 10 after the increase, 7 after the
        // decrease.
        Assert.Equal([10m, 7m], card.Select(c => c.Balance));
        Assert.Equal(3m, card[1].QuantityOut);
    }

    [Fact]
    public async Task Transfer_between_warehouses_moves_quantity_and_value()
    {
        await using var app = await TestApp.NewAsync();
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var from = app.Company.WarehouseId;
        var to = await app.Run<StockDocumentsService, Guid>(s => s.SaveWarehouseAsync(null, "w2", "مستودع الفرع", "Branch"));
        await AdjustAsync(app, a, 10, true, 8m);
        await AdjustAsync(app, b, 4, true, 3m);
        // Counted before the transfer so the last assertion can show it adds no entry.
        var journalsBefore = (await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today))).Count;

        // Moving 11 units of a when only 10 are on hand is refused.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<StockDocumentsService, DocumentPostResult>(s => s.TransferAsync(
            new StockTransferRequest(Today, from, to, [new(a, 11)], Key()))));
        var tr = await app.Run<StockDocumentsService, DocumentPostResult>(s => s.TransferAsync(
            new StockTransferRequest(Today, from, to, [new(a, 6), new(b, 4)], Key(), "نقل")));
        // Transfers are valued at average cost: 6×8 + 4×3 = 60.
        Assert.Equal(60m, tr.GrandTotal);
        // a at the source is 10 − 6 = 4 units, worth 32.
        Assert.Equal((4m, 32m), ((await BalanceAsync(app, a, from))!.Quantity, (await BalanceAsync(app, a, from))!.TotalValue));
        // The destination takes the source's average cost of 8.
        Assert.Equal((6m, 8m), ((await BalanceAsync(app, a, to))!.Quantity, (await BalanceAsync(app, a, to))!.AverageCost));
        Assert.Equal((0m, 4m), ((await BalanceAsync(app, b, from))!.Quantity, (await BalanceAsync(app, b, to))!.Quantity));
        // A transfer between warehouses adds no journal entry.
        Assert.Equal(journalsBefore, (await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today))).Count);
    }

    [Fact]
    public async Task Transfer_and_count_history_by_period()
    {
        await using var app = await TestApp.NewAsync();
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var from = app.Company.WarehouseId;
        var to = await app.Run<StockDocumentsService, Guid>(s => s.SaveWarehouseAsync(null, "W2", "مستودع ٢", ""));
        await AdjustAsync(app, a, 10, true, 2m);
        await AdjustAsync(app, b, 10, true, 1m);
        // Transfer value is 5×2 + 5×1 = 15 over two lines.
        var tr = await app.Run<StockDocumentsService, DocumentPostResult>(s => s.TransferAsync(
            new StockTransferRequest(Today, from, to, [new(a, 5), new(b, 5)], Key())));
        // After the transfer the source holds 5 of each; counting a as 6 gains 1×2 = 2, and
        // counting b as 3 loses 2×1 = 2.
        var count = await app.Run<StockDocumentsService, StockCountResult>(s => s.CountAsync(
            new StockCountRequest(Today, from, [new(a, 6), new(b, 3)], Key())));

        var transfers = await app.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListTransfersAsync(Today, Today));
        var t = Assert.Single(transfers);
        Assert.Equal((tr.Number, 2, 15m), (t.Number, t.Lines, t.Value));
        var counts = await app.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListCountsAsync(Today, Today));
        var c = Assert.Single(counts);
        Assert.Equal((count.Number, 2m, 2m), (c.Number, c.Gain, c.Loss));
        // Ranges outside today return nothing for either list.
        Assert.Empty(await app.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListTransfersAsync(Today.AddDays(1), Today.AddDays(5))));
        Assert.Empty(await app.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListCountsAsync(Today.AddDays(-5), Today.AddDays(-1))));
    }

    [Fact]
    public async Task Warehouses_save_and_deactivate()
    {
        await using var app = await TestApp.NewAsync();
        var a = await ProductAsync(app, "صنف أ");
        var w2 = await app.Run<StockDocumentsService, Guid>(s => s.SaveWarehouseAsync(null, "w2", "مستودع ٢", "W 2"));
        var w3 = await app.Run<StockDocumentsService, Guid>(s => s.SaveWarehouseAsync(null, "W3", "مستودع ٣", "W 3"));
        // The code saved as w2 is listed as W2 and blocks a new W2, so codes are upper-cased on
        // save.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<StockDocumentsService, Guid>(s => s.SaveWarehouseAsync(null, "W2", "مكرر", "")));
        await app.Run<StockDocumentsService, Guid>(s => s.SaveWarehouseAsync(w3, "W3", "مستودع الجنوب", "South"));

        await AdjustAsync(app, a, 2, true, 10m, w2);
        // A warehouse that still holds stock cannot be deactivated; the empty W3 can.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<StockDocumentsService>(s => s.SetWarehouseActiveAsync(w2, false)));
        await app.Run<StockDocumentsService>(s => s.SetWarehouseActiveAsync(w3, false));

        var list = await app.Run<StockDocumentsService, IReadOnlyList<WarehouseAdminView>>(s => s.ListWarehousesAsync());
        Assert.Equal(3, list.Count);
        // 2 units at 10 give W2 a stock value of 20 across one product.
        Assert.Equal(("W2", 20m, 1m), (list.Single(w => w.Id == w2).Code, list.Single(w => w.Id == w2).StockValue, list.Single(w => w.Id == w2).ItemsWithStock));
        Assert.Equal(("مستودع الجنوب", false), (list.Single(w => w.Id == w3).NameAr, list.Single(w => w.Id == w3).IsActive));
        // The catalog's warehouse list holds active warehouses only, while the admin list above
        // includes inactive ones.
        var active = await app.Run<CatalogService, IReadOnlyList<WarehouseView>>(s => s.ListWarehousesAsync());
        Assert.DoesNotContain(active, w => w.Id == w3);
        Assert.Contains(active, w => w.Id == w2);
    }

    [Fact]
    public async Task Barcode_labels_assign_valid_internal_ean13()
    {
        await using var app = await TestApp.NewAsync();
        var a = await ProductAsync(app, "صنف أ");
        var b = await ProductAsync(app, "صنف ب");
        var c = await ProductAsync(app, "صنف ج", barcodes: ["6281000000001"]);
        // An unknown product id is reported as not found.
        await Assert.ThrowsAsync<NotFoundException>(() => app.Run<CatalogService, int>(s => s.AssignInternalBarcodesAsync([Guid.NewGuid()])));

        // Only products without a barcode get one, so two of the three are assigned and c keeps
        // its existing code.
        Assert.Equal(2, await app.Run<CatalogService, int>(s => s.AssignInternalBarcodesAsync([a, b, c])));
        var products = await app.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync(false));
        Assert.Equal("6281000000001", products.Single(p => p.Id == c).Barcodes.Single());
        var codes = products.Where(p => p.Id != c).Select(p => p.Barcodes.Single()).ToList();
        Assert.Equal(2, codes.Distinct().Count());
        foreach (var code in codes)
        {
            // Internal codes are 13 digits starting with 2.
            Assert.Matches("^2[0-9]{12}$", code);
            // EAN-13 check: the first 12 digits are weighted 1, 3, 1, 3… from the left, and the
            // check digit brings the sum up to a multiple of 10; a weighted sum of 47 gives (10 −
            // 7) % 10 = 3.
            var sum = code[..12].Select((ch, i) => (ch - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            Assert.Equal((10 - sum % 10) % 10, code[12] - '0');
        }
        // A generated code finds its product through FindAsync.
        Assert.Equal(a, (await app.Run<CatalogService, ProductView?>(s => s.FindAsync(codes[0])))!.Id);
        // Products that already have a barcode are skipped, so a second run assigns none.
        Assert.Equal(0, await app.Run<CatalogService, int>(s => s.AssignInternalBarcodesAsync([a, b])));
    }
}
