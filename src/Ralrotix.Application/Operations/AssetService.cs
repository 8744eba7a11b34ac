/*
 * Manages fixed assets for the current tenant. It registers assets, optionally with an auto-posted
 * purchase entry, previews and runs monthly depreciation batches, cancels the newest batch, builds
 * per-asset schedules and disposes of assets with a gain or loss entry. Each public method first
 * checks a permission through _current, and each writing method does its work inside one _uow
 * transaction, calling SaveChangesAsync only after the journal entry and audit record are written.
 * Per-asset amounts come from FixedAsset (DueThrough, ScheduledAccumulated, Dispose,
 * RevertDepreciation); this service turns them into balanced AccountPostingLine and PostingLine
 * lists for AutoPostingService.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Assets;
using Ralrotix.Domain.Common;

namespace Ralrotix.Application.Operations;

/// <summary> 🅳 الأصول الثابتة و🅴 الإهلاك — الإهلاك بالقسط الثابت شهرياً. </summary>
public sealed class AssetService
{
    /// <summary>
    /// Account code that ListCategoriesAsync looks up and offers as the expense account for every
    /// preset category.
    /// </summary>
    private const string ExpenseCode = "55";
    /// <summary>
    /// Code of the disposal gain/loss account; GainLossAccountAsync creates an account with this
    /// code under code "45" when none exists.
    /// </summary>
    private const string GainLossCode = "4503";

    private readonly IDocumentRepository _documents;
    private readonly IAccountRepository _accounts;
    private readonly IPartyRepository _parties;
    private readonly DocumentNumbering _numbering;
    private readonly AutoPostingService _posting;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public AssetService(IDocumentRepository documents, IAccountRepository accounts, IPartyRepository parties,
        DocumentNumbering numbering, AutoPostingService posting, IUnitOfWork uow, AuditService audit,
        ICurrentUser current, IClock clock)
    {
        _documents = documents;
        _accounts = accounts;
        _parties = parties;
        _numbering = numbering;
        _posting = posting;
        _uow = uow;
        _audit = audit;
        _current = current;
        _clock = clock;
    }

    // حسابات الأصول المقترحة وفق الشجرة (لا إنشاء حسابات جديدة)
    private static readonly (string Name, string Asset, string Acc, int Life)[] Presets =
    [
        ("الأثاث والتجهيزات", "120101", "120201", 120),
        ("أجهزة الحاسب", "120102", "120202", 48),
        ("السيارات", "120103", "120203", 60),
    ];

    /// <summary>
    /// Resolves each preset's codes to account ids. A code whose account is missing, inactive or
    /// not postable yields a null id instead of an error, so the caller can see which category
    /// accounts are unusable.
    /// </summary>
    public async Task<IReadOnlyList<AssetCategoryView>> ListCategoriesAsync(CancellationToken ct = default)
    {
        _current.Demand("assets.view");
        var all = await _accounts.ListAsync(_current.TenantId, ct);
        Guid? Find(string code) => all.FirstOrDefault(a => a.Code == code && a.IsActive && a.IsPostable)?.Id;
        return Presets.Select(p => new AssetCategoryView(p.Name, Find(p.Asset), Find(p.Acc), Find(ExpenseCode), p.Life)).ToList();
    }

    public async Task<IReadOnlyList<AssetView>> ListAsync(CancellationToken ct = default)
    {
        _current.Demand("assets.view");
        var all = (await _accounts.ListAsync(_current.TenantId, ct)).ToDictionary(a => a.Id);
        // An account id not found in the tenant's list renders as an empty string, so the listing
        // does not fail.
        string Name(Guid id) => all.TryGetValue(id, out var a) ? $"{a.Code} — {a.NameAr}" : "";
        var assets = await _documents.ListAssetsAsync(_current.TenantId, ct);
        return assets.OrderBy(a => a.Number, StringComparer.Ordinal).Select(a => new AssetView(
            a.Id, a.Number, a.Name, a.Category, a.SerialNumber, a.Location,
            a.AcquisitionDate, a.DepreciationStart, a.Cost, a.SalvageValue, a.UsefulLifeMonths,
            a.MonthlyAmount, a.AccumulatedDepreciation, a.BookValue, a.DepreciatedThrough, a.Status,
            a.DisposedOn, a.DisposalProceeds, a.DisposalGainLoss,
            Name(a.AssetAccountId), Name(a.AccumulatedAccountId), Name(a.ExpenseAccountId))).ToList();
    }

    public Task<DocumentPostResult> RegisterAsync(AssetInput r, CancellationToken ct = default)
    {
        _current.Demand("assets.manage");
        // Funding decides the extra permission: AlreadyRecorded needs only assets.manage, Treasury
        // also needs treasury.payment, and any other funding also needs purchases.post.
        if (r.Funding != AssetFunding.AlreadyRecorded)
            _current.Demand(r.Funding == AssetFunding.Treasury ? "treasury.payment" : "purchases.post");
        if (r.VatAmount < 0) throw new ValidationException("asset.vat", "الضريبة لا تكون سالبة.");
        // Opening accumulated depreciation is accepted only for AlreadyRecorded assets, which get
        // no purchase entry in this method.
        if (r.OpeningAccumulated > 0 && r.Funding != AssetFunding.AlreadyRecorded)
            throw new ValidationException("asset.opening_funding",
                "الإهلاك المتراكم الافتتاحي لأصل مسجل مسبقاً فقط (اختر «مسجل في الدفاتر»).");

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // All three accounts are checked before a number is drawn or the asset is built. The
            // asset and accumulated accounts must both be of type Asset, and the expense account
            // must be of type Expense.
            await AccountAsync(r.AssetAccountId, AccountType.Asset, "حساب الأصل", t);
            await AccountAsync(r.AccumulatedAccountId, AccountType.Asset, "حساب مجمع الإهلاك", t);
            await AccountAsync(r.ExpenseAccountId, AccountType.Expense, "حساب مصروف الإهلاك", t);

            // The number's date is today for AlreadyRecorded assets and the acquisition date
            // otherwise. DepreciationStart falls back to AcquisitionDate when it is not given.
            var number = await _numbering.NextAsync(_current.TenantId, "FA", r.Funding == AssetFunding.AlreadyRecorded ? _clock.Today : r.AcquisitionDate, t);
            var asset = new FixedAsset(_current.TenantId, number, r.Name, r.Category, r.SerialNumber, r.Location,
                r.AssetAccountId, r.AccumulatedAccountId, r.ExpenseAccountId, r.AcquisitionDate,
                r.DepreciationStart ?? r.AcquisitionDate, r.Cost, r.SalvageValue, r.UsefulLifeMonths,
                r.OpeningAccumulated, r.OpeningThrough, r.Notes, _current.UserId, _clock.UtcNow);
            _documents.Add(asset);

            // قيد الشراء: مدين الأصل + ضريبة الوارد / دائن الصندوق أو المورد — مرحل تلقائياً
            if (r.Funding != AssetFunding.AlreadyRecorded)
            {
                // Only the VAT is rounded here; Cost is used exactly as the FixedAsset holds it.
                var vat = MoneyMath.Round(r.VatAmount);
                var desc = "شراء أصل " + number + " — " + asset.Name;
                var roleLines = new List<PostingLine>();
                var accountLines = new List<AccountPostingLine>
                {
                    new(asset.AssetAccountId, asset.Cost, 0, desc),
                };
                // VAT is posted through AccountRole.InputVat rather than a chosen account, and
                // only when it is positive after rounding.
                if (vat > 0) roleLines.Add(new PostingLine(AccountRole.InputVat, vat, 0, "ضريبة مدخلات " + number));

                // The credit is Cost + vat, so the entry balances. For example, with cost 10,000
                // and VAT 1,500, the asset is debited 10,000, input VAT is debited 1,500, and the
                // treasury account is credited 11,500.
                if (r.Funding == AssetFunding.Treasury)
                    accountLines.Add(new AccountPostingLine(await TreasuryAsync(r.TreasuryAccountId, t), 0, asset.Cost + vat, desc));
                else
                {
                    // A missing SupplierId is looked up as Guid.Empty; a null result raises the
                    // supplier validation error. The payable line carries sup.Id as its party.
                    var sup = await _parties.GetSupplierAsync(_current.TenantId,
                        r.SupplierId ?? Guid.Empty, t) ?? throw new ValidationException("asset.supplier", "اختر المورد.");
                    roleLines.Add(new PostingLine(AccountRole.AccountsPayable, 0, asset.Cost + vat,
                        desc + " — " + sup.NameAr, sup.Id));
                }

                // The idempotency key uses the caller's IdempotencyKey when given and the new
                // asset id otherwise. The entry and its date both use the acquisition date.
                var entry = await _posting.PostAsync(new AutoPostingRequest(
                    JournalSource.PurchaseInvoice, asset.Id, number, r.AcquisitionDate, r.AcquisitionDate,
                    desc, roleLines, "asset-acquire:" + (r.IdempotencyKey ?? asset.Id.ToString()), null, accountLines), t);
                asset.LinkAcquisition(entry.EntryId);
            }

            await _audit.WriteAsync(_current.TenantId, _current.UserId, "asset.register", "fixed_asset", asset.Id,
                new { number, asset.Name, asset.Cost, asset.SalvageValue, asset.UsefulLifeMonths, funding = r.Funding.ToString(), vat = r.VatAmount }, t);
            await _uow.SaveChangesAsync(t);
            // The reported amount is the asset cost, whatever VAT was posted.
            return new DocumentPostResult(asset.Id, number, asset.Cost, false);
        }, ct);
    }

    /// <summary>
    /// An account is rejected when it does not exist, is not postable, is inactive, or is not of
    /// the expected type, in that order.
    /// </summary>
    private async Task<Account> AccountAsync(Guid id, AccountType type, string label, CancellationToken ct)
    {
        var a = await _accounts.GetAsync(_current.TenantId, id, ct) ?? throw new ValidationException("asset.account", $"{label} غير موجود.");
        if (!a.IsPostable || !a.IsActive) throw new ValidationException("asset.account", $"{label} ({a.Code}) غير قابل للترحيل.");
        if (a.Type != type) throw new ValidationException("asset.account_type", $"{label} ({a.Code}) يجب أن يكون من نوع {(type == AccountType.Asset ? "الأصول" : "المصروفات")}.");
        return a;
    }

    /// <summary>
    /// Accepts the id if it is the account mapped to the Cash or Bank role. Failing that, it
    /// accepts the id if any active bank account uses it. A null id is rejected at once.
    /// </summary>
    private async Task<Guid> TreasuryAsync(Guid? id, CancellationToken ct)
    {
        var tid = id ?? throw new ValidationException("asset.treasury", "اختر الصندوق أو الحساب البنكي.");
        var map = await _accounts.GetMappingsAsync(_current.TenantId, ct);
        var isCash = (map.TryGetValue(AccountRole.Cash, out var c) && c == tid)
            || (map.TryGetValue(AccountRole.Bank, out var b) && b == tid);
        if (!isCash)
            isCash = (await _documents.ListBankAccountsAsync(_current.TenantId, ct)).Any(x => x.IsActive && x.AccountId == tid);
        if (!isCash) throw new ValidationException("asset.treasury", "الحساب المختار ليس صندوقاً ولا بنكاً.");
        return tid;
    }

    /// <summary> معاينة مستحقات الإهلاك حتى شهر معين. </summary>
    public async Task<IReadOnlyList<DepreciationPreviewLine>> PreviewAsync(DateOnly periodEnd, CancellationToken ct = default)
    {
        _current.Demand("assets.view");
        // periodEnd is moved to its month end, so any day in a month gives the same cutoff as
        // RunAsync.
        var end = FixedAsset.MonthEnd(periodEnd);
        var assets = await _documents.ListAssetsAsync(_current.TenantId, ct);
        // Read-only projection: each asset with a positive DueThrough shows its accumulated
        // depreciation and book value as they would stand after that amount is posted.
        return assets.Select(a => new { a, due = a.DueThrough(end) }).Where(x => x.due > 0)
            .OrderBy(x => x.a.Number, StringComparer.Ordinal)
            .Select(x => new DepreciationPreviewLine(x.a.Id, x.a.Number, x.a.Name, x.due,
                x.a.AccumulatedDepreciation + x.due, x.a.BookValue - x.due)).ToList();
    }

    public Task<DocumentPostResult> RunAsync(DateOnly periodEnd, CancellationToken ct = default)
    {
        _current.Demand("assets.depreciate");
        var end = FixedAsset.MonthEnd(periodEnd);
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var all = await _documents.ListAssetsAsync(_current.TenantId, t);
            var assets = all.Select(a => new { a, due = a.DueThrough(end) })
                .Where(x => x.due > 0).OrderBy(x => x.a.Number, StringComparer.Ordinal).ToList();
            // Nothing due means no run, number or journal entry is created.
            if (assets.Count == 0)
                throw new ValidationException("depreciation.nothing", $"لا يوجد إهلاك مستحق حتى {end:yyyy/MM}.");

            var number = await _numbering.NextAsync(_current.TenantId, "DP", end, t);
            var run = new DepreciationRun(_current.TenantId, number, end, _current.UserId, _clock.UtcNow);
            var accountLines = new List<AccountPostingLine>();
            foreach (var x in assets)
            {
                // CancelLastRunAsync later restores each asset from the Amount,
                // PreviousAccumulated, PreviousThrough and PreviousStatus held on the run's lines.
                run.Add(x.a, x.due);
                var desc = $"إهلاك {x.a.Number} {x.a.Name} حتى {end:yyyy/MM}";
                // Each asset adds a balanced pair: a debit to its expense account and an equal
                // credit to its accumulated account. With 250 due, that is 250 debit and 250
                // credit, so the whole entry balances without role lines.
                accountLines.Add(new AccountPostingLine(x.a.ExpenseAccountId, x.due, 0, desc));
                accountLines.Add(new AccountPostingLine(x.a.AccumulatedAccountId, 0, x.due, desc));
            }
            _documents.Add(run);
            var entry = await _posting.PostAsync(new AutoPostingRequest(
                JournalSource.Depreciation, run.Id, number, end, end,
                $"إهلاك الأصول الثابتة حتى {end:yyyy/MM} — {assets.Count} أصل", [],
                "depreciation:" + run.Id, null, accountLines), t);
            // The linked JournalEntryId is what CancelLastRunAsync reverses.
            run.LinkJournal(entry.EntryId);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "depreciation.run", "depreciation_run", run.Id,
                new { number, periodEnd = end, run.Total, assets = assets.Count }, t);
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(run.Id, number, run.Total, false);
        }, ct);
    }

    /// <summary>
    /// Sorts newest first by CreatedAt, then by Number descending. The last flag marks the first
    /// run that is not cancelled, which is the only run CancelLastRunAsync accepts.
    /// </summary>
    public async Task<IReadOnlyList<DepreciationRunView>> ListRunsAsync(CancellationToken ct = default)
    {
        _current.Demand("assets.view");
        var all = (await _documents.ListDepreciationRunsAsync(_current.TenantId, ct))
            .OrderByDescending(r => r.CreatedAt).ThenByDescending(r => r.Number, StringComparer.Ordinal).ToList();
        var last = all.FirstOrDefault(r => !r.IsCancelled);
        return all.Select(r => new DepreciationRunView(r.Id, r.Number, r.PeriodEnd, r.Total,
            r.Lines.Count, r.IsCancelled, r.CreatedAt, ReferenceEquals(r, last))).ToList();
    }

    /// <summary> إلغاء آخر دورة إهلاك: يقيّد قيد عكسي ويعيد تراكم كل أصل. </summary>
    public Task CancelLastRunAsync(Guid runId, CancellationToken ct = default)
    {
        _current.Demand("assets.depreciate");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // Uses the same ordering as ListRunsAsync, so the run flagged as last there is runs[0]
            // here.
            var runs = (await _documents.ListDepreciationRunsAsync(_current.TenantId, t))
                .Where(r => !r.IsCancelled)
                .OrderByDescending(r => r.CreatedAt).ThenByDescending(r => r.Number, StringComparer.Ordinal).ToList();
            var run = runs.FirstOrDefault(r => r.Id == runId) ?? throw new NotFoundException("depreciation.not_found", "الدورة غير موجودة أو ملغاة.");
            // Runs must be undone newest first, because each line's previous values describe the
            // asset as it stood before that run.
            if (runs[0].Id != run.Id) throw new ValidationException("depreciation.not_last",
                "ألغِ الدورة الأحدث " + runs[0].Number + " أولاً.");

            var assets = (await _documents.ListAssetsAsync(_current.TenantId, t)).ToDictionary(a => a.Id);
            foreach (var line in run.Lines)
                assets[line.AssetId].RevertDepreciation(line.Amount, line.PreviousAccumulated, line.PreviousThrough, line.PreviousStatus);

            // The reversal is dated at the run's period end. JournalEntryId was set by LinkJournal
            // when the run was posted.
            var entry = await _posting.ReverseSystemEntryAsync(run.JournalEntryId!.Value, run.PeriodEnd,
                "إلغاء دورة الإهلاك " + run.Number, t);
            run.Cancel(entry.EntryId);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "depreciation.cancel", "depreciation_run", run.Id,
                new { number = run.Number, total = run.Total }, t);
            await _uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }

    /// <summary> جدول أقساط أصلٍ شهرياً على طول عمره المفيد. </summary>
    public async Task<IReadOnlyList<ScheduleRow>> ScheduleAsync(Guid assetId, CancellationToken ct = default)
    {
        _current.Demand("assets.view");
        var a = await _documents.GetAssetAsync(_current.TenantId, assetId, ct) ?? throw new NotFoundException("asset.not_found", "الأصل غير موجود.");
        var rows = new List<ScheduleRow>();
        decimal prev = 0;
        // One row per month of useful life, starting with the DepreciationStart month.
        for (var i = 0; i < a.UsefulLifeMonths; i++)
        {
            var end = FixedAsset.MonthEnd(a.DepreciationStart.AddMonths(i));
            var sched = a.ScheduledAccumulated(end);
            // The monthly amount is the change in scheduled accumulated depreciation since the
            // previous row. Book value is cost minus that accumulated amount. The last flag is
            // true for months up to DepreciatedThrough, meaning the month is already posted.
            rows.Add(new ScheduleRow(end, sched - prev, sched, a.Cost - sched,
                a.DepreciatedThrough is { } dt && end <= dt));
            prev = sched;
        }
        return rows;
    }

    public Task<DocumentPostResult> DisposeAsync(AssetDisposalRequest r, CancellationToken ct = default)
    {
        _current.Demand("assets.manage");
        if (r.VatAmount < 0) throw new ValidationException("asset.vat", "الضريبة لا تكون سالبة.");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var asset = await _documents.GetAssetAsync(_current.TenantId, r.AssetId, t) ?? throw new NotFoundException("asset.not_found", "الأصل غير موجود.");
            // Dispose returns the gain (positive) or loss (negative) and records the proceeds,
            // which are then read back from the asset.
            var gainLoss = asset.Dispose(r.Date, r.Proceeds);
            var proceeds = asset.DisposalProceeds!.Value;
            var vat = MoneyMath.Round(r.VatAmount);
            // A write-off with no sale proceeds cannot carry output VAT.
            if (proceeds == 0 && vat > 0)
                throw new ValidationException("asset.vat", "لا ضريبة على إتلاف بلا قيمة بيع.");

            // قيد الاستبعاد (مجمع + صندوق + ضريبة الخارج − الأصل ± أرباح/خسائر الاستبعاد)
            var desc = $"{(proceeds > 0 ? "بيع" : "استبعاد")} الأصل {asset.Number} — {asset.Name}" + (string.IsNullOrWhiteSpace(r.Reason) ? "" : " (" + r.Reason.Trim() + ")");
            var lines = new List<AccountPostingLine>();
            var roleLines = new List<PostingLine>();
            // For the entry to balance, gainLoss must equal proceeds minus (cost minus
            // accumulated). For example, cost 10,000, accumulated 7,000, proceeds 4,000 and VAT
            // 600 give debits of 7,000 + 4,600 and credits of 10,000 + 600 + a 1,000 gain.
            if (asset.AccumulatedDepreciation > 0)
                lines.Add(new AccountPostingLine(asset.AccumulatedAccountId, asset.AccumulatedDepreciation, 0, desc));
            // The treasury account is validated only when money is received, so a pure write-off
            // needs none.
            if (proceeds + vat > 0)
                lines.Add(new AccountPostingLine(await TreasuryAsync(r.TreasuryAccountId, t), proceeds + vat, 0, desc));
            lines.Add(new AccountPostingLine(asset.AssetAccountId, 0, asset.Cost, desc));
            if (vat > 0)
                roleLines.Add(new PostingLine(AccountRole.OutputVat, 0, vat, "ضريبة مخرجات " + asset.Number));
            // A gain is credited and a loss is debited with its sign flipped; a zero result adds
            // no line and needs no gain/loss account.
            if (gainLoss != 0)
            {
                var gl = await GainLossAccountAsync(t);
                lines.Add(gainLoss > 0
                    ? new AccountPostingLine(gl, 0, gainLoss, desc)
                    : new AccountPostingLine(gl, -gainLoss, 0, desc));
            }
            // The idempotency key depends only on the asset id.
            var entry = await _posting.PostAsync(new AutoPostingRequest(
                JournalSource.PurchaseInvoice, asset.Id, asset.Number, r.Date, r.Date,
                desc, roleLines, $"asset-dispose:{asset.Id}", null, lines), t);
            asset.LinkDisposal(entry.EntryId);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "asset.dispose", "fixed_asset", asset.Id,
                new { asset.Number, date = r.Date, proceeds, vat, gainLoss, accumulated = asset.AccumulatedDepreciation }, t);
            await _uow.SaveChangesAsync(t);
            // The reported amount is the gain or loss, not the proceeds.
            return new DocumentPostResult(asset.Id, asset.Number, gainLoss, false);
        }, ct);
    }

    /// <summary>
    /// Returns the account with code 4503, or creates it under the account with code 45, taking the
    /// parent's type. It calls SaveChangesAsync right after adding the new account, before the
    /// disposal entry's own save.
    /// </summary>
    private async Task<Guid> GainLossAccountAsync(CancellationToken ct)
    {
        var acc = await _accounts.GetByCodeAsync(_current.TenantId, GainLossCode, ct);
        if (acc is not null) return acc.Id;
        var parent = await _accounts.GetByCodeAsync(_current.TenantId, "45", ct)
            ?? throw new ValidationException("asset.gain_account", "لا يوجد حساب «إيرادات أخرى» (45) لإنشاء حساب أرباح وخسائر استبعاد الأصول. أنشئ الحساب 4503 يدوياً.");
        var created = new Account(_current.TenantId, GainLossCode, "أرباح وخسائر استبعاد الأصول", "Gain/Loss on Asset Disposal",
            parent.Type, parent, isPostable: true, isSystem: false);
        _accounts.Add(created);
        await _uow.SaveChangesAsync(ct);
        return created.Id;
    }
}
