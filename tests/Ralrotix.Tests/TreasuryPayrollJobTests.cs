/*
 * Integration tests that each start a fresh TestApp, call application services through app.Run,
 * and check both what the services return and the journal entries they post. Shared helpers create
 * a stock product, read the tenant's role-to-account map, look up accounts by code, and turn a
 * posted entry into a net-debit-per-account function, so each test can check postings account by
 * account. The tests are independent: each disposes its app at the end, and codes, balances and
 * document counts start from the seeded company.
 */
using System.Text;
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
using Ralrotix.Domain.Payroll;

namespace Ralrotix.Tests;

/// <summary>Stock count, import, vouchers, banks, reconciliation, payroll.</summary>
public class TreasuryPayrollJobTests
{

    /// <summary>
    /// Builds a new stock product from catalog lookups: the suggested next code, the first listed
    /// unit and the 15% tax code, with a sale price of 100. Passing a null id makes
    /// SaveProductAsync create the product rather than update one.
    /// </summary>
    private static async Task<Guid> ProductAsync(TestApp app, string name)
    {
        var code = await app.Run<CatalogService, string>(s => s.SuggestProductCodeAsync());
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0];
        // First throws InvalidOperationException when no tax code has a 15% rate, which fails
        // every test that needs a product.
        var tax = (await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync())).First(t => t.RatePercent == 15m);
        return await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput(
            code, name, null, ProductType.Stock, null, unit.Id, 100m, null, false, tax.Id, null, null, [])));
    }

    /// <summary>
    /// Tests index this map directly by role, so a role with no mapping throws KeyNotFoundException
    /// instead of giving a default.
    /// </summary>
    private static Task<IReadOnlyDictionary<AccountRole, Guid>> RolesAsync(TestApp app) =>
        app.Run<IAccountRepository, IReadOnlyDictionary<AccountRole, Guid>>(r => r.GetMappingsAsync(app.Company.TenantId));

    /// <summary>
    /// The null-forgiving operator means an unknown code throws NullReferenceException on .Id,
    /// failing the test at the lookup.
    /// </summary>
    private static async Task<Guid> AccountAsync(TestApp app, string code) =>
        (await app.Run<IAccountRepository, Account?>(r => r.GetByCodeAsync(app.Company.TenantId, code)))!.Id;

    /// <summary>The entry posted under an idempotency key (or by id), balanced; net debit per account.</summary>
    private static async Task<Func<Guid, decimal>> JournalAsync(TestApp app, string? key = null, Guid? id = null)
    {
        // When no id is passed, the entry is found by idempotency key; key! assumes the caller
        // passed one of the two arguments.
        id ??= (await app.Run<IJournalRepository, JournalEntry?>(r => r.FindByIdempotencyKeyAsync(app.Company.TenantId, key!)))!.Id;
        var j = await app.Run<JournalService, JournalView>(s => s.GetAsync(id.Value));
        Assert.Equal(JournalStatus.Posted, j.Status);
        Assert.Equal(j.Lines.Sum(l => l.DebitBase), j.Lines.Sum(l => l.CreditBase));
        Assert.True(j.TotalDebit > 0);
        // The returned closure gives DebitBase minus CreditBase summed over the entry's lines for
        // one account: positive is a net debit, negative a net credit, and an account the entry
        // does not touch gives 0.
        return account => j.Lines.Where(l => l.AccountId == account).Sum(l => l.DebitBase - l.CreditBase);
    }

    /// <summary>
    /// Both .xlsx and .csv bytes go through this same helper; only the file name differs between
    /// the calls.
    /// </summary>
    private static List<string[]> Read(byte[] bytes, string name) => Spreadsheet.Read(new MemoryStream(bytes), name);

    [Fact]
    public async Task StockCount_sheet_then_count_posts_gain_and_loss()
    {
        await using var app = await TestApp.NewAsync();
        var (a, b, c) = (await ProductAsync(app, "صنف أ"), await ProductAsync(app, "صنف ب"), await ProductAsync(app, "صنف ج"));
        var wh = app.Company.WarehouseId;
        // Seeds opening stock: a gets 10 units at cost 5 and b gets 4 at cost 20. c gets nothing,
        // so the count sheet must still list a product with zero stock.
        foreach (var (p, q, cost) in new[] { (a, 10m, 5m), (b, 4m, 20m) })
            await app.Run<InventoryService, DocumentPostResult>(s => s.AdjustAsync(new StockAdjustmentRequest(p, wh, Today, q, true, "رصيد", Key(), cost)));

        var sheet = await app.Run<StockDocumentsService, IReadOnlyList<CountSheetLine>>(s => s.GetCountSheetAsync(wh));
        Assert.Equal([10m, 4m, 0m], new[] { a, b, c }.Select(p => sheet.Single(l => l.ProductId == p).SystemQuantity));
        Assert.Equal(20m, sheet.Single(l => l.ProductId == b).AverageCost);

        // Each request gets a fresh Key(), so repeated counts are not treated as the same
        // idempotent request.
        StockCountRequest Count(params (Guid P, decimal Q)[] lines) => new(Today, wh, [.. lines.Select(l => new StockLineRequest(l.P, l.Q))], Key());
        // An id that is not a known product makes the whole count fail validation.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<StockDocumentsService, StockCountResult>(s => s.CountAsync(Count((Guid.NewGuid(), 1m)))));

        // Worked numbers: a goes from 10 to 12, a gain of 2 × 5 = 10; b goes from 4 to 1, a loss
        // of 3 × 20 = 60. The net of −50 is credited to the inventory role and debited to the
        // inventory adjustment role.
        var r = await app.Run<StockDocumentsService, StockCountResult>(s => s.CountAsync(Count((a, 12m), (b, 1m))));
        Assert.Equal((10m, 60m, 2), (r.Gain, r.Loss, r.ChangedLines));
        var roles = await RolesAsync(app);
        var dr = await JournalAsync(app, $"stock-count:{r.Id}");
        Assert.Equal(-50m, dr(roles[AccountRole.Inventory]));
        Assert.Equal(50m, dr(roles[AccountRole.InventoryAdjustment]));

        var balances = await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync(wh));
        Assert.Equal((12m, 1m), (balances.Single(x => x.ProductId == a).Quantity, balances.Single(x => x.ProductId == b).Quantity));
        // Assert.Single also checks that the rejected count left no document behind.
        var log = Assert.Single(await app.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListCountsAsync(Today, Today)));
        Assert.Equal((r.Number, 10m, 60m), (log.Number, log.Gain, log.Loss));
    }

    [Fact]
    public async Task Import_products_xlsx_customers_template_suppliers_csv()
    {
        await using var app = await TestApp.NewAsync();

        // products: an .xlsx written by the test, with an extra column and two bad rows
        var xlsx = new MemoryStream();
        // Six headers with column widths. The last header is not a product field. IMP2's price is
        // text with a thousands separator, IMP3's price is not a number, and IMP4 names a unit
        // that does not exist.
        Spreadsheet.WriteXlsx(xlsx, "أصناف", ["رمز الصنف", "اسم الصنف", "سعر البيع", "الباركود", "الوحدة", "لون"],
            [["IMP1", "مياه معدنية", 1.5m, "6281234567897", "", "أزرق"], ["IMP2", "عصير", "1,250.75", "", "", ""],
             ["IMP3", "حليب", "abc", "", "", ""], ["IMP4", "خبز", 2m, "", "كرتونة عملاقة", ""]], [16, 30, 12, 16, 10, 8]);
        var table = Read(xlsx.ToArray(), "products.xlsx");
        var preview = await app.Run<ImportService, ImportPreview>(s => s.PreviewAsync(ImportKind.Products, table, false));
        // Recognized columns come back in the service's own order (barcode before sale price), not
        // in the sheet's order.
        Assert.Equal(["رمز الصنف", "اسم الصنف", "الباركود", "سعر البيع", "الوحدة"], preview.RecognizedColumns);
        Assert.Equal(["لون"], preview.IgnoredColumns);
        // IMP1 and IMP2 become creates; IMP3 and IMP4 are the two errors.
        Assert.Equal((2, 2), (preview.Creates, preview.Errors));
        Assert.Contains("سعر البيع غير صالح", preview.Rows.Single(r => r.Code == "IMP3").Message);
        Assert.Contains("الوحدة", preview.Rows.Single(r => r.Code == "IMP4").Message);
        var result = await app.Run<ImportService, ImportResult>(s => s.ImportAsync(preview));
        // Import creates only the valid rows; the two error rows count as skipped, not updated.
        Assert.Equal((2, 0, 2), (result.Created, result.Updated, result.Skipped));
        var products = await app.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync());
        // The text "1,250.75" was read as 1250.75, so the comma was taken as a group separator.
        Assert.Equal(1250.75m, products.Single(p => p.Code == "IMP2").SalePrice);
        Assert.Equal(["6281234567897"], products.Single(p => p.Code == "IMP1").Barcodes);

        // customers: the downloadable template, its example row plus one more
        var template = new MemoryStream();
        // The template written here is read back like an uploaded file; the extra row has an empty
        // first cell and only a name.
        ImportService.WriteTemplate(ImportKind.Customers, template);
        var customers = Read(template.ToArray(), "customers.xlsx");
        customers.Add(["", "عميل مستورد"]);
        var cp = await app.Run<ImportService, ImportPreview>(s => s.PreviewAsync(ImportKind.Customers, customers, false));
        // Both rows become creates, so a blank first cell is not an error for customers.
        Assert.Equal((2, 0), (cp.Creates, cp.Errors));
        Assert.Equal(2, (await app.Run<ImportService, ImportResult>(s => s.ImportAsync(cp))).Created);
        Assert.Equal(2, (await app.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(PartyKind.Customer, false))).Count);

        // suppliers: a CSV (UTF-8 with BOM, semicolons, a quoted field); one row with a bad VAT number
        var csv = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(
            "اسم المورد;الرقم الضريبي;الجوال\r\n\"مورد; الأول\";300000000000003;0500000001\r\nمورد ثان;12345;\r\n")).ToArray();
        // Read has to handle the BOM, the semicolon separator and a quoted field that contains the
        // separator.
        var sp = await app.Run<ImportService, ImportPreview>(s => s.PreviewAsync(ImportKind.Suppliers, Read(csv, "suppliers.csv"), true));
        // The row with VAT number 12345 is the error; the other row is the only create.
        Assert.Equal((1, 1), (sp.Creates, sp.Errors));
        Assert.Contains("الرقم الضريبي غير صالح", sp.Rows.Single(r => r.Action == ImportAction.Error).Message);
        await app.Run<ImportService, ImportResult>(s => s.ImportAsync(sp));
        var supplier = Assert.Single(await app.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(PartyKind.Supplier, false)));
        // The quoted field keeps its inner semicolon and loses its quotes.
        Assert.Equal(("مورد; الأول", "300000000000003"), (supplier.NameAr, supplier.VatNumber));

        // a sheet without the required name column
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<ImportService, ImportPreview>(
            s => s.PreviewAsync(ImportKind.Suppliers, Read(Encoding.UTF8.GetBytes("الجوال,المدينة\n0500000002,تبوك\n"), "x.csv"), false)));
    }

    [Fact]
    public async Task Vouchers_receipt_from_customer_payment_to_supplier_listed_by_period()
    {
        await using var app = await TestApp.NewAsync();
        var customer = await app.PartyAsync(PartyKind.Customer, "عميل");
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد");
        var roles = await RolesAsync(app);
        // Local factory for voucher requests; the treasury account is optional, and each voucher
        // gets its own Key().
        VoucherRequest Voucher(VoucherDirection d, SettlementType m, VoucherTarget t, Guid party, decimal amount, Guid? treasury = null) =>
            new(d, Today, m, t, party, null, amount, "سند اختبار", Key(), TreasuryAccountId: treasury);

        // A cash-settled voucher that names a bank treasury account is rejected before anything
        // posts.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(
            Voucher(VoucherDirection.Payment, SettlementType.Cash, VoucherTarget.Supplier, supplier, 300m, roles[AccountRole.Bank]))));

        var receipt = await app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(
            Voucher(VoucherDirection.Receipt, SettlementType.Cash, VoucherTarget.Customer, customer, 500m)));
        // With no treasury account given, the cash receipt debits the Cash role and credits
        // receivables by 500.
        var dr = await JournalAsync(app, $"voucher:{receipt.Id}");
        Assert.Equal((500m, -500m), (dr(roles[AccountRole.Cash]), dr(roles[AccountRole.AccountsReceivable])));

        var payment = await app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(
            Voucher(VoucherDirection.Payment, SettlementType.Bank, VoucherTarget.Supplier, supplier, 300m, roles[AccountRole.Bank])));
        dr = await JournalAsync(app, $"voucher:{payment.Id}");
        Assert.Equal((-300m, 300m), (dr(roles[AccountRole.Bank]), dr(roles[AccountRole.AccountsPayable])));
        // With no invoice for this customer, the 500 receipt leaves the customer at a balance of
        // −500.
        Assert.Equal(-500m, await app.Run<PartyService, decimal>(s => s.GetBalanceAsync(PartyKind.Customer, customer)));

        var list = await app.Run<VoucherService, IReadOnlyList<VoucherSummary>>(s => s.ListAsync(Today, Today));
        // The expected order assumes Receipt sorts before Payment in VoucherDirection.
        Assert.Equal([("عميل", 500m), ("مورد", 300m)], list.OrderBy(v => v.Direction).Select(v => (v.Counterparty, v.Amount)));
        // A period that ends yesterday excludes both of today's vouchers.
        Assert.Empty(await app.Run<VoucherService, IReadOnlyList<VoucherSummary>>(s => s.ListAsync(Today.AddDays(-30), Today.AddDays(-1))));
    }

    [Fact]
    public async Task BankAccounts_save_deactivate_and_transfer_between_treasury_accounts()
    {
        await using var app = await TestApp.NewAsync();
        // A fresh company starts with exactly one bank account, and it is the default.
        var def = Assert.Single(await app.Run<BankService, IReadOnlyList<BankAccountView>>(s => s.ListAsync()));
        Assert.True(def.IsDefault);

        // The second save passes the same id, so it renames the existing account; the list must
        // show the new name and the generated account code.
        var id = await app.Run<BankService, Guid>(s => s.SaveAsync(null, new BankAccountInput("بنك الراجحي", "الراجحي", "123", "SA0380000000608010167519")));
        await app.Run<BankService, Guid>(s => s.SaveAsync(id, new BankAccountInput("الراجحي - جاري", "الراجحي", "123", "SA0380000000608010167519")));
        var bank = (await app.Run<BankService, IReadOnlyList<BankAccountView>>(s => s.ListAsync())).Single(b => b.Id == id);
        Assert.Equal(("110103", "الراجحي - جاري"), (bank.AccountCode, bank.Name));

        var treasury = await app.Run<BankService, IReadOnlyList<BankService.TreasuryAccount>>(s => s.ListTreasuryAccountsAsync());
        // The treasury list has the cash account first, then the default bank and the new bank.
        Assert.Equal([false, true, true], treasury.Select(t => t.IsBank));
        var cash = treasury.Single(t => !t.IsBank).Id;
        BankTransferRequest Transfer(Guid from, Guid to, decimal amount) => new(from, to, Today, amount, "إيداع", Key());
        // A transfer to the same account and a transfer of zero are both rejected.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<BankService, DocumentPostResult>(s => s.TransferAsync(Transfer(cash, cash, 10m))));
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<BankService, DocumentPostResult>(s => s.TransferAsync(Transfer(cash, bank.AccountId, 0m))));

        var t1 = await app.Run<BankService, DocumentPostResult>(s => s.TransferAsync(Transfer(cash, bank.AccountId, 1000m)));
        // The transfer result's Id is read as a journal entry id, so no idempotency key is needed.
        var dr = await JournalAsync(app, id: t1.Id);
        Assert.Equal((1000m, -1000m), (dr(bank.AccountId), dr(cash)));
        await app.Run<BankService, DocumentPostResult>(s => s.TransferAsync(Transfer(bank.AccountId, def.AccountId, 400m)));
        var banks = await app.Run<BankService, IReadOnlyList<BankAccountView>>(s => s.ListAsync());
        // 1000 in, then 400 out to the default bank, leaves 600 in the new bank and 400 in the
        // default.
        Assert.Equal((600m, 400m), (banks.Single(b => b.Id == id).Balance, banks.Single(b => b.IsDefault).Balance));

        // Once deactivated, the bank's ledger account is no longer offered as a treasury account.
        await app.Run<BankService>(s => s.SetActiveAsync(id, false));
        Assert.DoesNotContain(await app.Run<BankService, IReadOnlyList<BankService.TreasuryAccount>>(s => s.ListTreasuryAccountsAsync()), t => t.Id == bank.AccountId);
    }

    [Fact]
    public async Task BankReconciliation_statement_file_automatch_match_adjust_complete()
    {
        await using var app = await TestApp.NewAsync(fiscalStart: LastMonth);   // the days before today stay in the year
        var roles = await RolesAsync(app);
        var bank = Assert.Single(await app.Run<BankService, IReadOnlyList<BankAccountView>>(s => s.ListAsync()));
        var customer = await app.PartyAsync(PartyKind.Customer, "عميل");
        var supplier = await app.PartyAsync(PartyKind.Supplier, "مورد");
        // Both vouchers fall before today, inside the fiscal year that starts last month.
        var d1 = Today.AddDays(-3);
        var d2 = Today.AddDays(-2);
        await app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(new VoucherRequest(VoucherDirection.Receipt, d1,
            SettlementType.Bank, VoucherTarget.Customer, customer, null, 1000m, "تحويل عميل", Key(), TreasuryAccountId: bank.AccountId)));
        await app.Run<VoucherService, DocumentPostResult>(s => s.CreateAndPostAsync(new VoucherRequest(VoucherDirection.Payment, d2,
            SettlementType.Bank, VoucherTarget.Supplier, supplier, null, 400m, "دفعة مورد", Key(), TreasuryAccountId: bank.AccountId)));

        // The statement has a title line, a header, a 1,000.00 deposit in the credit column as a
        // quoted field, a 400 transfer and a 25 fee in the debit column (the fee with an ISO
        // date), and a totals row.
        var csv = Encoding.UTF8.GetBytes("كشف حساب\nالتاريخ,البيان,المرجع,مدين,دائن\n"
            + $"{d1:dd/MM/yyyy},إيداع,R1,,\"1,000.00\"\n{d2:dd/MM/yyyy},حوالة,R2,400,\n{Today.AddDays(-1):yyyy-MM-dd},رسوم بنكية,,25,\nالإجمالي,,,425,1000\n");
        var parsed = BankService.ParseStatement(Read(csv, "statement.csv"));
        // Credit amounts become positive and debit amounts negative; exactly one input row is
        // reported as skipped.
        Assert.Equal([1000m, -400m, -25m], parsed.Rows.Select(r => r.Amount));
        Assert.Single(parsed.Skipped);

        // 575 is the statement closing balance: 1000 − 400 − 25. A second start for the same bank
        // conflicts while this reconciliation is still open.
        var recId = await app.Run<BankService, Guid>(s => s.StartAsync(bank.Id, Today, 575m));
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<BankService, Guid>(s => s.StartAsync(bank.Id, Today, 575m)));
        var v = await app.Run<BankService, ReconciliationView>(s => s.AddLinesAsync(recId, parsed.Rows));
        // Auto-match pairs the deposit and the transfer with the voucher lines; only the 25 fee
        // stays unmatched.
        v = await app.Run<BankService, ReconciliationView>(s => s.AutoMatchAsync(recId));
        Assert.Equal(1, v.Summary.UnmatchedStatementLines);
        var deposit = v.Lines.Single(l => l.Amount == 1000m);
        // Unmatching works by journal line id; matching again takes the statement line id and the
        // journal line id.
        v = await app.Run<BankService, ReconciliationView>(s => s.UnmatchAsync(recId, deposit.MatchedJournalLineId!.Value));
        Assert.Equal(2, v.Summary.UnmatchedStatementLines);
        v = await app.Run<BankService, ReconciliationView>(s => s.MatchAsync(recId, deposit.Id, deposit.MatchedJournalLineId!.Value));
        Assert.Equal(1, v.Summary.UnmatchedStatementLines);

        // The account with code 56 is used as the expense side of the bank fee.
        var fees = await AccountAsync(app, "56");
        var fee = v.Lines.Single(l => l.Amount == -25m);
        // The adjustment posts a new journal entry for the fee line and records its id on the line
        // as CreatedEntryId.
        v = await app.Run<BankService, ReconciliationView>(s => s.PostAdjustmentAsync(recId, fee.Id, fees, null));
        var dr = await JournalAsync(app, id: v.Lines.Single(l => l.Id == fee.Id).CreatedEntryId);
        Assert.Equal((-25m, 25m), (dr(bank.AccountId), dr(fees)));
        // After the fee posts, the book balance equals the statement's 575, so the difference is
        // zero.
        Assert.Equal((575m, 0m, 0), (v.Summary.BookBalance, v.Summary.Difference, v.Summary.UnmatchedStatementLines));

        v = await app.Run<BankService, ReconciliationView>(s => s.CompleteAsync(recId));
        Assert.False(v.IsDraft);
        var item = Assert.Single(await app.Run<BankService, IReadOnlyList<ReconciliationListItem>>(s => s.ListReconciliationsAsync(bank.Id)));
        // All three statement lines count as matched, including the fee settled by an adjustment.
        Assert.Equal((3, 3), (item.Lines, item.Matched));
    }

    /// <summary>
    /// Positional fields: basic salary, a second allowance of basic / 4, a fixed 500 and a zero.
    /// The nationality follows the GOSI scheme, and an IBAN is set only for bank payment.
    /// </summary>
    private static EmployeeInput Employee(string name, decimal basic, GosiScheme gosi, SalaryPayment pay) =>
        new(name, "1012345678", gosi == GosiScheme.NonSaudi ? "مصري" : "سعودي", "محاسب", "المالية", new DateOnly(Today.Year - 1, 1, 1), null,
            basic, basic / 4, 500m, 0m, gosi, pay, pay == SalaryPayment.Bank ? "SA0380000000608010167519" : null, "الراجحي", null, null);

    [Fact]
    public async Task Employees_save_update_deactivate()
    {
        await using var app = await TestApp.NewAsync();
        // A basic salary of zero is rejected as a domain error.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(null, Employee("بلا راتب", 0m, GosiScheme.NonSaudi, SalaryPayment.Cash))));
        var a = await app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(null, Employee("أحمد", 10000m, GosiScheme.SaudiNew, SalaryPayment.Bank)));
        var b = await app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(null, Employee("محمد", 4000m, GosiScheme.NonSaudi, SalaryPayment.Cash)));
        // Codes are issued in sequence from E0001, so reusing E0001 conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(null, Employee("مكرر", 1m, GosiScheme.NonSaudi, SalaryPayment.Cash) with { Code = "E0001" })));
        await app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(b, Employee("محمد علي", 4500m, GosiScheme.NonSaudi, SalaryPayment.Cash)));
        var all = await app.Run<PayrollService, IReadOnlyList<EmployeeView>>(s => s.ListEmployeesAsync(true));
        Assert.Equal([("E0001", "أحمد"), ("E0002", "محمد علي")], all.Select(e => (e.Code, e.Name)));
        // For the non-Saudi employee: 4500 + 1125 = 5625, and 2% of that is the employer GOSI. The
        // fixed 500 is not in the base.
        Assert.Equal(5625m * 0.02m, all[1].GosiEmployer);

        await app.Run<PayrollService>(s => s.SetEmployeeActiveAsync(a, false));
        // Passing false lists only active employees, so only b remains.
        Assert.Equal(b, Assert.Single(await app.Run<PayrollService, IReadOnlyList<EmployeeView>>(s => s.ListEmployeesAsync(false))).Id);
    }

    [Fact]
    public async Task PayrollRun_variables_approve_with_gosi_pay_bank_file_cancel()
    {
        await using var app = await TestApp.NewAsync();
        var a = await app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(null, Employee("أحمد", 10000m, GosiScheme.SaudiNew, SalaryPayment.Bank)));
        var b = await app.Run<PayrollService, Guid>(s => s.SaveEmployeeAsync(null, Employee("محمد", 4000m, GosiScheme.NonSaudi, SalaryPayment.Cash)));
        // Uses the previous month, except in January, where it uses the current month.
        var month = Today.Month > 1 ? Today.AddMonths(-1) : Today;

        var runId = await app.Run<PayrollService, Guid>(s => s.CreateRunAsync(month.Year, month.Month));
        // A second run for the same month conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<PayrollService, Guid>(s => s.CreateRunAsync(month.Year, month.Month)));
        var run = await app.Run<PayrollService, PayrollRunView>(s => s.SetVariablesAsync(runId,
            [new(a, 300m, 0m, 0m, 200m, 0m, null), new(b, 0m, 100m, 150m, 0m, 50m, "غياب يوم")]));
        var (la, lb) = (run.Lines.Single(l => l.EmployeeId == a), run.Lines.Single(l => l.EmployeeId == b));
        // a: 10000 + 2500 + 500 + 300 = 13300. b: 4000 + 1000 + 500 + 100 = 5600. Only a's first
        // variable and b's second variable add to gross.
        Assert.Equal((10000m + 2500m + 500m + 300m, 4000m + 1000m + 500m + 100m), (la.Gross, lb.Gross));
        // b's GOSI base is 4000 + 1000 = 5000, so the employer pays 2% = 100 and the employee pays
        // nothing.
        Assert.Equal((0m, 100m), (lb.GosiEmployee, lb.GosiEmployer));
        // The rates are computed as of the month's last day: the first of the month, plus one
        // month, minus one day.
        Assert.Equal(GosiRates.Compute(GosiScheme.SaudiNew, 10000m, 2500m, new DateOnly(month.Year, month.Month, 1).AddMonths(1).AddDays(-1)),
            (la.GosiEmployee, la.GosiEmployer));
        // a's net is gross minus the 200 variable minus the employee GOSI.
        Assert.Equal(la.Gross - 200m - la.GosiEmployee, la.Net);

        run = await app.Run<PayrollService, PayrollRunView>(s => s.ApproveAsync(runId));
        Assert.Equal(PayrollStatus.Posted, run.Status);
        // The accounts with codes 52, 2105, 2107 and 110202 are the ones the payroll entry is
        // checked against.
        var (expense, payable, gosi, advances) = (await AccountAsync(app, "52"), await AccountAsync(app, "2105"), await AccountAsync(app, "2107"), await AccountAsync(app, "110202"));
        var dr = await JournalAsync(app, $"payroll:{runId}");
        // The expense is gross plus employer GOSI, less 200. The 200 variable is credited to
        // account 110202.
        Assert.Equal(run.TotalGross + run.TotalGosiEmployer - 200m, dr(expense));
        Assert.Equal(-run.TotalNet, dr(payable));
        Assert.Equal(-(run.TotalGosiEmployee + run.TotalGosiEmployer), dr(gosi));
        Assert.Equal(-200m, dr(advances));

        var roles = await RolesAsync(app);
        // b is paid in cash, so paying without a cash account fails validation.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<PayrollService, PayrollRunView>(s => s.PayAsync(runId, Today, roles[AccountRole.Bank], null)));
        run = await app.Run<PayrollService, PayrollRunView>(s => s.PayAsync(runId, Today, roles[AccountRole.Bank], roles[AccountRole.Cash]));
        Assert.Equal((PayrollStatus.Paid, Today), (run.Status, run.PaidOn));
        dr = await JournalAsync(app, $"payroll-pay:{runId}");
        // The payable is cleared by the total net: the bank is credited with a's net, and cash
        // with the rest, which is b's net.
        Assert.Equal((run.TotalNet, -la.Net, -(run.TotalNet - la.Net)), (dr(payable), dr(roles[AccountRole.Bank]), dr(roles[AccountRole.Cash])));

        // Only a is paid by bank, so the file has a single row with one cell per header.
        var rows = await app.Run<PayrollService, IReadOnlyList<object?[]>>(s => s.BankFileRowsAsync(runId));
        Assert.Equal(PayrollService.BankFileHeaders.Length, Assert.Single(rows).Length);
        var file = new MemoryStream();
        Spreadsheet.WriteXlsx(file, "رواتب", PayrollService.BankFileHeaders, rows!, []);
        var sheet = Read(file.ToArray(), "bank.xlsx");
        // In the header row, column 3 is the IBAN and column 9 is the net.
        Assert.Equal(["الآيبان", "الصافي"], new[] { sheet[0][3], sheet[0][9] });
        // The net must match its invariant-culture text.
        Assert.Equal(["E0001", "SA0380000000608010167519", la.Net.ToString(System.Globalization.CultureInfo.InvariantCulture)], new[] { sheet[1][0], sheet[1][3], sheet[1][9] });
        // A paid run can no longer be cancelled.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<PayrollService>(s => s.CancelAsync(runId)));

        // another month: approved, then cancelled — the accrual is reversed
        var other = month.Month > 1 ? month.AddMonths(-1) : month.AddMonths(1);
        // A second run in an adjacent month avoids the one-run-per-month conflict.
        var second = await app.Run<PayrollService, Guid>(s => s.CreateRunAsync(other.Year, other.Month));
        await app.Run<PayrollService, PayrollRunView>(s => s.ApproveAsync(second));
        await app.Run<PayrollService>(s => s.CancelAsync(second));
        Assert.Equal(PayrollStatus.Cancelled, (await app.Run<PayrollService, PayrollRunView>(s => s.GetRunAsync(second))).Status);
        // Cancelling reverses the accrual: the original entry becomes Reversed, and ReversedById
        // points to the reversing entry, which must negate the expense.
        var accrualId = (await app.Run<IJournalRepository, JournalEntry?>(r => r.FindByIdempotencyKeyAsync(app.Company.TenantId, $"payroll:{second}")))!.Id;
        var accrual = await app.Run<JournalService, JournalView>(s => s.GetAsync(accrualId));
        Assert.Equal(JournalStatus.Reversed, accrual.Status);
        dr = await JournalAsync(app, id: accrual.ReversedById);
        Assert.Equal(-accrual.Lines.Where(l => l.AccountId == expense).Sum(l => l.DebitBase - l.CreditBase), dr(expense));
        // Ordering by a bool puts false first, so the paid run comes before the cancelled one.
        Assert.Equal([PayrollStatus.Paid, PayrollStatus.Cancelled],
            (await app.Run<PayrollService, IReadOnlyList<PayrollRunSummary>>(s => s.ListRunsAsync())).OrderBy(r => r.Id == second).Select(r => r.Status));
    }
}
