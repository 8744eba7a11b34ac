/*
 * Runs the accounting services end to end against a new TestApp for each test, whose first fiscal
 * year begins on January 1 of last year. The helpers map account codes to ids, read back posted
 * entries of one source, and check that each entry balances in base before returning an account's
 * net. SeedAsync posts one fixed set of documents: a purchase, a sale, a return, a receipt, a
 * payment and a rent entry. The trial balance, statement, aging, VAT and home-figure tests derive
 * their expected numbers from those documents. Changing any seed quantity, price or date shifts
 * those numbers.
 */
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Application.Tax;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Fiscal;

namespace Ralrotix.Tests;

/// <summary>Accounting and reports through the shared registration, as the desktop view models call them.</summary>
public class AccountingJobTests
{
    /// <summary>Last year, the company's first fiscal year: every date below is past, whatever today is.</summary>
    private static readonly int Y = Today.Year - 1;
    private static DateOnly D(int m, int d) => new(Y, m, d);
    /// <summary>
    /// The first fiscal year starts on January 1 of year Y, so every D(m, d) date falls inside it.
    /// </summary>
    private static Task<TestApp> NewAppAsync() => TestApp.NewAsync(fiscalStart: D(1, 1));

    /// <summary>
    /// ToDictionary throws if two accounts share a code. The map is a snapshot, so tests that need
    /// accounts created later must read it again.
    /// </summary>
    private static async Task<Dictionary<string, Guid>> CodesAsync(TestApp app) =>
        (await app.Run<AccountService, IReadOnlyList<AccountView>>(s => s.ListAsync())).ToDictionary(a => a.Code, a => a.Id);

    /// <summary>The posted entries of one source, read back as the journal screen does.</summary>
    private static async Task<List<JournalView>> EntriesAsync(TestApp app, JournalSource source)
    {
        // Reads only year Y. The Posted filter leaves out drafts and also entries whose status has
        // become Reversed.
        var list = await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(D(1, 1), D(12, 31)));
        var views = new List<JournalView>();
        foreach (var e in list.Where(e => e.Source == source && e.Status == JournalStatus.Posted))
            views.Add(await app.Run<JournalService, JournalView>(s => s.GetAsync(e.Id)));
        return views;
    }

    /// <summary>Debits = credits; returns the net (debit − credit) on the account.</summary>
    private static decimal Net(JournalView e, Guid account)
    {
        // The balance is asserted in base amounts, so an unbalanced entry fails the test here. A
        // positive net means a debit balance.
        Assert.Equal(e.Lines.Sum(l => l.DebitBase), e.Lines.Sum(l => l.CreditBase));
        return e.Lines.Where(l => l.AccountId == account).Sum(l => l.DebitBase - l.CreditBase);
    }

    /// <summary>
    /// The same date is used as both the document date and the posting date.
    /// </summary>
    private static JournalInput Entry(DateOnly date, string text, params JournalLineInput[] lines) => new(date, date, text, lines);

    private sealed record Seed(Guid Customer, Guid Supplier, Guid Standard, Guid Zero, Guid Sale, Dictionary<string, Guid> Codes);

    /// <summary>A supplier and a customer, a standard-rated and a zero-rated product, a credit purchase, a credit sale,
    /// a sales return, a receipt and a payment voucher, a manual rent entry.</summary>
    private static async Task<Seed> SeedAsync(TestApp app)
    {
        // One address is reused for every party the tests create.
        var address = new AddressInput("1234", "طريق الملك فهد", "العليا", "الرياض", "12211", "5678");
        var customer = await app.Run<PartyService, Guid>(s => s.SaveAsync(PartyKind.Customer, null,
            new PartyInput("C0001", "عميل الاختبار", null, null, null, null, null, address, 30, null)));
        var supplier = await app.Run<PartyService, Guid>(s => s.SaveAsync(PartyKind.Supplier, null,
            new PartyInput("S0001", "مورد الاختبار", null, "300000000000003", null, null, null, address, 30, null)));
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0].Id;
        var taxes = await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync());
        // Each product is a stock item priced 100 with the first listed unit. Single throws if the
        // tax code does not exist.
        Task<Guid> Product(string code, string tax) => app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null,
            new ProductInput(code, "صنف " + code, null, ProductType.Stock, null, unit, 100m, null, false,
                taxes.Single(t => t.Code == tax).Id, null, null, [])));
        var standard = await Product("P1", "S15");
        var zero = await Product("P2", "Z-MED");

        // On 3/1, buys 10 P1 at 50 and 10 P2 at 20 on credit. Later tests read this as 10 × 57.5 +
        // 200 = 775 owed to the supplier.
        await app.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(new PurchaseInvoiceRequest(
            D(3, 1), supplier, "SUP-1", SettlementType.Credit, app.Company.WarehouseId,
            [new(standard, 10, 50m), new(zero, 10, 20m)], Key())));
        // On 3/10, sells 4 P1 at 100 and 2 P2 at 40 on credit. With VAT this gives 4 × 115 + 2 ×
        // 40 = 540 receivable.
        var sale = await app.Run<SalesService, DocumentPostResult>(s => s.CreateAndPostAsync(new SalesInvoiceRequest(
            SalesInvoiceKind.Simplified, D(3, 10), customer, SettlementType.Credit, app.Company.WarehouseId,
            [new(standard, 4, 100m), new(zero, 2, 40m)], Key())));
        // Returns one unit from the sale's first line, taking 115 off the receivable and leaving a
        // net of 3 P1 sold.
        await app.Run<ReturnsService, DocumentPostResult>(s => s.CreateSalesReturnAsync(new ReturnRequest(
            sale.Id, D(3, 12), SettlementType.Credit, [new(1, 1)], Key(), "تالف")));
        // Receives 100 in cash on 3/20, then pays 300 to the supplier on 3/21.
        await app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(new VoucherRequest(
            VoucherDirection.Receipt, D(3, 20), SettlementType.Cash, VoucherTarget.Customer, customer, null, 100m, "دفعة", Key())));
        await app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(new VoucherRequest(
            VoucherDirection.Payment, D(3, 21), SettlementType.Cash, VoucherTarget.Supplier, supplier, null, 300m, "سداد", Key())));
        var codes = await CodesAsync(app);
        // Rent of 250 on 3/25 is the latest posting in the seed, which HomeFigures expects at the
        // top of the journal list.
        await app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(Entry(D(3, 25), "إيجار مارس",
            new(codes["53"], 250m, 0), new(codes["110101"], 0, 250m)) with { IdempotencyKey = Key() }));
        return new Seed(customer, supplier, standard, zero, sale.Id, codes);
    }

    [Fact]
    public async Task ChartOfAccounts_SubAccount_Rename_Deactivate()
    {
        await using var app = await NewAppAsync();
        var id = await app.Run<AccountService, Guid>(s => s.CreateAsync(new("110103", "صندوق الفرع", "Branch cash", "1101", null, true)));
        await app.Run<AccountService, Guid>(s => s.CreateAsync(new("110104", "صندوق المعرض", "Showroom cash", "1101", null, true)));
        // Reusing code 110103 is rejected as a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<AccountService, Guid>(s => s.CreateAsync(new("110103", "مكرر", "Dup", "1101", null, true))));
        await app.Run<AccountService>(s => s.RenameAsync(id, "صندوق فرع جدة", "Jeddah cash"));
        var parent = (await CodesAsync(app))["1101"];
        // Deactivating the parent 1101 is rejected, while the new leaf account below is
        // deactivated.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<AccountService>(s => s.DeactivateAsync(parent)));
        await app.Run<AccountService>(s => s.DeactivateAsync(id));

        var list = await app.Run<AccountService, IReadOnlyList<AccountView>>(s => s.ListAsync());
        var a = list.Single(x => x.Code == "110103");
        // The account keeps its new Arabic name, is typed Asset at level 4, and is now inactive.
        Assert.Equal(("صندوق فرع جدة", AccountType.Asset, 4, false), (a.NameAr, a.Type, a.Level, a.IsActive));
        Assert.Equal(list.Single(x => x.Code == "1101").Id, a.ParentId);
        // a deactivated account takes no more postings
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(
            Entry(D(2, 1), "تجربة", new(id, 10m, 0), new(list.Single(x => x.Code == "31").Id, 0, 10m)) with { IdempotencyKey = Key() })));
    }

    [Fact]
    public async Task Journal_Draft_Update_Post_Reverse()
    {
        await using var app = await NewAppAsync();
        var c = await CodesAsync(app);
        // Debits total 900 against credits of 800. Creating the draft does not balance-check it.
        var id = await app.Run<JournalService, Guid>(s => s.CreateDraftAsync(Entry(D(2, 5), "مصروفات فبراير",
            new(c["53"], 800m, 0), new(c["54"], 100m, 0), new(c["110101"], 0, 800m))));
        // an unbalanced draft does not post, and a draft keeps its period from closing
        var feb = (await app.Run<FiscalService, IReadOnlyList<FiscalYearView>>(s => s.ListAsync()))[0].Periods.Single(p => p.Number == 2).Id;
        // The open draft dated February blocks closing that period.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FiscalService>(s => s.ClosePeriodAsync(feb)));
        // Posting runs the domain validation, which throws on the 900 against 800 totals.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<JournalService, PostResult>(s => s.PostAsync(id)));
        // an edit to another currency takes its rate, and the base amounts follow it
        await app.Run<JournalService>(s => s.UpdateDraftAsync(id, Entry(D(2, 5), "مصروفات فبراير",
            new(c["53"], 800m, 0), new(c["110101"], 0, 800m)) with { CurrencyCode = "USD", ExchangeRate = 3.75m }));
        // 800 at 3.75 gives 3000 in base on account 53.
        var usd = await app.Run<JournalService, JournalView>(s => s.GetAsync(id));
        Assert.Equal(("USD", 3.75m, 3000m), (usd.CurrencyCode, usd.ExchangeRate, Net(usd, c["53"])));
        await app.Run<JournalService>(s => s.UpdateDraftAsync(id, Entry(D(2, 6), "مصروفات فبراير",
            new(c["53"], 800m, 0), new(c["54"], 200m, 0), new(c["110101"], 0, 1000m))));
        var posted = await app.Run<JournalService, PostResult>(s => s.PostAsync(id));
        var entry = await app.Run<JournalService, JournalView>(s => s.GetAsync(id));
        // The three balanced lines post at 1000, and the entry carries the number that PostAsync
        // returned.
        Assert.Equal((JournalStatus.Posted, posted.Number, 3, 1000m), (entry.Status, entry.Number, entry.Lines.Count, entry.TotalDebit));
        Assert.Equal(-1000m, Net(entry, c["110101"]));

        // Reversal dated 2/7. Swapped sides turn the cash account's −1000 into +1000 and account
        // 53's 800 debit into −800.
        var rev = await app.Run<JournalService, PostResult>(s => s.ReverseAsync(id, D(2, 7), "خطأ في المبلغ"));
        var reversal = await app.Run<JournalService, JournalView>(s => s.GetAsync(rev.EntryId));
        Assert.Equal(1000m, Net(reversal, c["110101"]));
        Assert.Equal(-800m, Net(reversal, c["53"]));
        Assert.Equal(id, reversal.ReversalOfId);
        var list = await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(D(2, 1), D(2, 28)));
        // The original now shows Reversed and points to the reversal through ReversedById.
        Assert.Equal(JournalStatus.Reversed, list.Single(e => e.Id == id).Status);
        Assert.Equal(rev.EntryId, list.Single(e => e.Id == id).ReversedById);
    }

    [Fact]
    public async Task FixedAssets_Register_Depreciate_Cancel_Dispose()
    {
        await using var app = await NewAppAsync();
        var c = await CodesAsync(app);
        var cats = await app.Run<AssetService, IReadOnlyList<AssetCategoryView>>(s => s.ListCategoriesAsync());
        var address = new AddressInput("1234", "طريق الملك فهد", "العليا", "الرياض", "12211", "5678");
        var supplier = await app.Run<PartyService, Guid>(s => s.SaveAsync(PartyKind.Supplier, null,
            new PartyInput("S0001", "مورد الأثاث", null, null, null, null, null, address, 30, null)));
        // Every asset is acquired on 1/15 with a residual of 0 and its category's default life.
        // VAT is passed as 15% of cost.
        AssetInput Input(int cat, string name, decimal cost, AssetFunding funding) => new(name, cats[cat].Name, null, null,
            cats[cat].AssetAccountId!.Value, cats[cat].AccumulatedAccountId!.Value, cats[cat].ExpenseAccountId!.Value,
            D(1, 15), null, cost, 0m, cats[cat].DefaultLifeMonths, funding, c["110101"], supplier, cost * 0.15m);

        // Registration with opening accumulated depreciation is rejected for this Treasury-funded
        // input.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<AssetService, DocumentPostResult>(s =>
            s.RegisterAsync(Input(1, "حاسب", 4800m, AssetFunding.Treasury) with { OpeningAccumulated = 100m, OpeningThrough = D(1, 31) })));
        var pc = await app.Run<AssetService, DocumentPostResult>(s => s.RegisterAsync(Input(1, "حاسب", 4800m, AssetFunding.Treasury)));
        var desk = await app.Run<AssetService, DocumentPostResult>(s => s.RegisterAsync(Input(0, "مكاتب", 12000m, AssetFunding.Supplier)));
        var buys = await EntriesAsync(app, JournalSource.PurchaseInvoice);
        // The computer: 4800 + 720 VAT = 5520 out of 110101. The desks: 12000 + 1800 = 13800 on
        // 2101. 1104 collects 720 + 1800 = 2520.
        Assert.Equal(-5520m, buys.Sum(e => Net(e, c["110101"])));
        Assert.Equal(-13800m, buys.Sum(e => Net(e, c["2101"])));
        Assert.Equal(2520m, buys.Sum(e => Net(e, c["1104"])));

        var schedule = await app.Run<AssetService, IReadOnlyList<ScheduleRow>>(s => s.ScheduleAsync(pc.Id));
        // 4800 / 48 = 100 a month, ending at a book value of 0.
        Assert.Equal((48, 100m, 0m), (schedule.Count, schedule[0].Amount, schedule[^1].BookValue));
        var preview = await app.Run<AssetService, IReadOnlyList<DepreciationPreviewLine>>(s => s.PreviewAsync(D(3, 31)));
        // Each asset shows three months to 3/31. For the computer that is 3 × 100.
        Assert.Equal([300m, 300m], preview.Select(p => p.Amount).Order());

        var run = await app.Run<AssetService, DocumentPostResult>(s => s.RunAsync(D(3, 31)));
        Assert.Equal(600m, run.GrandTotal);
        var runs = await app.Run<AssetService, IReadOnlyList<DepreciationRunView>>(s => s.ListRunsAsync());
        Assert.True(runs.Single().CanCancel);
        // Cancelling the only run sets every asset's accumulated depreciation back to 0.
        await app.Run<AssetService>(s => s.CancelLastRunAsync(run.Id));
        Assert.All(await app.Run<AssetService, IReadOnlyList<AssetView>>(s => s.ListAsync()), a => Assert.Equal(0m, a.Accumulated));
        // the month must be depreciated before disposal
        await Assert.ThrowsAsync<DomainException>(() => app.Run<AssetService, DocumentPostResult>(s =>
            s.DisposeAsync(new AssetDisposalRequest(pc.Id, D(3, 31), 5000m, 750m, c["110101"], "بيع"))));
        // Runs again, so March is depreciated before the disposals.
        await app.Run<AssetService, DocumentPostResult>(s => s.RunAsync(D(3, 31)));
        var dep = await EntriesAsync(app, JournalSource.Depreciation);
        // Depreciation expense on 55 totals 600. Account 120202 carries one asset's 300.
        Assert.Equal(600m, dep.Sum(e => Net(e, c["55"])));
        Assert.Equal(-300m, dep.Sum(e => Net(e, c["120202"])));

        // Computer book value 4800 − 300 = 4500, sold for 5000, gives 500. Desks book value 12000
        // − 300 = 11700, with nothing received, gives −11700.
        var gain = await app.Run<AssetService, DocumentPostResult>(s => s.DisposeAsync(new AssetDisposalRequest(pc.Id, D(3, 31), 5000m, 750m, c["110101"], "بيع")));
        var loss = await app.Run<AssetService, DocumentPostResult>(s => s.DisposeAsync(new AssetDisposalRequest(desk.Id, D(3, 31), 0m, 0m, null, "تلف")));
        Assert.Equal((500m, -11700m), (gain.GrandTotal, loss.GrandTotal));
        var gl = (await CodesAsync(app))["4503"];
        var all = await EntriesAsync(app, JournalSource.PurchaseInvoice);
        // Account 4503 nets 11700 − 500 = 11200. Account 2102 takes the 750 VAT on the sale. The
        // test reads the disposals under the PurchaseInvoice source.
        Assert.Equal(11200m, all.Sum(e => Net(e, gl)));
        Assert.Equal(-750m, all.Sum(e => Net(e, c["2102"])));
        Assert.Equal(0m, all.Sum(e => Net(e, c["120102"])) + all.Sum(e => Net(e, c["120101"])));

        // an asset already in the books, bought before the first fiscal year, is numbered for the day it is registered
        await app.Run<FiscalService, Guid>(s => s.CreateYearAsync(D(1, 1).AddYears(1)));
        // Acquired two years before the first fiscal year and funded as AlreadyRecorded. The next
        // year was created just above.
        var old = await app.Run<AssetService, DocumentPostResult>(s => s.RegisterAsync(Input(2, "سيارة", 60000m, AssetFunding.AlreadyRecorded) with { AcquisitionDate = D(6, 1).AddYears(-2) }));
        Assert.Equal(D(6, 1).AddYears(-2), (await app.Run<AssetService, IReadOnlyList<AssetView>>(s => s.ListAsync())).Single(a => a.Id == old.Id).AcquisitionDate);
    }

    [Fact]
    public async Task OpeningBalances_Import()
    {
        await using var app = await NewAppAsync();
        var c = await CodesAsync(app);
        var key = Key();
        // Debits of 15000 against credits of 12000.
        OpeningBalanceLine[] lines = [new("110101", 10000m, 0), new("110102", 5000m, 0), new("31", 0, 12000m)];
        // One unknown code, 999, rejects the whole import.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<OpeningBalanceService, OpeningBalanceResult>(s =>
            s.ImportAsync(D(1, 1), [.. lines, new("999", 1m, 0)], Key())));
        var r = await app.Run<OpeningBalanceService, OpeningBalanceResult>(s => s.ImportAsync(D(1, 1), lines, key));
        // The 3000 gap is posted to account 35 as a credit, shown as −3000 below.
        Assert.Equal((3000m, false), (r.BalancingDifference, r.AlreadyExisted));
        // The same key returns AlreadyExisted, and Single below confirms that no second entry was
        // posted.
        Assert.True((await app.Run<OpeningBalanceService, OpeningBalanceResult>(s => s.ImportAsync(D(1, 1), lines, key))).AlreadyExisted);
        var e = (await EntriesAsync(app, JournalSource.OpeningBalance)).Single();
        Assert.Equal((10000m, -12000m, -3000m), (Net(e, c["110101"]), Net(e, c["31"]), Net(e, c["35"])));
    }

    [Fact]
    public async Task Fiscal_NextYear_ClosePeriod_Reopen_YearEndClose()
    {
        await using var app = await NewAppAsync();
        var c = await CodesAsync(app);
        await app.Run<FiscalService, Guid>(s => s.CreateYearAsync(D(1, 1).AddYears(1)));
        // A year starting 6/1 of year Y overlaps the existing one.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<FiscalService, Guid>(s => s.CreateYearAsync(D(6, 1))));
        var years = await app.Run<FiscalService, IReadOnlyList<FiscalYearView>>(s => s.ListAsync());
        Assert.Equal([12, 12], years.Select(y => y.Periods.Count));
        var feb = years[0].Periods.Single(p => p.Number == 2).Id;

        await app.Run<FiscalService>(s => s.ClosePeriodAsync(feb));
        var rent = Entry(D(2, 10), "إيجار", new(c["53"], 400m, 0), new(c["110101"], 0, 400m));
        // Posting into the closed February is rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(rent with { IdempotencyKey = Key() })));
        // A blank reason does not reopen the period.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FiscalService>(s => s.ReopenPeriodAsync(feb, " ")));
        await app.Run<FiscalService>(s => s.ReopenPeriodAsync(feb, "تصحيح"));
        await app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(rent with { IdempotencyKey = Key() }));
        // Revenue of 1000 on account 42 in April, against February's rent of 400.
        await app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(Entry(D(4, 1), "خدمة",
            new(c["110101"], 1000m, 0), new(c["42"], 0, 1000m)) with { IdempotencyKey = Key() }));

        var preview = await app.Run<YearEndClosingService, YearClosePreview>(s => s.PreviewAsync(years[0].Id));
        // 1000 − 400 = 600, with nothing blocking the close.
        Assert.Equal((1000m, 400m, 600m, 0), (preview.TotalRevenue, preview.TotalExpenses, preview.NetProfit, preview.Blockers.Count));
        var closed = await app.Run<YearEndClosingService, YearCloseResult>(s => s.CloseAsync(years[0].Id));
        Assert.Equal(600m, closed.NetProfit);
        var e = (await EntriesAsync(app, JournalSource.YearEndClosing)).Single();
        // The closing entry debits revenue 1000, credits expense 400, and credits the 600 profit
        // to account 34.
        Assert.Equal((-600m, 1000m, -400m), (Net(e, c["34"]), Net(e, c["42"]), Net(e, c["53"])));
        years = await app.Run<FiscalService, IReadOnlyList<FiscalYearView>>(s => s.ListAsync());
        Assert.Equal(FiscalStatus.Closed, years[0].Status);
        Assert.All(years[0].Periods, p => Assert.Equal(FiscalStatus.Closed, p.Status));
        // Once the year is closed, its periods cannot be reopened.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FiscalService>(s => s.ReopenPeriodAsync(feb, "تصحيح")));
    }

    [Fact]
    public async Task FinancialStatements_AgreeWithPostings()
    {
        await using var app = await NewAppAsync();
        var seed = await SeedAsync(app);
        // a zakat account beside an ordinary expense in one group of the chart
        await app.Run<AccountService, Guid>(s => s.CreateAsync(new("560", "مصروفات الفروع", "Branch expenses", "5", null, false)));
        var branchRent = await app.Run<AccountService, Guid>(s => s.CreateAsync(new("56001", "إيجار الفرع", "Branch rent", "560", null, true)));
        var branchZakat = await app.Run<AccountService, Guid>(s => s.CreateAsync(new("56002", "زكاة الفرع", "Branch zakat", "560", null, true)));
        await app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(Entry(D(4, 1), "مصروفات الفرع",
            new(branchRent, 100m, 0), new(branchZakat, 40m, 0), new(seed.Codes["110101"], 0, 140m)) with { IdempotencyKey = Key() }));
        var tb = await app.Run<LedgerQueryService, TrialBalance>(s => s.GetTrialBalanceAsync(D(1, 1), D(12, 31)));
        decimal Bal(Func<TrialBalanceRow, bool> f) => tb.Rows.Where(f).Sum(r => r.ClosingDebit - r.ClosingCredit);
        // Revenue carries credit balances, which are negative in debit − credit, so the sign is
        // flipped to give profit.
        var profit = -Bal(r => r.Type is AccountType.Revenue or AccountType.Expense);
        // Sums every account whose code starts with 1101, which the test treats as cash.
        var cash = Bal(r => r.Code.StartsWith("1101"));

        // The comparative year has no postings, so the comparative profit is 0.
        var inc = await app.Run<FinancialStatementsService, FinancialStatement>(s => s.IncomeStatementAsync(D(1, 1), D(12, 31), D(1, 1).AddYears(-1), D(12, 31).AddYears(-1)));
        Assert.True(inc.IsValid, inc.Check);
        Assert.Equal((profit, 0m), (inc.Lines[^1].Amount, inc.Lines[^1].Comparative));
        Assert.Equal(40m, inc.Lines.Single(l => l.Label == "إجمالي الزكاة").Amount);
        var bs = await app.Run<FinancialStatementsService, FinancialStatement>(s => s.BalanceSheetAsync(D(12, 31), D(2, 28)));
        Assert.True(bs.IsValid, bs.Check);
        Assert.Equal(Bal(r => r.Type == AccountType.Asset), bs.Lines.Single(l => l.Label == "إجمالي الأصول").Amount);
        Assert.Equal(profit, bs.Lines.Single(l => l.Label == "صافي ربح (خسارة) السنة الحالية").Amount);
        // No cash moves before the 3/20 receipt, so the 3/1 to 12/31 movement equals the closing
        // cash balance.
        var cf = await app.Run<FinancialStatementsService, FinancialStatement>(s => s.CashFlowAsync(D(3, 1), D(12, 31), D(1, 1), D(2, 28)));
        Assert.True(cf.IsValid, cf.Check);
        Assert.Equal(cash, cf.Lines[^1].Amount);
        decimal Cf(string label) => cf.Lines.Single(l => l.Label == label).Amount!.Value;
        // trade payables and output VAT are working capital: the credit purchase and sales finance nothing
        Assert.Equal((cash, 0m), (Cf("صافي النقد من الأنشطة التشغيلية"), Cf("صافي النقد من الأنشطة التمويلية")));
        // A range whose start is after its end is rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FinancialStatementsService, FinancialStatement>(s => s.CashFlowAsync(D(12, 31), D(1, 1))));

        // after the year-end close, the closed year's statements read as before it
        var year = (await app.Run<FiscalService, IReadOnlyList<FiscalYearView>>(s => s.ListAsync()))[0].Id;
        // Closing the year must not change the closed year's income statement or cash flow, as
        // checked below.
        await app.Run<YearEndClosingService, YearCloseResult>(s => s.CloseAsync(year));
        inc = await app.Run<FinancialStatementsService, FinancialStatement>(s => s.IncomeStatementAsync(D(1, 1), D(12, 31)));
        Assert.True(inc.IsValid, inc.Check);
        Assert.Equal(profit, inc.Lines[^1].Amount);
        cf = await app.Run<FinancialStatementsService, FinancialStatement>(s => s.CashFlowAsync(D(3, 1), D(12, 31)));
        Assert.Equal((profit, cash, 0m), (Cf("صافي الربح (الخسارة)"), Cf("صافي النقد من الأنشطة التشغيلية"), Cf("صافي النقد من الأنشطة التمويلية")));
    }

    [Fact]
    public async Task VatReturn_BoxesFromDocuments_AgreeWithLedger()
    {
        await using var app = await NewAppAsync();
        await SeedAsync(app);
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0].Id;
        var taxes = await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync());
        var lines = new List<DocumentLineRequest>();
        // Three services at 70, 30 and 10, one each, sold for cash with no customer on 4/2.
        foreach (var (tax, price) in new[] { ("Z-EXP", 70m), ("E-FIN", 30m), ("O", 10m) })
            lines.Add(new(await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput("X" + tax, "خدمة " + tax, null,
                ProductType.Service, null, unit, price, null, false, taxes.Single(t => t.Code == tax).Id, null, null, []))), 1, price));
        await app.Run<SalesService, DocumentPostResult>(s => s.CreateAndPostAsync(new SalesInvoiceRequest(
            SalesInvoiceKind.Simplified, D(4, 2), null, SettlementType.Cash, app.Company.WarehouseId, lines, Key())));
        var r = await app.Run<VatReturnService, VatReturnReport>(s => s.BuildAsync(D(1, 1), D(12, 31), new VatManualInput(PriorCorrections: 20m, CarriedForwardCredit: 5m)));
        VatBox B(int n) => r.Boxes.Single(b => b.Number == n);
        Assert.Equal((300m, 45m), (B(1).Amount, B(1).Vat));       // 4×100 sold, 1 returned
        Assert.Equal((80m, 0m), (B(3).Amount, B(3).Vat));         // zero-rated medicine
        // The purchase: 10 × 50 = 500 standard-rated, with 75 VAT.
        Assert.Equal((500m, 75m), (B(7).Amount, B(7).Vat));
        // The zero-rated purchase: 10 × 20 = 200.
        Assert.Equal(200m, B(10).Amount);
        Assert.Equal((70m, 30m, 10m), (B(4).Amount, B(5).Amount, r.OutOfScopeSales));
        // Box 6 = 300 + 80 + 70 + 30 = 480. Box 12 = 500 + 200 = 700.
        Assert.Equal((480m, 700m), (B(6).Amount, B(12).Amount));
        Assert.Equal(45m - 75m, B(13).Vat);
        Assert.Equal(B(13).Vat + B(14).Vat - B(15).Vat, B(16).Vat);
        // −30 + 20 prior corrections − 5 carried forward = −15.
        Assert.Equal(-15m, r.NetDue);
        Assert.True(r.LedgerMatches, $"{r.LedgerOutputVat}/{r.ReturnOutputVat} {r.LedgerInputVat}/{r.ReturnInputVat}");
        // Five detail rows fall in boxes 1 to 5.
        Assert.Equal(5, r.Details.Count(d => d.Box <= 5));

        // an asset bought and sold: its VAT is on no box, so the ledger check lists both entries with their VAT
        var cat = (await app.Run<AssetService, IReadOnlyList<AssetCategoryView>>(s => s.ListCategoriesAsync()))[1];
        var cash = (await CodesAsync(app))["110101"];
        // A 4000 asset with 600 VAT, bought from treasury on 5/1.
        var pc = await app.Run<AssetService, DocumentPostResult>(s => s.RegisterAsync(new AssetInput("حاسب", cat.Name, null, null,
            cat.AssetAccountId!.Value, cat.AccumulatedAccountId!.Value, cat.ExpenseAccountId!.Value, D(5, 1), D(6, 1), 4000m, 0m, 48,
            AssetFunding.Treasury, cash, null, 600m)));
        // Sold on 5/20 for 3000 with 450 VAT.
        await app.Run<AssetService, DocumentPostResult>(s => s.DisposeAsync(new AssetDisposalRequest(pc.Id, D(5, 20), 3000m, 450m, cash, "بيع")));
        r = await app.Run<VatReturnService, VatReturnReport>(s => s.BuildAsync(D(1, 1), D(12, 31)));
        // Sorted by date: the purchase's input VAT of 600 first, then the sale's output VAT of
        // 450.
        Assert.Equal([(0m, 600m), (450m, 0m)], r.OtherEntries.OrderBy(e => e.Date).Select(e => (e.OutputVat, e.InputVat)));
    }

    [Fact]
    public async Task TrialBalance()
    {
        await using var app = await NewAppAsync();
        await SeedAsync(app);
        // Starting on 3/11 puts the 3/10 sale into the opening figures.
        var tb = await app.Run<LedgerQueryService, TrialBalance>(s => s.GetTrialBalanceAsync(D(3, 11), D(12, 31)));
        Assert.True(tb.IsBalanced);
        var ar = tb.Rows.Single(r => r.Code == "110201");
        Assert.Equal((540m, 0m), (ar.OpeningDebit, ar.PeriodDebit));      // 4×115 + 2×40 sold on 3/10
        Assert.Equal((215m, 325m), (ar.PeriodCredit, ar.ClosingDebit));     // return 115 + receipt 100
        // 10 × 57.5 + 200 = 775 owed, less the 300 payment, gives −475.
        Assert.Equal(-(10 * 57.5m + 200m) + 300m, tb.Rows.Single(r => r.Code == "2101").ClosingDebit - tb.Rows.Single(r => r.Code == "2101").ClosingCredit);
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<LedgerQueryService, TrialBalance>(s => s.GetTrialBalanceAsync(D(12, 31), D(1, 1))));
    }

    [Fact]
    public async Task AccountStatement()
    {
        await using var app = await NewAppAsync();
        var seed = await SeedAsync(app);
        // From 3/21, the 3/21 payment of 300 gives −200, then the 3/25 rent of 250 gives −450.
        var st = await app.Run<LedgerQueryService, AccountStatement>(s => s.GetAccountStatementAsync(seed.Codes["110101"], D(3, 21), D(12, 31)));
        Assert.Equal(100m, st.OpeningBalance);                       // receipt on 3/20
        Assert.Equal([-200m, -450m], st.Lines.Select(l => l.RunningBalance));
        Assert.Equal(-450m, st.ClosingBalance);
        // An unknown account id throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => app.Run<LedgerQueryService, AccountStatement>(s => s.GetAccountStatementAsync(Guid.NewGuid(), D(1, 1), D(12, 31))));
    }

    [Fact]
    public async Task CustomerAndSupplierStatement()
    {
        await using var app = await NewAppAsync();
        var seed = await SeedAsync(app);
        var cs = await app.Run<PartyService, AccountStatement>(s => s.GetStatementAsync(PartyKind.Customer, seed.Customer, D(1, 1), D(12, 31)));
        // Three lines: the sale of 540, the return of 115 and the receipt of 100, leaving 325.
        Assert.Equal((0m, 3, 325m), (cs.OpeningBalance, cs.Lines.Count, cs.ClosingBalance));
        var ss = await app.Run<PartyService, AccountStatement>(s => s.GetStatementAsync(PartyKind.Supplier, seed.Supplier, D(3, 15), D(12, 31)));
        // From 3/15, the opening is the 775 purchase, and the 300 payment leaves 475.
        Assert.Equal((775m, 475m), (ss.OpeningBalance, ss.ClosingBalance));
        var customers = await app.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(PartyKind.Customer, includeInactive: false));
        Assert.Equal(325m, customers.Single().Balance);
        // A customer id requested as a supplier throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => app.Run<PartyService, AccountStatement>(s => s.GetStatementAsync(PartyKind.Supplier, seed.Customer, D(1, 1), D(12, 31))));
    }

    [Fact]
    public async Task Aging()
    {
        await using var app = await NewAppAsync();
        var seed = await SeedAsync(app);
        // The 3/10 sale is 112 days old at 6/30, and its 325 is expected in the 91-to-120 bucket.
        var rows = await app.Run<PartyService, IReadOnlyList<AgingRow>>(s => s.GetAgingAsync(PartyKind.Customer, D(6, 30)));
        var row = rows.Single();
        Assert.Equal((seed.Customer, 325m, 325m), (row.PartyId, row.Buckets.Days91To120, row.Overdue));
        // The 3/1 purchase is 45 days old at 4/15, so it is expected in the 31-to-60 bucket.
        var sup = (await app.Run<PartyService, IReadOnlyList<AgingRow>>(s => s.GetAgingAsync(PartyKind.Supplier, D(4, 15)))).Single();
        Assert.Equal((475m, 475m), (sup.Buckets.Days31To60, sup.Balance));
    }

    [Fact]
    public async Task HomeFigures()
    {
        await using var app = await NewAppAsync();
        await SeedAsync(app);
        // HomeViewModel: from the start of the latest fiscal year begun, to today
        var tb = await app.Run<LedgerQueryService, TrialBalance>(s => s.GetTrialBalanceAsync(D(1, 1), Today));
        decimal Clos(string prefix) => tb.Rows.Where(r => r.Code.StartsWith(prefix)).Sum(r => r.ClosingDebit - r.ClosingCredit);
        Assert.True(tb.IsBalanced);
        Assert.Equal((-450m, 325m, 475m), (Clos("1101"), Clos("1102"), -Clos("2101")));
        // 10 × 50 + 10 × 20 received, less 3 × 50 and 2 × 20 issued, gives 510.
        Assert.Equal(10 * 50m + 10 * 20m - 3 * 50m - 2 * 20m, Clos("1103"));
        var income = tb.Rows.Where(r => r.Type == AccountType.Revenue).Sum(r => r.PeriodCredit - r.PeriodDebit);
        // 400 + 80 sold, less the 100 returned, gives 380.
        Assert.Equal(380m, income);
        var recent = await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(D(1, 1), Today));
        // The seed posts six documents, so at least six entries are listed.
        Assert.True(recent.Count >= 6);
        // Newest first, so the 3/25 rent entry heads the list.
        Assert.Equal(D(3, 25), recent[0].PostingDate);
        var balances = await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync());
        // P1: 10 − 4 + 1 = 7. P2: 10 − 2 = 8.
        Assert.Equal([7m, 8m], balances.Select(b => b.Quantity).Order());
    }
}
