/*
 * Exercises the sales side end to end against a fresh TestApp per test: till shifts, invoices,
 * quotations, orders, cancellation, returns, debit notes, additional sales and print models. Each
 * test first calls StockedAsync, which saves two stock products and buys ten of each, so every
 * quantity check starts from 10. Sale and Line turn (product, quantity) pairs into requests priced
 * from the shared Prices map. Results are then checked three ways: document totals, net debits per
 * account role from JournalAsync, and warehouse balances from QtyAsync.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Common;
using Ralrotix.Application.Identity;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Pos;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Tests;

/// <summary>Sales: POS, invoices, quotations, orders, returns, corrections, print data.</summary>
public class SalesJobTests
{
    /// <summary>
    /// Static so Line can find a product's selling price without passing the product around; keys
    /// are fresh product Guids, so entries from different tests never collide, and the concurrent
    /// map tolerates tests running in parallel.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, decimal> Prices = new();
    /// <summary>
    /// Every line is sent at the product's catalog price, so totals in the tests follow from price
    /// times quantity plus 15%, e.g. 2 A and 1 B give 250 net, 37.5 VAT, 287.5.
    /// </summary>
    private static DocumentLineRequest Line(Guid p, decimal q) => new(p, q, Prices[p]);

    /// <summary>Two stock products (A sells at 100, B at 50, 15% VAT on top), received by a purchase: 10 A at 60, 10 B at 30.</summary>
    private static async Task<(Guid A, Guid B, Guid Purchase)> StockedAsync(TestApp app)
    {
        // Takes the first unit listed and the first 15% tax code; First throws if the seeded data
        // has no 15% code.
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0];
        var tax = (await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync())).First(t => t.RatePercent == 15m);
        // Records the price in Prices right after saving, because Line would throw on a product id
        // missing from the map.
        async Task<Guid> Product(string name, decimal price)
        {
            var code = await app.Run<CatalogService, string>(s => s.SuggestProductCodeAsync());
            var id = await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput(
                code, name, null, ProductType.Stock, null, unit.Id, price, null, false, tax.Id, null, null, [])));
            Prices[id] = price;
            return id;
        }
        var a = await Product("صنف أ", 100m);
        var b = await Product("صنف ب", 50m);
        var supplier = await PartyAsync(app, PartyKind.Supplier);
        // The credit purchase sets the baseline stock of 10 per product and the costs behind every
        // cost-of-sales check, e.g. selling 2 A and 1 B costs 2×60 + 1×30 = 150; its total is 900
        // net plus 135 VAT = 1035.
        var p = await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(new PurchaseInvoiceRequest(
            Today, supplier, "SUP-1", SettlementType.Credit, app.Company.WarehouseId, [new(a, 10, 60), new(b, 10, 30)], Key())));
        return (a, b, p.Id);
    }

    private static async Task<Guid> PartyAsync(TestApp app, PartyKind kind)
    {
        var code = await app.Run<PartyService, string>(s => s.SuggestCodeAsync(kind));
        // The name is "طرف " plus the suggested code, which is why the first customer prints as
        // "طرف C0001" in the print-data test.
        return await app.Run<PartyService, Guid>(s => s.SaveAsync(kind, null, new PartyInput(code, "طرف " + code, null,
            "300000000000013", null, null, null, new AddressInput("1111", "شارع العليا", "العليا", "الرياض", "12222", "2222"), 30, null)));
    }

    /// <summary>
    /// A missing customer selects a simplified invoice and a given one a standard invoice; each
    /// call takes a new Key, so two Sale calls never count as the same request.
    /// </summary>
    private static SalesInvoiceRequest Sale(TestApp app, SettlementType settlement, Guid? customer, params (Guid P, decimal Q)[] lines) =>
        new(customer is null ? SalesInvoiceKind.Simplified : SalesInvoiceKind.Standard, Today, customer, settlement, app.Company.WarehouseId,
            [.. lines.Select(l => Line(l.P, l.Q))], Key());

    private static Task<DocumentPostResult> PostAsync(TestApp app, SalesInvoiceRequest r) =>
        app.Run<SalesService, DocumentPostResult>(s => s.CreateAndPostAsync(r));

    private static Task<SalesInvoice> InvoiceAsync(TestApp app, Guid id) => app.Run<SalesService, SalesInvoice>(s => s.GetAsync(id));

    /// <summary>The entry, balanced; net debit per role account.</summary>
    private static async Task<Func<AccountRole, decimal>> JournalAsync(TestApp app, Guid entryId)
    {
        var j = await app.Run<JournalService, JournalView>(s => s.GetAsync(entryId));
        // Every entry read here must balance in base currency and be non-empty, so each role check
        // also proves the entry is well-formed.
        Assert.Equal(j.Lines.Sum(l => l.DebitBase), j.Lines.Sum(l => l.CreditBase));
        Assert.True(j.TotalDebit > 0);
        var roles = await app.Run<IAccountRepository, IReadOnlyDictionary<AccountRole, Guid>>(r => r.GetMappingsAsync(app.Company.TenantId));
        // Net debit per role: debits count positive and credits negative, so revenue credited 250
        // reads as -250; a role with no mapping makes the indexer throw.
        return role => j.Lines.Where(l => l.AccountId == roles[role]).Sum(l => l.DebitBase - l.CreditBase);
    }

    /// <summary>
    /// Single throws if the product has no balance row in the company warehouse, so this also
    /// asserts the row exists.
    /// </summary>
    private static async Task<decimal> QtyAsync(TestApp app, Guid product) =>
        (await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync(app.Company.WarehouseId)))
            .Single(b => b.ProductId == product).Quantity;

    [Fact]
    public async Task PosTill_open_sell_cash_and_card_cash_in_out_close_with_difference()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        Assert.Null(await app.Run<PosService, ShiftView?>(s => s.GetCurrentAsync()));
        // Opens with a float of 200, which counts toward the expected cash at close.
        var shift = await app.Run<PosService, ShiftView>(s => s.OpenAsync(app.Company.WarehouseId, 200m));
        // A second open is refused with a conflict while this shift is still open.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<PosService, ShiftView>(s => s.OpenAsync(app.Company.WarehouseId, 0m)));

        // The with-expression attaches the sale to the shift; without PosShiftId the sale would
        // not count in the shift totals.
        var cash = await PostAsync(app, Sale(app, SettlementType.Cash, null, (a, 2), (b, 1)) with { PosShiftId = shift.Id });
        var card = await PostAsync(app, Sale(app, SettlementType.Card, null, (a, 1)) with { PosShiftId = shift.Id });
        Assert.Equal((287.5m, 115m), (cash.GrandTotal, card.GrandTotal));
        var inv = await InvoiceAsync(app, cash.Id);
        Assert.Equal(shift.Id, inv.PosShiftId);
        var dr = await JournalAsync(app, inv.JournalEntryId!.Value);
        // Cash sale of 2 A and 1 B: cash debited 287.5, revenue credited 250 and VAT credited 37.5
        // (15% of 250).
        Assert.Equal((287.5m, -250m, -37.5m), (dr(AccountRole.Cash), dr(AccountRole.SalesRevenue), dr(AccountRole.OutputVat)));
        dr = await JournalAsync(app, inv.CostJournalEntryId!.Value);
        // The cost entry is separate from the sales entry: 2×60 + 1×30 = 150 moves from inventory
        // to cost of goods sold.
        Assert.Equal((150m, -150m), (dr(AccountRole.CostOfGoodsSold), dr(AccountRole.Inventory)));
        // A card sale is debited to the Bank role, not Cash.
        Assert.Equal(115m, (await JournalAsync(app, (await InvoiceAsync(app, card.Id)).JournalEntryId!.Value))(AccountRole.Bank));
        // Stock falls from 10 to 7 for A (2 + 1 sold) and to 9 for B.
        Assert.Equal((7m, 9m), (await QtyAsync(app, a), await QtyAsync(app, b)));

        await app.Run<PosService, CashMovementView>(s => s.AddCashMovementAsync(shift.Id, CashMovementDirection.In, 50m, "فكة"));
        // An out-movement of 10,000 is refused while the 30 below is accepted.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<PosService, CashMovementView>(
            s => s.AddCashMovementAsync(shift.Id, CashMovementDirection.Out, 10_000m, "سحب")));
        await app.Run<PosService, CashMovementView>(s => s.AddCashMovementAsync(shift.Id, CashMovementDirection.Out, 30m, "مصروف"));
        var current = await app.Run<PosService, ShiftView?>(s => s.GetCurrentAsync());
        // Expected cash is float plus cash sales plus cash in minus cash out: 200 + 287.5 + 50 −
        // 30 = 507.5; card sales are left out.
        Assert.Equal((2, 287.5m, 115m, 507.5m), (current!.Totals.InvoiceCount, current.Totals.CashSales, current.Totals.CardSales, current.ExpectedCash));

        var closed = await app.Run<PosService, ShiftView>(s => s.CloseAsync(shift.Id, 500m, "عجز بسيط"));
        // Difference is counted minus expected: 500 − 507.5 = −7.5, a shortage.
        Assert.Equal((false, 500m, -7.5m), (closed.IsOpen, closed.CountedCash, closed.Difference));
        var entry = (await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today))).Single(j => j.Source == JournalSource.Pos);
        dr = await JournalAsync(app, entry.Id);
        // The shortage posts one POS-source entry today (Single fails on none or several): cash
        // over/short debited 7.5, cash credited 7.5.
        Assert.Equal((7.5m, -7.5m), (dr(AccountRole.CashOverShort), dr(AccountRole.Cash)));
        // A closed shift accepts no further sales.
        await Assert.ThrowsAsync<ValidationException>(() => PostAsync(app, Sale(app, SettlementType.Cash, null, (a, 1)) with { PosShiftId = shift.Id }));
    }

    [Fact]
    public async Task ShiftHistory_lists_the_closed_shift_with_totals()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        var shift = await app.Run<PosService, ShiftView>(s => s.OpenAsync(app.Company.WarehouseId, 100m));
        // Cash sale of 1 A and 2 B: 200 net + 30 VAT = 230; the card sale of 1 B is 57.5.
        await PostAsync(app, Sale(app, SettlementType.Cash, null, (a, 1), (b, 2)) with { PosShiftId = shift.Id });
        await PostAsync(app, Sale(app, SettlementType.Card, null, (b, 1)) with { PosShiftId = shift.Id });
        // Counts exactly the expected 100 + 230 = 330, so the difference is zero.
        await app.Run<PosService, ShiftView>(s => s.CloseAsync(shift.Id, 330m, null));
        // A second close is rejected with the domain code pos.shift_closed.
        Assert.Equal("pos.shift_closed", (await Assert.ThrowsAsync<DomainException>(() => app.Run<PosService, ShiftView>(s => s.CloseAsync(shift.Id, 330m, null)))).Code);

        var list = await app.Run<PosService, IReadOnlyList<ShiftView>>(s => s.ListAsync(Today.AddDays(-1), Today));
        var row = Assert.Single(list);
        Assert.Equal((shift.Id, false, 0m), (row.Id, row.IsOpen, row.Difference));
        // Total sales add cash and card, 230 + 57.5 = 287.5; expected cash ignores the card sale.
        Assert.Equal((230m, 57.5m, 287.5m, 2, 330m), (row.Totals.CashSales, row.Totals.CardSales, row.Totals.TotalSales, row.Totals.InvoiceCount, row.ExpectedCash));
        // With a zero difference, closing posts no POS journal entry.
        Assert.DoesNotContain((await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today))), j => j.Source == JournalSource.Pos);
        // A date range before the shift returns nothing, so ListAsync filters by date.
        Assert.Empty(await app.Run<PosService, IReadOnlyList<ShiftView>>(s => s.ListAsync(Today.AddDays(-10), Today.AddDays(-5))));
    }

    [Fact]
    public async Task SalesInvoice_cash_and_credit_edit_posted_and_negative_stock_refused()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        var customer = await PartyAsync(app, PartyKind.Customer);

        var cashReq = Sale(app, SettlementType.Cash, null, (a, 2), (b, 2));
        var cash = await PostAsync(app, cashReq);
        // Posting the same request again, with the same Key, returns the existing document flagged
        // AlreadyExisted rather than posting twice; the stock check below confirms only one sale
        // moved stock.
        Assert.True((await PostAsync(app, cashReq)).AlreadyExisted);
        // 1 A and 3 B give 250, minus the 20 document discount = 230 net, 34.5 VAT, 264.5 total.
        var credit = await PostAsync(app, Sale(app, SettlementType.Credit, customer, (a, 1), (b, 3)) with { DocumentDiscount = 20m });
        Assert.Equal((345m, 264.5m), (cash.GrandTotal, credit.GrandTotal));
        var inv = await InvoiceAsync(app, credit.Id);
        var dr = await JournalAsync(app, inv.JournalEntryId!.Value);
        Assert.Equal((264.5m, -34.5m), (dr(AccountRole.AccountsReceivable), dr(AccountRole.OutputVat)));
        // Only the sum is asserted: revenue and discount together credit the 230 net.
        Assert.Equal(-230m, dr(AccountRole.SalesRevenue) + dr(AccountRole.SalesDiscounts));
        Assert.Equal((7m, 5m), (await QtyAsync(app, a), await QtyAsync(app, b)));

        // the tenant forbids negative stock (the default): nothing posts, stock stays
        Assert.Equal("stock.insufficient", (await Assert.ThrowsAsync<DomainException>(() => PostAsync(app, Sale(app, SettlementType.Cash, null, (a, 1), (b, 6))))).Code);
        // B has 5 left and 6 are asked, so the whole invoice fails and A also stays at 7: nothing
        // posts partly.
        Assert.Equal((7m, 5m), (await QtyAsync(app, a), await QtyAsync(app, b)));

        // edit (replace) the posted cash invoice: 1 A and 4 B instead of 2 A and 2 B
        var edit = await app.Run<SalesService, DocumentEditResult>(s => s.EditAsync(cash.Id, Sale(app, SettlementType.Cash, null, (a, 1), (b, 4)), "خطأ في الكميات"));
        var original = await InvoiceAsync(app, cash.Id);
        Assert.True(original.IsCancelled);
        Assert.Equal((edit.Id, cash.Id), (original.ReplacedById!.Value, (await InvoiceAsync(app, edit.Id)).ReplacesId!.Value));
        Assert.NotNull((await app.Run<JournalService, JournalView>(s => s.GetAsync(original.JournalEntryId!.Value))).ReversedById);
        // A: 7 + 2 back − 1 = 8; B: 5 + 2 back − 4 = 3.
        Assert.Equal((8m, 3m), (await QtyAsync(app, a), await QtyAsync(app, b)));
        // The replacement is 100 + 4×50 = 300 net, so 45 VAT credited.
        Assert.Equal(-45m, (await JournalAsync(app, (await InvoiceAsync(app, edit.Id)).JournalEntryId!.Value))(AccountRole.OutputVat));
    }

    [Fact]
    public async Task Quotation_save_revise_then_convert_to_invoice()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        var customer = await PartyAsync(app, PartyKind.Customer);
        // The list is captured by the lambdas, so adding a line below changes what the next save
        // sends.
        List<DocumentLineRequest> lines = [Line(a, 2), Line(b, 1)];
        var q = await app.Run<QuotationService, DocumentPostResult>(s => s.SaveAsync(null, new QuotationRequest(Today, Today.AddDays(14), customer, null, lines, Key())));
        Assert.Equal(287.5m, q.GrandTotal);
        // The list becomes 2 A, 1 B, 1 B, i.e. 2 A and 2 B: 300 net + 45 = 345 when saved against
        // q.Id.
        lines.Add(Line(b, 1));
        Assert.Equal(345m, (await app.Run<QuotationService, DocumentPostResult>(s => s.SaveAsync(q.Id, new QuotationRequest(Today, Today.AddDays(14), customer, null, lines, Key())))).GrandTotal);
        // Saving a quotation moves no stock.
        Assert.Equal(10m, await QtyAsync(app, a));

        // Posting an invoice with QuotationId converts the quotation, and this invoice does move
        // stock (A from 10 to 8).
        var inv = await PostAsync(app, Sale(app, SettlementType.Credit, customer, (a, 2), (b, 2)) with { QuotationId = q.Id });
        var quotation = await app.Run<QuotationService, Quotation>(s => s.GetAsync(q.Id));
        Assert.True(quotation.IsConverted);
        Assert.Equal((inv.Id, inv.Number), (quotation.ConvertedInvoiceId!.Value, quotation.ConvertedNumber!));
        Assert.Equal(q.Id, (await InvoiceAsync(app, inv.Id)).QuotationId);
        Assert.Equal(8m, await QtyAsync(app, a));
        // A converted quotation can no longer be saved.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<QuotationService, DocumentPostResult>(s => s.SaveAsync(q.Id, new QuotationRequest(Today, null, customer, null, lines, Key()))));
    }

    [Fact]
    public async Task SalesOrder_save_then_cancel()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        List<DocumentLineRequest> lines = [Line(a, 3), Line(b, 2)];
        // An order naming a customer id that matches no saved party is refused.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<OrderService, DocumentPostResult>(
            s => s.SaveAsync(null, new OrderRequest(OrderKind.Sales, Today, null, Guid.NewGuid(), null, lines, Key()))));
        // With no customer id, the free-text name is kept and later shown as the party name.
        var so = await app.Run<OrderService, DocumentPostResult>(s => s.SaveAsync(null, new OrderRequest(OrderKind.Sales, Today, Today.AddDays(3), null, "عميل الطلب", lines, Key())));
        // 3 A and 2 B: 400 net + 60 VAT = 460.
        Assert.Equal(460m, so.GrandTotal);
        await app.Run<OrderService>(s => s.CancelAsync(OrderKind.Sales, so.Id));
        var row = Assert.Single(await app.Run<OrderService, IReadOnlyList<OrderSummary>>(s => s.ListAsync(OrderKind.Sales, Today, Today)));
        Assert.Equal((so.Id, true, "عميل الطلب"), (row.Id, row.IsCancelled, row.PartyName));
        // Cancelling an already cancelled order is a domain error; the order never touched stock,
        // as the next check shows.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<OrderService>(s => s.CancelAsync(OrderKind.Sales, so.Id)));
        Assert.Equal(10m, await QtyAsync(app, a));
    }

    [Fact]
    public async Task Lists_by_period_and_cancel_reverses_journal_and_stock_with_dual_approval()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        var first = await PostAsync(app, Sale(app, SettlementType.Cash, null, (a, 2), (b, 1)));
        var second = await PostAsync(app, Sale(app, SettlementType.Card, null, (a, 3)));
        var list = await app.Run<SalesService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(Today, Today));
        // The list returns the newer sale first.
        Assert.Equal([second.Id, first.Id], list.Select(d => d.Id));
        Assert.Empty(await app.Run<SalesService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(Today.AddDays(-9), Today.AddDays(-1))));

        // the desktop cancels through InvoiceCorrectionService: by reversal while e-invoicing is off
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(first.Id, " ", Today, Key())));
        Assert.True((await app.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(first.Id, "فاتورة مكررة", Today, Key()))).ByReversal);
        var inv = await InvoiceAsync(app, first.Id);
        var j = await app.Run<JournalService, JournalView>(s => s.GetAsync(inv.JournalEntryId!.Value));
        var reversal = await JournalAsync(app, j.ReversedById!.Value);
        // The reversal entry mirrors the original: cash −287.5, revenue +250, VAT +37.5.
        Assert.Equal((-287.5m, 250m, 37.5m), (reversal(AccountRole.Cash), reversal(AccountRole.SalesRevenue), reversal(AccountRole.OutputVat)));
        Assert.NotNull((await app.Run<JournalService, JournalView>(s => s.GetAsync(inv.CostJournalEntryId!.Value))).ReversedById);
        // A: 10 − 2 − 3 + 2 back = 7; B: 10 − 1 + 1 back = 10; the second sale still holds 3 A.
        Assert.Equal((7m, 10m), (await QtyAsync(app, a), await QtyAsync(app, b)));
        Assert.Equal(DocumentStatus.Cancelled, (await app.Run<SalesService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(Today, Today))).Single(d => d.Id == first.Id).Status);
        // A second cancel, here through SalesService, is a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<SalesService>(s => s.CancelAsync(first.Id, "مرة أخرى")));

        // dual approval: refused, requested, approved by a manager, then cancelled by the requester
        var profile = await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync());
        // Saves the profile back with only the dual-approval flag changed; from here the same
        // cancel call needs an approved request.
        await app.Run<CompanyService>(s => s.SaveAsync(profile with { DualApprovalForSensitiveOperations = true }));
        Assert.True((await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync())).DualApprovalForSensitiveOperations);
        await Assert.ThrowsAsync<ApprovalRequiredException>(() => app.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(second.Id, "خطأ", Today, Key())));
        var request = await app.Run<ApprovalService, Guid>(s => s.RequestAsync("document.cancel", "sales_invoice", second.Id, "خطأ"));
        await app.Run<UserAdminService, Guid>(s => s.CreateUserAsync(new CreateUserCommand("manager1", "المدير", null, null, TestApp.Password, ["manager"])));
        // Session is shared by every scope, so signing in as the manager makes the following calls
        // run as that user.
        await app.LoginAsync(app.Company.TenantCode, "manager1", TestApp.Password);
        await app.Run<ApprovalService>(s => s.DecideAsync(request, true, "موافق"));
        // Switches back to the owner, who requested the cancellation, before cancelling.
        await app.LoginAsync(app.Company.TenantCode, "owner", TestApp.Password);
        await app.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(second.Id, "خطأ", Today, Key()));
        Assert.True((await InvoiceAsync(app, second.Id)).IsCancelled);
        // The approved cancel returns the 3 A of the second sale, restoring 10.
        Assert.Equal(10m, await QtyAsync(app, a));
    }

    [Fact]
    public async Task SalesReturn_partial_quantity_against_an_invoice()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        var sale = await PostAsync(app, Sale(app, SettlementType.Cash, null, (a, 4), (b, 2)));
        // The invoice is found by its number in lower case, and has no customer because it was a
        // simplified sale.
        var found = await app.Run<ReturnsService, InvoiceForReturn>(s => s.FindSalesInvoiceAsync(sale.Number.ToLowerInvariant()));
        Assert.Equal((sale.Id, 2, false), (found.Id, found.Lines.Count, found.HasCustomer));

        ReturnRequest Return(params ReturnLineRequest[] lines) => new(sale.Id, Today, SettlementType.Cash, lines, Key(), "تالف");
        Assert.Equal("return.exceeds", (await Assert.ThrowsAsync<DomainException>(() => app.Run<ReturnsService, DocumentPostResult>(s => s.CreateSalesReturnAsync(Return(new ReturnLineRequest(1, 5)))))).Code);
        var ret = await app.Run<ReturnsService, DocumentPostResult>(s => s.CreateSalesReturnAsync(Return(new ReturnLineRequest(1, 1), new ReturnLineRequest(2, 1))));
        // Returning 1 A and 1 B: 150 net + 22.5 VAT = 172.5.
        Assert.Equal(172.5m, ret.GrandTotal);
        var doc = await app.Run<IDocumentRepository, SalesReturn?>(r => r.GetSalesReturnAsync(app.Company.TenantId, ret.Id));
        var dr = await JournalAsync(app, doc!.JournalEntryId!.Value);
        // The return debits sales returns and VAT and credits cash, the reverse side of a sale.
        Assert.Equal((150m, 22.5m, -172.5m), (dr(AccountRole.SalesReturns), dr(AccountRole.OutputVat), dr(AccountRole.Cash)));
        dr = await JournalAsync(app, doc.CostJournalEntryId!.Value);
        Assert.Equal((90m, -90m), (dr(AccountRole.Inventory), dr(AccountRole.CostOfGoodsSold)));
        // The cost entry puts 60 + 30 = 90 back into inventory; A is 10 − 4 + 1 = 7 and B is 10 −
        // 2 + 1 = 9.
        Assert.Equal((7m, 9m), (await QtyAsync(app, a), await QtyAsync(app, b)));

        var after = await app.Run<ReturnsService, InvoiceForReturn>(s => s.GetSalesInvoiceAsync(sale.Id));
        Assert.Equal((1m, 3m, 172.5m), (after.Lines[0].Returned, after.Lines[0].Remaining, after.ReturnedTotal));
        Assert.Equal(ret.Id, Assert.Single(await app.Run<ReturnsService, IReadOnlyList<DocumentSummary>>(s => s.ListSalesReturnsAsync(Today, Today))).Id);
    }

    [Fact]
    public async Task InvoiceCorrection_debit_note_additional_sale_cancel_and_status()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, _) = await StockedAsync(app);
        var customer = await PartyAsync(app, PartyKind.Customer);
        var sale = await PostAsync(app, Sale(app, SettlementType.Credit, customer, (a, 2), (b, 2)));
        var status = await app.Run<InvoiceCorrectionService, CorrectionStatus>(s => s.GetStatusAsync(sale.Id));
        // Before any correction: two lines, notes not in use, original total 345.
        Assert.Equal((2, false, 345m), (status.Lines.Count, status.UsesNotes, status.OriginalTotal));

        // a quantity increase: 1 more A and 2 more B at the invoice's prices, issued from stock
        DebitNoteRequest Note(string reason) => new(sale.Id, Today, SettlementType.Credit,
            [new DebitNoteLineInput(1, 0, "", 1), new DebitNoteLineInput(2, 0, "", 2)], reason, Key(), Type: DebitNoteType.QuantityIncrease);
        // A blank reason is refused already at preview.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<InvoiceCorrectionService, DocumentPreview>(s => s.PreviewDebitNoteAsync(Note(" "))));
        var preview = await app.Run<InvoiceCorrectionService, DocumentPreview>(s => s.PreviewDebitNoteAsync(Note("كمية إضافية")));
        // 1 A and 2 B at invoice prices: 200 net, 30 VAT, 230, and the preview reports that stock
        // moves.
        Assert.Equal((200m, 30m, 230m, true, true), (preview.TotalNet, preview.TotalTax, preview.GrandTotal, preview.MovesStock, preview.CanIssue));
        var note = await app.Run<InvoiceCorrectionService, DocumentPostResult>(s => s.CreateDebitNoteAsync(Note("كمية إضافية")));
        var dn = await app.Run<IDocumentRepository, SalesDebitNote?>(r => r.GetSalesDebitNoteAsync(app.Company.TenantId, note.Id));
        var dr = await JournalAsync(app, dn!.JournalEntryId!.Value);
        Assert.Equal((230m, -200m, -30m), (dr(AccountRole.AccountsReceivable), dr(AccountRole.SalesRevenue), dr(AccountRole.OutputVat)));
        dr = await JournalAsync(app, dn.CostJournalEntryId!.Value);
        // The issued quantities cost 60 + 2×30 = 120, and that cost entry carries the debit-note
        // source.
        Assert.Equal((120m, -120m), (dr(AccountRole.CostOfGoodsSold), dr(AccountRole.Inventory)));
        Assert.Equal(JournalSource.SalesDebitNote, (await app.Run<JournalService, JournalView>(s => s.GetAsync(dn.CostJournalEntryId.Value))).Source);
        Assert.Equal((7m, 6m), (await QtyAsync(app, a), await QtyAsync(app, b)));
        var card = (await app.Run<InventoryService, IReadOnlyList<ItemCardLine>>(s => s.GetItemCardAsync(b, app.Company.WarehouseId, Today))).Last();
        // The debit note's B issue appears on the item card as a sale issue of 2.
        Assert.Equal((StockMovementType.SaleIssue, 2m), (card.Type, card.QuantityOut));

        var extra = new AdditionalSaleRequest(sale.Id, Today, SettlementType.Cash, [new(1, 1), new(2, 3)], Key());
        var sp = await app.Run<InvoiceCorrectionService, DocumentPreview>(s => s.PreviewAdditionalSaleAsync(extra));
        // 1 A and 3 B: 250 net + 37.5 = 287.5.
        Assert.Equal((287.5m, true), (sp.GrandTotal, sp.MovesStock));
        var added = await app.Run<InvoiceCorrectionService, DocumentPostResult>(s => s.CreateAdditionalSaleAsync(extra));
        Assert.Equal((6m, 3m), (await QtyAsync(app, a), await QtyAsync(app, b)));
        Assert.Equal(-37.5m, (await JournalAsync(app, (await InvoiceAsync(app, added.Id)).JournalEntryId!.Value))(AccountRole.OutputVat));

        status = await app.Run<InvoiceCorrectionService, CorrectionStatus>(s => s.GetStatusAsync(sale.Id));
        Assert.Equal((230m, 575m, 4m), (status.DebitedTotal, status.CurrentTotal, status.Lines[1].RemainingQuantity));
        // Only the debit note is listed as related; the additional sale is not.
        Assert.Equal(note.Id, Assert.Single(status.Related).Id);

        Assert.True((await app.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(added.Id, "بيع خاطئ", Today, Key()))).ByReversal);
        Assert.True((await app.Run<InvoiceCorrectionService, CorrectionStatus>(s => s.GetStatusAsync(added.Id))).IsCancelled);
        // Cancelling the additional sale by reversal restores A to 7 and B to 6, the levels before
        // it.
        Assert.Equal((7m, 6m), (await QtyAsync(app, a), await QtyAsync(app, b)));
    }

    [Fact]
    public async Task PrintData_for_sales_purchase_return_debit_note_quotation_and_order()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, purchase) = await StockedAsync(app);
        var customer = await PartyAsync(app, PartyKind.Customer);
        var sale = await PostAsync(app, Sale(app, SettlementType.Credit, customer, (a, 2), (b, 1)));
        var ret = await app.Run<ReturnsService, DocumentPostResult>(s => s.CreateSalesReturnAsync(new(sale.Id, Today, SettlementType.Credit, [new(2, 1)], Key())));
        var note = await app.Run<InvoiceCorrectionService, DocumentPostResult>(s => s.CreateDebitNoteAsync(
            new(sale.Id, Today, SettlementType.Credit, [new DebitNoteLineInput(1, 20m, "أجور توصيل")], "أجور", Key(), Type: DebitNoteType.AdditionalCharges)));
        List<DocumentLineRequest> lines = [Line(a, 1), Line(b, 2)];
        var q = await app.Run<QuotationService, DocumentPostResult>(s => s.SaveAsync(null, new QuotationRequest(Today, Today.AddDays(7), customer, null, lines, Key())));
        var so = await app.Run<OrderService, DocumentPostResult>(s => s.SaveAsync(null, new OrderRequest(OrderKind.Sales, Today, null, customer, null, lines, Key())));

        // Each row holds the expected grand total, VAT and whether a QR payload is present; only
        // sales, returns and debit notes carry one.
        var models = new (InvoicePrintModel M, decimal Total, decimal Vat, bool Qr)[]
        {
            (await app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesAsync(sale.Id)), 287.5m, 37.5m, true),
            (await app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetPurchaseAsync(purchase)), 1035m, 135m, false),
            (await app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesReturnAsync(ret.Id)), 57.5m, 7.5m, true),
            (await app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesDebitNoteAsync(note.Id)), 23m, 3m, true),
            (await app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetQuotationAsync(q.Id)), 230m, 30m, false),
            (await app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetOrderAsync(OrderKind.Sales, so.Id)), 230m, 30m, false),
        };
        foreach (var (m, total, vat, qr) in models)
        {
            // Net is derived as total minus VAT, e.g. 287.5 − 37.5 = 250, and the line taxes must
            // add up to the total VAT.
            Assert.Equal((total, vat, total - vat), (m.GrandTotal, m.TotalTax, m.TotalNet));
            Assert.Equal(m.TotalTax, m.Lines.Sum(l => l.Tax));
            Assert.False(string.IsNullOrWhiteSpace(m.Seller.Name));
            Assert.Equal(qr, m.QrPayload is not null);
            if (!qr) continue;
            var tlv = ZatcaQr.Decode(m.QrPayload!);
            // In the ZATCA TLV layout, tag 2 is the seller VAT number set up by TestApp, tag 4 the
            // total and tag 5 the VAT, both as invariant "0.00" strings such as 287.50.
            Assert.Equal(("300000000000003", total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), vat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)), (tlv[2], tlv[4], tlv[5]));
        }
        Assert.Equal("فاتورة ضريبية", models[0].M.TitleAr);
        // The buyer name is the customer's saved name, and the first customer's suggested code
        // here is C0001.
        Assert.Equal("طرف C0001", models[0].M.Buyer.Name);
        // An unknown invoice id raises NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => app.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesAsync(Guid.NewGuid())));
    }
}
