/*
 * Application service for a tenant's chart of accounts: it lists accounts as flat views, creates
 * root or child accounts, renames them and deactivates them. Every method first demands a
 * permission from the current user and passes the current tenant to each repository lookup. Each
 * mutating method changes the entity, writes an audit entry and calls SaveChangesAsync last.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;

namespace Ralrotix.Application.Accounting;

public sealed record AccountView(Guid Id, string Code, string NameAr, string NameEn, AccountType Type,
    Guid? ParentId, int Level, bool IsPostable, bool IsActive, bool IsSystem, string? CurrencyCode);

/// <summary>
/// <paramref name="Type"/> may be omitted when <paramref name="ParentCode"/> is given — the account
/// then inherits its parent's type (a child account always carries its parent's type).
/// </summary>
public sealed record CreateAccountCommand(string Code, string NameAr, string NameEn,
    string? ParentCode, AccountType? Type, bool IsPostable, string? CurrencyCode = null);

public sealed class AccountService(
    IAccountRepository accounts,
    IJournalRepository journals,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current)
{
    public async Task<IReadOnlyList<AccountView>> ListAsync(CancellationToken ct = default)
    {
        current.Demand("accounts.view");
        var all = await accounts.ListAsync(current.TenantId, ct);

        // Ordinal comparison sorts by character value regardless of culture, so "1100" comes
        // before "12", which comes before "2".
        var ordered = all.OrderBy(a => a.Code, StringComparer.Ordinal);
        return ordered.Select(ToView).ToList();
    }

    public async Task<Guid> CreateAsync(CreateAccountCommand cmd, CancellationToken ct = default)
    {
        current.Demand("accounts.manage");
        // The code is trimmed both here and when stored, so " 1100" collides with an existing
        // "1100".
        if (await accounts.GetByCodeAsync(current.TenantId, cmd.Code.Trim(), ct) is not null)
            throw new ConflictException("account.duplicate_code", "رمز الحساب مستخدم مسبقاً.");

        Account? parent = null;
        // A null ParentCode makes a root account, but a ParentCode that matches no account throws
        // instead of falling back to a root.
        if (cmd.ParentCode is not null)
        {
            parent = await accounts.GetByCodeAsync(current.TenantId, cmd.ParentCode.Trim(), ct)
                ?? throw new NotFoundException("account.parent_not_found", "الحساب الأب غير موجود.");
        }

        // A child account always inherits its parent's type; only a root needs an explicit type.
        var type = parent is not null ? parent.Type
            : cmd.Type ?? throw new ValidationException("account.type_required", "نوع الحساب مطلوب للحساب الرئيسي.");

        // The trimmed code and the resolved type are stored, so a Type given alongside a
        // ParentCode is ignored.
        var account = new Account(current.TenantId, cmd.Code.Trim(), cmd.NameAr, cmd.NameEn, type, parent,
            cmd.IsPostable, false, cmd.CurrencyCode);
        accounts.Add(account);
        await audit.WriteAsync(current.TenantId, current.UserId, "account.create", "account", account.Id,
            new { account.Code, account.NameAr, Type = type.ToString(), account.IsPostable }, ct);
        await uow.SaveChangesAsync(ct);
        return account.Id;
    }

    public async Task RenameAsync(Guid accountId, string nameAr, string nameEn, CancellationToken ct = default)
    {
        current.Demand("accounts.manage");
        var account = await accounts.GetAsync(current.TenantId, accountId, ct)
            ?? throw new NotFoundException("account.not_found", "الحساب غير موجود.");
        // The old name must be read before Rename, because afterwards NameAr holds the new value;
        // only the Arabic names go into the audit entry.
        var oldName = account.NameAr;
        account.Rename(nameAr, nameEn);
        await audit.WriteAsync(current.TenantId, current.UserId, "account.rename", "account", account.Id,
            new { account.Code, OldName = oldName, NewName = account.NameAr }, ct);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Deactivate is the "void" for accounts — an account with children cannot be deactivated.
    /// Whether the account has postings is recorded in the audit entry.
    /// </summary>
    public async Task DeactivateAsync(Guid accountId, CancellationToken ct = default)
    {
        current.Demand("accounts.manage");
        var account = await accounts.GetAsync(current.TenantId, accountId, ct)
            ?? throw new NotFoundException("account.not_found", "الحساب غير موجود.");

        // Only children block deactivation; postings do not.
        if (await accounts.HasChildrenAsync(current.TenantId, accountId, ct))
            throw new ValidationException("account.has_children", "لا يمكن إيقاف حساب له حسابات فرعية.");

        account.Deactivate();
        await audit.WriteAsync(current.TenantId, current.UserId, "account.deactivate", "account", account.Id,
            new { account.Code, HasPostings = await journals.AccountHasPostingsAsync(current.TenantId, accountId, ct) }, ct);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Copies each entity field into the view one-to-one, in the record's parameter order.
    /// </summary>
    private static AccountView ToView(Account a) =>
        new(a.Id, a.Code, a.NameAr, a.NameEn, a.Type, a.ParentId, a.Level, a.IsPostable, a.IsActive, a.IsSystem, a.CurrencyCode);
}
