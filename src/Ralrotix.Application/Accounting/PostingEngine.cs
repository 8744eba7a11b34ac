/*
 * Posts a draft journal entry and returns the number it is given. PostingEngine first checks the
 * optional license gate and that the entry is a draft. It then makes sure an open fiscal period
 * and an open fiscal year cover the posting date, and that each line's account, cost center and
 * project is valid. Next it adds a rounding line if one is needed and has the entry validate
 * itself. Finally it draws the next number from a per-year sequence, marks the entry posted and
 * writes an audit record.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Licensing;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Fiscal;

namespace Ralrotix.Application.Accounting;

/// <summary>
/// خدمة ترحيل القيود اليومية.
/// </summary>
public sealed class PostingEngine
{
    private readonly IAccountRepository _accounts;
    private readonly IFiscalRepository _fiscal;
    private readonly INumberSequenceRepository _sequences;
    private readonly AuditService _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Optional license gate; when it is null, the posting permission check is skipped.
    /// </summary>
    private readonly ILicenseGate? err;

    public PostingEngine(
        IAccountRepository accounts, IFiscalRepository fiscal, INumberSequenceRepository sequences,
        AuditService audit, IClock clock, ILicenseGate? license = null)
    {
        _accounts = accounts;
        _fiscal = fiscal;
        _sequences = sequences;
        _audit = audit;
        _clock = clock;
        err = license;
    }

    /// <summary>
    /// Any failed check throws before the sequence is drawn, so rejected entries consume no number.
    /// </summary>
    public async Task<string> PostAsync(JournalEntry entry, Guid userId, CancellationToken ct)
    {
        err?.DemandCanPost();

        if (entry.Status != JournalStatus.Draft)
            throw new ConflictException("journal.not_draft", "القيد ليس مسودة.");

        // الفترة والسنة
        var period = await _fiscal.GetPeriodForDateAsync(entry.TenantId, entry.PostingDate, ct)
            ?? throw new ValidationException("period.not_found", $"لا توجد فترة مالية تشمل تاريخ الترحيل {entry.PostingDate:yyyy-MM-dd}.");
        if (period.Status != FiscalStatus.Open)
            throw new ValidationException("period.closed", $"الفترة المالية لتاريخ {entry.PostingDate:yyyy-MM-dd} مقفلة ولا يمكن الترحيل عليها.");
        // The year is looked up through the period's FiscalYearId, so both the period and its year
        // must be open.
        var year = await _fiscal.GetYearAsync(entry.TenantId, period.FiscalYearId, ct)
            ?? throw new ValidationException("fiscal_year.not_found", "السنة المالية غير موجودة.");
        if (year.Status != FiscalStatus.Open)
            throw new ValidationException("fiscal_year.closed", "السنة المالية مقفلة.");

        // الحسابات: موجودة، نشطة، قابلة للترحيل، وتطابق عملة القيد
        var lines = entry.Lines;
        // Distinct ids let all accounts be fetched in one call, even when several lines share an
        // account.
        var accountIds = lines.Select(l => l.AccountId).Distinct().ToList();
        var accounts = (await _accounts.GetManyAsync(entry.TenantId, accountIds, ct)).ToDictionary(a => a.Id);
        foreach (var line in lines)
        {
            if (!accounts.TryGetValue(line.AccountId, out var account))
                throw new ValidationException("journal.account_not_found", $"الحساب في السطر {line.LineNo} غير موجود.");
            if (!account.IsActive)
                throw new ValidationException("journal.account_inactive", $"الحساب {account.Code} موقوف.");
            if (!account.IsPostable)
                throw new ValidationException("journal.account_header", $"الحساب {account.Code} حساب رئيسي ولا يقبل الترحيل المباشر.");
            // A null account currency accepts any entry currency; otherwise the two must match
            // exactly.
            if (account.CurrencyCode is not null && account.CurrencyCode != entry.CurrencyCode)
                throw new ValidationException("journal.account_currency", $"الحساب {account.Code} يقبل العملة {account.CurrencyCode} فقط.");
            // Rounding lines are exempt from the cost-center requirement.
            if (account.RequiresCostCenter && line.CostCenterId is null && !line.IsRounding)
                throw new ValidationException("journal.cost_center_required", $"الحساب {account.Code} يتطلب مركز تكلفة.");
        }

        // مرجعيات البعد موجودة
        var centerIds = lines.Where(l => l.CostCenterId is not null).Select(l => l.CostCenterId!.Value).Distinct().ToList();
        // Any missing id makes the existing count smaller than the requested count; for example, 3
        // requested but 2 found is rejected.
        if (centerIds.Count > 0 && await _accounts.CountExistingCostCentersAsync(entry.TenantId, centerIds, ct) != centerIds.Count)
            throw new ValidationException("journal.cost_center_not_found", "مركز تكلفة غير موجود.");
        var projectIds = lines.Where(l => l.ProjectId is not null).Select(l => l.ProjectId!.Value).Distinct().ToList();
        if (projectIds.Count > 0 && await _accounts.CountExistingProjectsAsync(entry.TenantId, projectIds, ct) != projectIds.Count)
            throw new ValidationException("journal.project_not_found", "مشروع غير موجود.");

        // فرق التقريب يصبح سطراً على الحساب المحدد في الإعدادات
        if (entry.BaseRoundingDifference != 0m)
        {
            var mappings = await _accounts.GetMappingsAsync(entry.TenantId, ct);
            if (!mappings.TryGetValue(AccountRole.RoundingDifference, out var roundingAccount))
                throw new ValidationException("mapping.missing", "لم يتم تحديد حساب فروقات التقريب.");
            // The rounding line is added before Validate, so balance validation sees the corrected
            // totals.
            entry.AddBaseRoundingLine(roundingAccount);
        }

        entry.Validate();

        // التسلسل وقفل القيد
        var seq = await _sequences.NextAsync(entry.TenantId, $"JE-{year.Name}", ct);
        // The number is zero-padded to six digits with invariant culture; for year name "FY1" and
        // sequence 42, it becomes "JE-FY1-000042".
        var number = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"JE-{year.Name}-{seq:D6}");
        entry.MarkPosted(number, period.Id, userId, _clock.UtcNow);

        // The audit record is written after MarkPosted, so it captures the final number and base
        // debit total.
        await _audit.WriteAsync(entry.TenantId, userId, "journal.post", "journal_entry", entry.Id,
            new { number, Source = entry.Source.ToString(), entry.SourceId, entry.PostingDate, @base = entry.TotalDebitBase, lines = entry.Lines.Count }, ct);
        return number;
    }
}
