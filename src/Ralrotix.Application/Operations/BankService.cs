/*
 * Manages one tenant's treasury work: bank accounts tied to chart-of-accounts entries, transfers
 * between cash and bank accounts, parsing of imported bank statement tables, and reconciliation of
 * statement lines against posted ledger lines on a bank's account. Every public instance method
 * checks the current user's permissions first, and each repository call is scoped to
 * current.TenantId. All reconciliation edits go through MutateAsync, which loads the
 * reconciliation inside a transaction, applies a change delegate, writes an audit record, saves,
 * and returns a view rebuilt by ViewAsync. Ledger lines cleared by other reconciliations are
 * hidden from matching, while lines already matched by the current reconciliation stay visible.
 * Transfers and statement adjustments are posted through AutoPostingService with a reference
 * string, and transfers look that reference up first to catch repeated requests.
 */
using System.Globalization;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Banking;
using Ralrotix.Domain.Common;

namespace Ralrotix.Application.Operations;

/// <summary>الخزينة والتحويلات ومطابقة الحسابات البنكية.</summary>
public sealed class BankService(
    IDocumentRepository documents,
    IAccountRepository accounts,
    IJournalRepository journals,
    DocumentNumbering numbering,
    AutoPostingService posting,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    // ═══ الحسابات ═══

    public async Task<IReadOnlyList<BankAccountView>> ListAsync(CancellationToken ct = default)
    {
        // Viewing only needs treasury.view, but the method can still write a record, as shown
        // below.
        current.Demand("treasury.view");
        // The mappings link account roles such as Bank and Cash to account ids. Here they are used
        // to find the default bank account.
        var mappings = await accounts.GetMappingsAsync(current.TenantId, ct);
        var banks = (await documents.ListBankAccountsAsync(current.TenantId, ct)).ToList();
        // حساب البنك الافتراضي يظهر دائماً — يُنشأ له سجل بنكي عند الحاجة
        if (mappings.TryGetValue(AccountRole.Bank, out var defaultId)
            && banks.All(b => b.AccountId != defaultId)
            && await accounts.GetAsync(current.TenantId, defaultId, ct) is { } acc)
        {
            // If the account mapped to the Bank role has no BankAccount record yet, one is created
            // from the account's Arabic name, with bank name, account number and IBAN left null.
            // Once it exists, the All check fails on later calls, so only one record is created.
            var bank = new BankAccount(current.TenantId, acc.Id, acc.NameAr, null, null, null);
            documents.Add(bank);
            // The new record is saved at once so that it exists before it is returned in the list.
            await uow.SaveChangesAsync(ct);
            banks.Add(bank);
        }

        // All accounts are loaded once so that codes can be looked up in memory for each bank.
        var all = await accounts.ListAsync(current.TenantId, ct);
        // This reads every posted line of the tenant with no account filter and no upper date
        // limit. Each account's balance is the sum of DebitBase minus CreditBase, so debits of
        // 1,000 and credits of 250 give 750.
        var posted = await journals.GetPostedLinesAsync(current.TenantId, null, DateOnly.MaxValue, null, ct);
        var balances = posted.GroupBy(l => l.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.DebitBase - l.CreditBase));

        // The default bank comes first. The rest are sorted by account code using ordinal
        // comparison, so "1100" sorts before "110001".
        return banks
            .Select(b =>
            {
                // If the linked account is not in the list, the code shows as an empty string. A
                // balance missing from the dictionary shows as zero.
                var account = all.FirstOrDefault(x => x.Id == b.AccountId);
                return new BankAccountView(
                    b.Id, b.AccountId, account?.Code ?? "", b.Name, b.BankName,
                    b.AccountNumber, b.Iban, b.IsActive,
                    b.AccountId == defaultId, balances.GetValueOrDefault(b.AccountId));
            })
            .OrderByDescending(b => b.IsDefault)
            .ThenBy(b => b.AccountCode, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>حساب بنكي جديد ينشأ له تلقائياً حساب فرعي في دليل الحسابات تحت الحساب الأب
    /// لحساب البنك الافتراضي، ليصبح قابلاً للترحيل في القيود والتحويلات والتسويات.</summary>
    public async Task<Guid> SaveAsync(Guid? id, BankAccountInput input, CancellationToken ct = default)
    {
        // Creating or editing a bank account changes the chart of accounts, so the user needs both
        // permissions.
        current.DemandAll("treasury.view", "accounts.manage");
        // If an id is given, the existing record is updated. Otherwise a new bank account and a
        // new ledger account are created.
        if (id is { } existing)
        {
            var bank = await documents.GetBankAccountAsync(current.TenantId, existing, ct)
                       ?? throw new NotFoundException("bank.not_found", "الحساب البنكي غير موجود.");
            // The linked ledger account's Arabic name is kept equal to the bank name. Its English
            // name is left unchanged.
            bank.Update(input.Name, input.BankName, input.AccountNumber, input.Iban);
            if (await accounts.GetAsync(current.TenantId, bank.AccountId, ct) is { } linked
                && linked.NameAr != bank.Name)
                linked.Rename(bank.Name, linked.NameEn);
            await audit.WriteAsync(current.TenantId, current.UserId, "bank_account.update",
                "bank_account", bank.Id, new { bank.Name, bank.BankName, bank.Iban }, ct);
            // A single save covers both the bank update and any account rename.
            await uow.SaveChangesAsync(ct);
            return bank.Id;
        }

        // Creation needs three things: a Bank-role mapping, an account it resolves to, and a
        // parent for that account. The new account becomes a sibling of the default bank account
        // under that same parent.
        if (!(await accounts.GetMappingsAsync(current.TenantId, ct)).TryGetValue(AccountRole.Bank, out var parentId)
            || await accounts.GetAsync(current.TenantId, parentId, ct) is not { } defaultBank
            || defaultBank.ParentId is null)
            throw new ValidationException("bank.parent", "حساب البنك الافتراضي غير مربوط بدليل الحسابات.");

        var all = await accounts.ListAsync(current.TenantId, ct);
        // First throws if the parent id is not among the tenant's accounts.
        var parent = all.First(a => a.Id == defaultBank.ParentId);
        // The new code is taken from the codes of the parent's current children, as shown in
        // NextChildCode.
        var code = NextChildCode(parent.Code, all.Where(a => a.ParentId == parent.Id).Select(a => a.Code));
        // The new account takes the parent's Type. It is postable and not a system account, so it
        // can be used directly in transfers and adjustments.
        var account = new Account(current.TenantId, code, input.Name,
            null, parent.Type, parent, isPostable: true, isSystem: false);
        accounts.Add(account);
        // The bank record is linked to the new account's Id before anything is saved. The save
        // below stores both records together.
        var created = new BankAccount(current.TenantId, account.Id, input.Name,
            input.BankName, input.AccountNumber, input.Iban);
        documents.Add(created);
        await audit.WriteAsync(current.TenantId, current.UserId, "bank_account.create",
            "bank_account", created.Id,
            new { created.Name, created.BankName, created.Iban, Code = code }, ct);
        await uow.SaveChangesAsync(ct);
        return created.Id;
    }

    /// <summary>الرمز التالي ضمن مجموعة الأشقاء: الحساب الفرعي الأول تحت 1100 هو 110001.</summary>
    private static string NextChildCode(string parentCode, IEnumerable<string> siblings)
    {
        // Only sibling codes made of the parent code plus a suffix of ASCII digits are counted.
        // The largest suffix by numeric value wins. With parent 1100 and siblings 110001 and
        // 110002, the max is value 2 and width 2, giving 110003. With no siblings, the default of
        // width 2 and value 0 gives 110001.
        var max = siblings
            .Where(c => c.StartsWith(parentCode, StringComparison.Ordinal)
                        && c.Length > parentCode.Length
                        && c[parentCode.Length..].All(char.IsAsciiDigit))
            .Select(c => (Width: c.Length - parentCode.Length,
                          Value: long.Parse(c[parentCode.Length..], CultureInfo.InvariantCulture)))
            .DefaultIfEmpty((Width: 2, Value: 0L))
            .MaxBy(x => x.Value);
        // The zero-pad format keeps the width of the winning suffix, with a minimum of 2. Suffix
        // "009" becomes "010". Suffix "99" becomes "100", because the format only pads and never
        // cuts.
        var next = (max.Value + 1)
            .ToString(new string('0', Math.Max(2, max.Width)), CultureInfo.InvariantCulture);
        return parentCode + next;
    }

    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        // The audit action is chosen by the new state, so activation and deactivation are logged
        // separately.
        current.DemandAll("treasury.view", "accounts.manage");
        var bank = await documents.GetBankAccountAsync(current.TenantId, id, ct)
                   ?? throw new NotFoundException("bank.not_found", "الحساب البنكي غير موجود.");
        bank.SetActive(active);
        await audit.WriteAsync(current.TenantId, current.UserId,
            active ? "bank_account.activate" : "bank_account.deactivate",
            "bank_account", bank.Id, new { bank.Name }, ct);
        await uow.SaveChangesAsync(ct);
    }

    // ═══ تحويل بين الصندوق والبنوك وبين البنوك ═══

    public Task<DocumentPostResult> TransferAsync(BankTransferRequest r, CancellationToken ct = default)
    {
        // A transfer takes money out of one account and puts it into another, so it needs both
        // receipt and payment permissions.
        current.DemandAll("treasury.receipt", "treasury.payment");
        // Amount and distinct-account checks run before the transaction is opened.
        if (r.Amount <= 0m) throw new ValidationException("transfer.amount", "مبلغ التحويل يجب أن يكون أكبر من صفر.");
        if (r.FromAccountId == r.ToAccountId) throw new ValidationException("transfer.same", "اختر حسابين مختلفين.");

        // Everything below runs in one transaction, and t is the cancellation token passed to it.
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // The idempotency key becomes the journal reference. If a request repeats a key
            // already posted, the existing entry is returned with the flag set to true and nothing
            // new is posted. The returned amount is the request's amount as given, not rounded.
            var reference = "bank-transfer:" + r.IdempotencyKey;
            var existing = await journals.FindByIdempotencyKeyAsync(current.TenantId, reference, t);
            if (existing is not null)
                return new DocumentPostResult(existing.Id, existing.Reference ?? "", r.Amount, true);

            // Both sides must be treasury accounts as built by TreasuryAccountsAsync: the mapped
            // cash account, active bank accounts, or the default bank account.
            var treasury = await TreasuryAccountsAsync(t);
            var from = treasury.FirstOrDefault(a => a.Id == r.FromAccountId)
                       ?? throw new ValidationException("transfer.from", "الحساب المحوِّل ليس صندوقاً أو حساباً بنكياً نشطاً.");
            var to = treasury.FirstOrDefault(a => a.Id == r.ToAccountId)
                     ?? throw new ValidationException("transfer.to", "الحساب المستلم ليس صندوقاً أو حساباً بنكياً نشطاً.");

            // The number comes from the "BT" series, dated by the transfer date, and it also
            // appears in the description.
            var number = await numbering.NextAsync(current.TenantId, "BT", r.Date, t);
            // The rounded amount is what gets posted and returned.
            var amount = MoneyMath.Round(r.Amount);
            var description = $"تحويل {number}: من {from.Name} إلى {to.Name}"
                              + (string.IsNullOrWhiteSpace(r.Description) ? "" : " — " + r.Description.Trim());
            // The destination is debited and the source is credited by the same amount, which
            // gives a balanced two-line entry. The entry and posting dates are both the transfer
            // date, and the reference is stored so that repeats can be detected.
            var entry = await posting.PostAsync(new AutoPostingRequest(
                JournalSource.Manual, null, number, r.Date, r.Date, description, [],
                reference, null,
                [new AccountPostingLine(to.Id, amount, 0m, description),
                 new AccountPostingLine(from.Id, 0m, amount, description)]), t);
            await audit.WriteAsync(current.TenantId, current.UserId, "bank.transfer", "journal_entry",
                entry.EntryId, new { Number = number, From = from.Name, To = to.Name, Amount = amount }, t);
            await uow.SaveChangesAsync(t);
            // False marks the entry as newly posted in this call.
            return new DocumentPostResult(entry.EntryId, number, amount, false);
        }, ct);
    }

    public sealed record TreasuryAccount(Guid Id, string Code, string Name, bool IsBank);

    /// <summary>الصندوق الافتراضي والحسابات البنكية النشطة والمرتبطة بحسابات فعالة.</summary>
    public async Task<IReadOnlyList<TreasuryAccount>> ListTreasuryAccountsAsync(CancellationToken ct = default)
    {
        current.Demand("treasury.view");
        return await TreasuryAccountsAsync(ct);
    }

    /// <summary>
    /// The cash account is added first, then active bank records whose ledger account is active,
    /// under the bank's own name. The account mapped to Bank is appended last unless it is already
    /// in the list, and that last step checks neither its record's nor its account's active flag.
    /// </summary>
    private async Task<IReadOnlyList<TreasuryAccount>> TreasuryAccountsAsync(CancellationToken ct)
    {
        var mappings = await accounts.GetMappingsAsync(current.TenantId, ct);
        var all = await accounts.ListAsync(current.TenantId, ct);
        var result = new List<TreasuryAccount>();
        if (mappings.TryGetValue(AccountRole.Cash, out var cashId)
            && all.FirstOrDefault(a => a.Id == cashId) is { } cash)
            result.Add(new TreasuryAccount(cash.Id, cash.Code, cash.NameAr, false));
        foreach (var b in await documents.ListBankAccountsAsync(current.TenantId, ct))
        {
            if (!b.IsActive) continue;
            if (all.FirstOrDefault(a => a.Id == b.AccountId && a.IsActive) is { } acc)
                result.Add(new TreasuryAccount(acc.Id, acc.Code, b.Name, true));
        }
        if (mappings.TryGetValue(AccountRole.Bank, out var bankId) && result.All(x => x.Id != bankId)
            && all.FirstOrDefault(a => a.Id == bankId) is { } bank)
            result.Add(new TreasuryAccount(bank.Id, bank.Code, bank.NameAr, true));
        return result;
    }

    // ═══ استيراد كشف البنك ═══

    private static readonly string[] DateNames =
        ["التاريخ", "تاريخ العملية", "تاريخ الحركة", "تاريخ القيد", "date", "transaction date", "value date", "posting date", "txn date"];
    /// <summary>
    /// Each list holds header aliases in Arabic and English. Both aliases and header cells pass
    /// through Key before they are compared, so case, punctuation and some Arabic letter forms do
    /// not matter.
    /// </summary>
    private static readonly string[] DescNames =
        ["البيان", "الوصف", "التفاصيل", "تفاصيل العملية", "description", "details", "narrative", "particulars", "transaction details"];
    private static readonly string[] RefNames = ["المرجع", "رقم المرجع", "رقم العملية", "reference", "ref", "ref no", "reference number"];
    private static readonly string[] DebitNames =
        ["مدين", "سحب", "مسحوبات", "المبلغ المدين", "خصم", "debit", "withdrawal", "withdrawals", "debit amount", "money out"];
    private static readonly string[] CreditNames =
        ["دائن", "إيداع", "ايداع", "إيداعات", "ايداعات", "المبلغ الدائن", "credit", "deposit", "deposits", "credit amount", "money in"];
    /// <summary>
    /// This alias list is for a single signed amount column. It is used only when there is no debit
    /// and credit pair.
    /// </summary>
    private static readonly string[] AmountNames = ["المبلغ", "القيمة", "amount", "transaction amount"];

    /// <summary>صيغ التاريخ النصية المقبولة حين لا تكون القيمة رقماً تسلسلياً للتاريخ.</summary>
    private static readonly string[] DateFormats =
    [
        "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "dd.MM.yyyy",
        "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "d/M/yy", "dd/MM/yy",
    ];

    /// <summary>
    /// The first 15 rows are scanned for a header row. The first row that has a date column plus
    /// either an amount column or both debit and credit columns is taken as the header. Every row
    /// after it is parsed, and the rows are returned together with readable reasons for any skipped
    /// ones.
    /// </summary>
    public static StatementParseResult ParseStatement(IReadOnlyList<string[]> table)
    {
        // Key trims the text and lowercases it with the invariant culture. It folds alef with
        // hamza to plain alef and ta marbuta to ha, then drops everything except letters, digits
        // and spaces. For example, "Ref. No:" becomes "ref no".
        static string Key(string v)
        {
            var sb = new System.Text.StringBuilder();
            var key = v.Trim().ToLowerInvariant()
                .Replace('أ', 'ا').Replace('إ', 'ا').Replace('ة', 'ه');
            foreach (var ch in key)
                if (char.IsLetterOrDigit(ch) || ch == ' ') sb.Append(ch);
            return sb.ToString().Trim();
        }

        // Find returns the leftmost header cell whose key is in the alias set, or -1 if none is.
        static int Find(string[] header, string[] names)
        {
            var wanted = names.Select(Key).ToHashSet();
            for (var i = 0; i < header.Length; i++)
                if (wanted.Contains(Key(header[i]))) return i;
            return -1;
        }

        // Only the first 15 rows are tried as headers, so a table whose header is further down is
        // rejected.
        for (var h = 0; h < Math.Min(15, table.Count); h++)
        {
            var header = table[h];
            var dateCol = Find(header, DateNames);
            var descCol = Find(header, DescNames);
            var refCol = Find(header, RefNames);
            var debitCol = Find(header, DebitNames);
            var creditCol = Find(header, CreditNames);
            var amountCol = Find(header, AmountNames);
            // A row without the required columns is treated as a title or preamble line, and the
            // scan moves on.
            if (dateCol < 0 || (amountCol < 0 && (debitCol < 0 || creditCol < 0))) continue;

            var rows = new List<BankStatementRow>();
            var skipped = new List<string>();
            // Data rows run to the end of the table. Header detection is not repeated inside the
            // data.
            for (var r = h + 1; r < table.Count; r++)
            {
                var row = table[r];
                // Cell returns an empty string when a column is absent (-1) or the row is too
                // short. Missing description or reference columns therefore yield empty values and
                // do not cause an error.
                string Cell(int i) => i >= 0 && i < row.Length ? row[i].Trim() : "";
                // Fully blank rows are dropped silently and are not reported as skipped.
                if (row.All(string.IsNullOrWhiteSpace)) continue;
                if (!TryDate(Cell(dateCol), out var date))
                {
                    // Messages use r + 1, a one-based row number. A header at index 0 makes the
                    // first data row "row 2".
                    skipped.Add($"السطر {r + 1}: بلا تاريخ صالح «{Cell(dateCol)}»");
                    continue;
                }
                decimal amount;
                // A debit and credit pair takes priority over an amount column. Money in is
                // positive and money out is negative. Absolute values are used, so signed source
                // cells work too: credit 0 and debit "-250" give -250.
                if (debitCol >= 0 && creditCol >= 0)
                {
                    _ = ImportService.TryNumber(Cell(debitCol), out var debit);
                    _ = ImportService.TryNumber(Cell(creditCol), out var credit);
                    amount = Math.Abs(credit) - Math.Abs(debit);
                }
                else if (!ImportService.TryNumber(Cell(amountCol), out amount))
                {
                    skipped.Add($"السطر {r + 1}: مبلغ غير صالح «{Cell(amountCol)}»");
                    continue;
                }
                // Amounts are rounded before the zero check, so a value that rounds to zero is
                // reported as skipped.
                amount = MoneyMath.Round(amount);
                if (amount == 0m) { skipped.Add($"السطر {r + 1}: مبلغ صفر"); continue; }
                // Descriptions are cut to 300 characters, and an empty reference is stored as
                // null.
                var description = Cell(descCol);
                rows.Add(new BankStatementRow(r + 1, date,
                    description.Length > 300 ? description[..300] : description,
                    Cell(refCol) is { Length: > 0 } reference ? reference : null, amount));
            }
            // The method returns on the first header that qualifies. Later candidate rows are
            // never tried.
            return new StatementParseResult(rows, skipped);
        }
        // This is reached when none of the first 15 rows qualifies, including when the table is
        // empty.
        throw new ValidationException("bank.statement_columns",
            "لم يتم العثور على أعمدة الكشف. يلزم عمود «التاريخ» وعمود «المبلغ» أو عمودا «مدين» و«دائن».");
    }

    public static bool TryDate(string text, out DateOnly date)
    {
        date = default;
        // Arabic-Indic digits ٠ to ٩ are turned into ASCII digits before parsing, so "١٢" becomes
        // "12".
        var value = new string(text.Trim().Select(c => c is >= '٠' and <= '٩' ? (char)('0' + (c - '٠')) : c).ToArray());
        if (value.Length == 0) return false;
        // A number strictly between 20000 and 80000 is read as an OLE Automation date serial, the
        // day count spreadsheets store for dates. Other numbers fall through to the text formats.
        if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var serial)
            && serial is > 20000 and < 80000)
        {
            date = DateOnly.FromDateTime(DateTime.FromOADate(serial));
            return true;
        }
        // The text must exactly match one of DateFormats under the invariant culture. Any time
        // part is dropped when it is converted to DateOnly.
        if (DateTime.TryParseExact(value, DateFormats,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
        {
            date = DateOnly.FromDateTime(parsed);
            // The date is assigned before the year check. So when a parsed year falls outside 1991
            // to 2199 the method returns false, but date still holds the parsed value.
            return parsed.Year is > 1990 and < 2200;
        }
        return false;
    }

    // ═══ المطابقة البنكية ═══

    public async Task<IReadOnlyList<ReconciliationListItem>> ListReconciliationsAsync(
        Guid? bankAccountId, CancellationToken ct = default)
    {
        // The list can be filtered by bank and is sorted newest statement first, then by number in
        // reverse ordinal order. The two counts are the total statement lines and the matched
        // statement lines.
        current.Demand("treasury.view");
        var banks = await documents.ListBankAccountsAsync(current.TenantId, ct);
        var items = await documents.ListReconciliationsAsync(current.TenantId, bankAccountId, ct);
        return items
            .OrderByDescending(r => r.StatementDate).ThenByDescending(r => r.Number, StringComparer.Ordinal)
            .Select(r => new ReconciliationListItem(r.Id, r.Number,
                banks.FirstOrDefault(b => b.Id == r.BankAccountId)?.Name ?? "",
                r.StatementDate, r.StatementBalance, r.IsDraft, r.Lines.Count,
                r.Lines.Count(l => r.IsLineMatched(l.Id))))
            .ToList();
    }

    public async Task<Guid> StartAsync(Guid bankAccountId, DateOnly statementDate, decimal statementBalance,
        CancellationToken ct = default)
    {
        // Starting a reconciliation needs the same permission that MutateAsync demands for every
        // later edit.
        current.Demand("treasury.receipt");
        var bank = await documents.GetBankAccountAsync(current.TenantId, bankAccountId, ct)
                   ?? throw new NotFoundException("bank.not_found", "الحساب البنكي غير موجود.");
        // Each bank account can have only one draft at a time.
        var existing = await documents.ListReconciliationsAsync(current.TenantId, bank.Id, ct);
        if (existing.FirstOrDefault(r => r.IsDraft) is { } open)
            throw new ConflictException("bank.draft_exists",
                "توجد مطابقة مفتوحة لهذا الحساب (" + open.Number + "). أكملها أو افتحها.");
        // Max over nullable dates is null when no reconciliation has been completed, so the first
        // one may have any date. After that, the statement date must be strictly later than the
        // last completed statement date.
        if (existing.Where(r => !r.IsDraft).Max(r => (DateOnly?)r.StatementDate) is { } last
            && statementDate <= last)
            throw new ValidationException("bank.date_order",
                string.Create(CultureInfo.InvariantCulture, $"تاريخ الكشف يجب أن يكون بعد آخر مطابقة مكتملة ({last:yyyy-MM-dd})."));

        // The number comes from the "BR" series, dated by the statement date.
        var number = await numbering.NextAsync(current.TenantId, "BR", statementDate, ct);
        // Both the bank record id and its ledger AccountId are stored. All book-side queries later
        // filter by AccountId.
        var rec = new BankReconciliation(current.TenantId, number, bank.Id, bank.AccountId,
            statementDate, statementBalance, current.UserId, clock.UtcNow);
        documents.Add(rec);
        await audit.WriteAsync(current.TenantId, current.UserId, "bank_reconciliation.start",
            "bank_reconciliation", rec.Id,
            new { Number = number, Bank = bank.Name, StatementDate = statementDate, StatementBalance = statementBalance }, ct);
        await uow.SaveChangesAsync(ct);
        return rec.Id;
    }

    public async Task<ReconciliationView> GetAsync(Guid id, CancellationToken ct = default)
    {
        current.Demand("treasury.view");
        var rec = await LoadAsync(id, ct);
        return await ViewAsync(rec, ct);
    }

    private async Task<BankReconciliation> LoadAsync(Guid id, CancellationToken ct) =>
        await documents.GetReconciliationAsync(current.TenantId, id, ct)
        ?? throw new NotFoundException("bank.reconciliation_not_found", "المطابقة غير موجودة.");

    /// <summary>
    /// The book side is built from the bank account's posted lines up to the statement date, minus
    /// lines cleared by other reconciliations. Lines this reconciliation has matched stay visible
    /// and are flagged as cleared.
    /// </summary>
    private async Task<ReconciliationView> ViewAsync(BankReconciliation rec, CancellationToken ct)
    {
        var bank = await documents.GetBankAccountAsync(current.TenantId, rec.BankAccountId, ct);
        var lines = await journals.GetPostedLinesAsync(current.TenantId, null, rec.StatementDate, rec.AccountId, ct);
        // Any of this reconciliation's own matched lines found in the cleared list are removed
        // from the set, so they are not hidden as cleared elsewhere.
        var clearedElsewhere = (await documents.ListClearedJournalLinesAsync(current.TenantId, rec.AccountId, ct)).ToHashSet();
        // ToDictionary throws on a duplicate key, so each journal line may appear in at most one
        // match of this reconciliation.
        var mine = rec.Matches.ToDictionary(m => m.JournalLineId);
        foreach (var jl in mine.Keys) clearedElsewhere.Remove(jl);

        var book = lines
            .Where(l => !clearedElsewhere.Contains(l.LineId))
            .Select(l =>
            {
                var match = mine.GetValueOrDefault(l.LineId);
                // The amount is signed DebitBase minus CreditBase: positive means money into the
                // bank and negative means money out.
                return new BookLineView(l.LineId, l.EntryId, l.Number, l.PostingDate,
                    l.LineDescription ?? l.Description, l.DebitBase - l.CreditBase,
                    match is not null, match?.StatementLineId, match?.Kind);
            })
            .OrderBy(l => l.Date).ThenBy(l => l.Number, StringComparer.Ordinal)
            .ToList();
        // Numbers are looked up across all lines up to the statement date, including lines cleared
        // elsewhere. This lets matched statement lines show the book line number, which is null if
        // the line is not found.
        var numbers = lines.ToDictionary(l => l.LineId, l => l.Number);
        var statement = rec.Lines
            .Select(s =>
            {
                var match = rec.Matches.FirstOrDefault(m => m.StatementLineId == s.Id);
                return new StatementLineView(s.Id, s.LineNo, s.Date, s.Description, s.Reference, s.Amount,
                    match?.JournalLineId,
                    match is null ? null : numbers.GetValueOrDefault(match.JournalLineId),
                    s.CreatedEntryId);
            })
            .ToList();

        // The book balance adds up every posted line up to the statement date, including lines
        // cleared in earlier reconciliations.
        var booksTotal = lines.Sum(l => l.DebitBase - l.CreditBase);
        var unmatchedBook = book.Where(b => !b.IsCleared).ToList();
        // Unmatched book deposits count as in transit and unmatched payments count as outstanding.
        // With a statement balance of 10,000, deposits in transit of 1,500 and outstanding
        // payments of 400, the adjusted balance is 11,100. A book balance of 11,100 then leaves a
        // difference of 0.
        var inTransit = unmatchedBook.Where(b => b.Amount > 0m).Sum(b => b.Amount);
        var outstanding = -unmatchedBook.Where(b => b.Amount < 0m).Sum(b => b.Amount);
        var adjusted = rec.StatementBalance + inTransit - outstanding;
        // The difference is rounded. The last value counts statement lines that have no match.
        var summary = new ReconciliationSummary(booksTotal, rec.StatementBalance,
            inTransit, outstanding, adjusted, MoneyMath.Round(booksTotal - adjusted),
            statement.Count(s => s.MatchedJournalLineId is null));
        return new ReconciliationView(rec.Id, rec.Number, rec.BankAccountId, bank?.Name ?? "", rec.AccountId,
            rec.StatementDate, rec.StatementBalance, rec.IsDraft, rec.CompletedAt, rec.Notes,
            statement, book, summary);
    }

    // ── تعديل المطابقة (لا يمس القيود القائمة إلا عند إنشاء القيود المفقودة) ──

    private Task<ReconciliationView> MutateAsync(Guid id, string action,
        Func<BankReconciliation, CancellationToken, Task<object?>> change, CancellationToken ct)
    {
        // The permission check runs before the transaction. If the change delegate throws, no
        // audit record is written and nothing is saved. The returned view is built after saving,
        // in the same transaction, so it reflects the change.
        current.Demand("treasury.receipt");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var rec = await LoadAsync(id, t);
            var payload = await change(rec, t);
            await audit.WriteAsync(current.TenantId, current.UserId,
                "bank_reconciliation." + action, "bank_reconciliation", rec.Id,
                payload ?? new { rec.Number }, t);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(rec, t);
        }, ct);
    }

    public Task<ReconciliationView> UpdateStatementAsync(Guid id, DateOnly date, decimal balance, string? notes,
        CancellationToken ct = default) =>
        MutateAsync(id, "update", (rec, _) =>
        {
            rec.UpdateStatement(date, balance, notes);
            return Task.FromResult<object?>(new { rec.Number, StatementDate = date, StatementBalance = balance });
        }, ct);

    public Task<ReconciliationView> AddLinesAsync(Guid id, IReadOnlyList<BankStatementRow> rows, CancellationToken ct = default) =>
        MutateAsync(id, "import", (rec, _) =>
        {
            // Each import must have between 1 and 5000 rows. Rows are added in date order and then
            // by source row number, whatever order they arrive in.
            if (rows.Count == 0) throw new ValidationException("bank.no_rows", "لا توجد أسطر.");
            if (rows.Count > 5000) throw new ValidationException("bank.too_many", "الحد الأقصى 5000 سطر في المرة الواحدة.");
            foreach (var r in rows.OrderBy(r => r.Date).ThenBy(r => r.RowNumber))
                rec.AddLine(r.Date, r.Description, r.Reference, r.Amount);
            // The audit total is the signed sum of the imported amounts.
            return Task.FromResult<object?>(new { rec.Number, Lines = rows.Count, Total = rows.Sum(r => r.Amount) });
        }, ct);

    public Task<ReconciliationView> RemoveLineAsync(Guid id, Guid lineId, CancellationToken ct = default) =>
        MutateAsync(id, "remove_line", (rec, _) =>
        {
            // The removed line is returned only so its number and amount can go into the audit
            // payload.
            var removed = rec.RemoveLine(lineId);
            return Task.FromResult<object?>(new { rec.Number, Line = removed.LineNo, Amount = removed.Amount });
        }, ct);

    public Task<ReconciliationView> MatchAsync(Guid id, Guid statementLineId, Guid journalLineId,
        CancellationToken ct = default) =>
        MutateAsync(id, "match", async (rec, t) =>
        {
            // The journal line must be posted on this bank account by the statement date, and it
            // must not be cleared by another reconciliation. Its signed base amount is passed to
            // Match together with the ids.
            var line = await AvailableLineAsync(rec, journalLineId, t);
            rec.Match(statementLineId, journalLineId, line.DebitBase - line.CreditBase);
            return new { rec.Number, BookLine = line.Number, Amount = line.DebitBase - line.CreditBase };
        }, ct);

    public Task<ReconciliationView> UnmatchAsync(Guid id, Guid journalLineId, CancellationToken ct = default) =>
        MutateAsync(id, "unmatch", (rec, _) =>
        {
            // The affected matches are collected before Unmatch runs, because the count for the
            // audit is read from Matches. For Statement-kind matches only the rows for this
            // journal line are counted. For any other kind, every match of that kind in the
            // reconciliation is counted.
            var removed = rec.Matches.Where(m => m.JournalLineId == journalLineId).ToList();
            var kind = removed.FirstOrDefault()?.Kind;
            // تسوية التفاوت جانب دفتري واحد — فكّها تفكّ كل أسطرها
            var affected = kind is null or BankMatchKind.Statement ? removed : rec.Matches.Where(m => m.Kind == kind).ToList();
            rec.Unmatch(journalLineId);
            return Task.FromResult<object?>(new { rec.Number, BookLine = journalLineId, Cleared = affected.Count });
        }, ct);

    public Task<ReconciliationView> ClearOffsettingAsync(Guid id, IReadOnlyList<Guid> journalLineIds,
        CancellationToken ct = default) =>
        MutateAsync(id, "offset", async (rec, t) =>
        {
            var lines = new List<(Guid, decimal)>();
            // Duplicate ids are dropped. Each line is checked through AvailableLineAsync before
            // any clearing happens, so one bad id rejects the whole request.
            foreach (var jl in journalLineIds.Distinct())
            {
                var line = await AvailableLineAsync(rec, jl, t);
                lines.Add((jl, line.DebitBase - line.CreditBase));
            }
            rec.ClearOffsetting(lines);
            return new { rec.Number, Lines = lines.Count };
        }, ct);

    public Task<ReconciliationView> ClearOpeningAsync(Guid id, DateOnly upTo, CancellationToken ct = default) =>
        MutateAsync(id, "opening", async (rec, t) =>
        {
            // The cut-off date cannot be after the statement date.
            if (upTo > rec.StatementDate) throw new ValidationException("bank.opening_date", "التاريخ بعد تاريخ الكشف.");
            // Every line posted on the bank account up to the cut-off date is passed to
            // ClearOpening, except lines in the cleared list. The audit payload records the count
            // and the signed total.
            var cleared = (await documents.ListClearedJournalLinesAsync(current.TenantId, rec.AccountId, t)).ToHashSet();
            var lines = (await journals.GetPostedLinesAsync(current.TenantId, null, upTo, rec.AccountId, t))
                .Where(l => !cleared.Contains(l.LineId))
                .Select(l => (l.LineId, l.DebitBase - l.CreditBase))
                .ToList();
            rec.ClearOpening(lines);
            return new { rec.Number, Upto = upTo, Lines = lines.Count, Amount = lines.Sum(l => l.Item2) };
        }, ct);

    /// <summary>
    /// Automatic matching pairs each unmatched statement line with a book line. The book line must
    /// not yet be cleared, must have the same rounded amount, and must be posted within the given
    /// number of days. A book line whose text contains the statement reference wins first, then the
    /// nearest date wins.
    /// </summary>
    public Task<ReconciliationView> AutoMatchAsync(Guid id, int days = 7, CancellationToken ct = default) =>
        MutateAsync(id, "auto_match", async (rec, t) =>
        {
            var cleared = (await documents.ListClearedJournalLinesAsync(current.TenantId, rec.AccountId, t)).ToHashSet();
            // Lines already matched here are added to the exclusions, so automatic matching never
            // reuses them.
            foreach (var m in rec.Matches) cleared.Add(m.JournalLineId);
            var book = (await journals.GetPostedLinesAsync(current.TenantId, null, rec.StatementDate, rec.AccountId, t))
                .Where(l => !cleared.Contains(l.LineId)).ToList();

            var matched = 0;
            // Statement lines are handled in date order, so earlier lines get first pick of shared
            // candidates.
            foreach (var s in rec.Lines.Where(l => !rec.IsLineMatched(l.Id)).OrderBy(l => l.Date))
            {
                var candidates = book
                    .Where(l => MoneyMath.Round(l.DebitBase - l.CreditBase) == s.Amount
                                && Math.Abs(l.PostingDate.DayNumber - s.Date.DayNumber) <= days)
                    .Select(l => (Line: l,
                        // مرجع السطر الواضح يرجّح القيد الذي يخصّه
                        Evidence: s.Reference is { Length: > 2 } r
                                  && ((l.LineDescription ?? "").Contains(r, StringComparison.OrdinalIgnoreCase)
                                      || l.Description.Contains(r, StringComparison.OrdinalIgnoreCase)
                                      || l.Number.Contains(r, StringComparison.OrdinalIgnoreCase)),
                        Distance: Math.Abs(l.PostingDate.DayNumber - s.Date.DayNumber)))
                    .OrderByDescending(c => c.Evidence).ThenBy(c => c.Distance)
                    .ToList();
                // لا يُطابَق إلا مرشّح أول متميّز عن الثاني — لا تخمين على الملتبس
                if (candidates.Count == 0) continue;
                // A tie on both evidence and distance, such as two lines each 2 days away, leaves
                // the statement line unmatched.
                if (candidates.Count > 1 && candidates[1].Evidence == candidates[0].Evidence
                                         && candidates[1].Distance == candidates[0].Distance)
                    continue;
                var pick = candidates[0].Line;
                rec.Match(s.Id, pick.LineId, pick.DebitBase - pick.CreditBase);
                // The chosen line is removed from the pool so later statement lines cannot match
                // it.
                book.Remove(pick);
                matched++;
            }
            return new { rec.Number, Matched = matched };
        }, ct);

    public Task<ReconciliationView> PostAdjustmentAsync(Guid id, Guid statementLineId, Guid counterAccountId,
        string? description, CancellationToken ct = default)
    {
        // Posting an adjustment may record money in or money out, so both treasury permissions are
        // needed in addition to the one MutateAsync demands.
        current.DemandAll("treasury.receipt", "treasury.payment");
        return MutateAsync(id, "adjustment", async (rec, t) =>
        {
            // The statement line must belong to this reconciliation and must still be unmatched.
            var line = rec.Lines.FirstOrDefault(l => l.Id == statementLineId)
                       ?? throw new NotFoundException("bank.line_not_found", "سطر الكشف غير موجود.");
            if (rec.IsLineMatched(line.Id)) throw new DomainException("bank.line_matched", "السطر مطابق مسبقاً.");
            var counter = await accounts.GetAsync(current.TenantId, counterAccountId, t)
                          ?? throw new ValidationException("bank.counter_account", "الحساب المقابل غير موجود.");
            // The counter account must accept postings, be active, and differ from the bank's own
            // account, otherwise the entry would net to nothing on one account.
            if (!counter.IsPostable || !counter.IsActive)
                throw new ValidationException("bank.counter_account", "الحساب المقابل غير قابل للترحيل.");
            if (counter.Id == rec.AccountId) throw new ValidationException("bank.counter_account", "اختر حساباً غير حساب البنك.");

            // A positive statement line (money in) debits the bank and credits the counter
            // account. A negative one does the reverse: -35 credits the bank 35 and debits the
            // counter account 35.
            var amount = Math.Abs(line.Amount);
            // The narration uses the custom description if one is given, otherwise the statement
            // text. The reconciliation number and line number are always appended.
            var narration = (string.IsNullOrWhiteSpace(description) ? line.Description : description.Trim())
                            + $" — كشف {rec.Number} سطر {line.LineNo}";
            var bankSide = line.Amount > 0m
                ? new AccountPostingLine(rec.AccountId, amount, 0m, narration)
                : new AccountPostingLine(rec.AccountId, 0m, amount, narration);
            var otherSide = line.Amount > 0m
                ? new AccountPostingLine(counter.Id, 0m, amount, narration)
                : new AccountPostingLine(counter.Id, amount, 0m, narration);
            // The entry is dated on the statement line's date. It carries the reconciliation id
            // and number, and its reference is built from the statement line id.
            var entry = await posting.PostAsync(new AutoPostingRequest(
                JournalSource.Manual, rec.Id, rec.Number, line.Date, line.Date, narration, [],
                "bank-adjust:" + line.Id, null, [bankSide, otherSide]), t);

            // The statement line is linked to the new entry so the view can show which entry it
            // created.
            rec.LinkCreatedEntry(line.Id, entry.EntryId);
            // If the posting result does not carry the entry, it is loaded from the journal, and
            // an error is thrown if it still cannot be found.
            var posted = entry.Entry
                         ?? await journals.GetAsync(current.TenantId, entry.EntryId, t)
                         ?? throw new InvalidOperationException("القيد المنشأ غير موجود.");
            // The first line of the new entry on the bank account is matched at once, so the
            // statement line counts as cleared right away.
            var bankBookLine = posted.Lines.First(l => l.AccountId == rec.AccountId);
            rec.Match(line.Id, bankBookLine.Id, bankBookLine.Debit - bankBookLine.Credit);
            return new { rec.Number, StatementLine = line.LineNo, Entry = entry.EntryId, Account = counter.Code, line.Amount };
        }, ct);
    }

    public Task<ReconciliationView> CompleteAsync(Guid id, CancellationToken ct = default) =>
        MutateAsync(id, "complete", async (rec, t) =>
        {
            // The summary is computed from the current state before completing. Complete receives
            // the book balance and the difference, and MutateAsync builds the view again after
            // saving.
            var summary = (await ViewAsync(rec, t)).Summary;
            rec.Complete(summary.BookBalance, summary.Difference, current.UserId, clock.UtcNow);
            return new { rec.Number, Book = summary.BookBalance, Statement = summary.StatementBalance };
        }, ct);

    /// <summary>
    /// The line must be posted on the bank account on or before the statement date. A line cleared
    /// in the shared list is rejected unless this reconciliation itself matched it.
    /// </summary>
    private async Task<LedgerLine> AvailableLineAsync(BankReconciliation rec, Guid journalLineId, CancellationToken ct)
    {
        var lines = await journals.GetPostedLinesAsync(current.TenantId, null, rec.StatementDate, rec.AccountId, ct);
        var line = lines.FirstOrDefault(l => l.LineId == journalLineId)
                   ?? throw new ValidationException("bank.journal_line", "سطر الدفاتر غير موجود في حساب البنك حتى تاريخ الكشف.");
        var cleared = (await documents.ListClearedJournalLinesAsync(current.TenantId, rec.AccountId, ct))
            .Contains(journalLineId);
        if (cleared && rec.Matches.All(m => m.JournalLineId != journalLineId))
            throw new ValidationException("bank.journal_cleared", "القيد " + line.Number + " مسوّى في مطابقة سابقة.");
        return line;
    }
}
