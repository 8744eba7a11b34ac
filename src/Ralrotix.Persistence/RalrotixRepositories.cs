/*
 * Reads and stages entities for tenancy, identity, chart of accounts, fiscal periods and journal
 * entries through one shared EF Core context. Add methods only stage new entities in the context,
 * and nothing here saves, so a caller must save on that same context to persist them. List queries
 * mostly use AsNoTracking and return detached snapshots. Single-entity getters track their
 * results, so edits to them are written on the next save. Where two interfaces declare the same
 * signature, explicit interface implementations keep the members apart.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Fiscal;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Tenancy;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Workstations;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

/// <summary>One EF-backed implementation of every repository interface.</summary>
public sealed partial class RalrotixRepositories : ITenantRepository, IUserRepository, IAccountRepository, IFiscalRepository, IJournalRepository, ITaxCodeRepository, IAuditLogRepository, INumberSequenceRepository, IApprovalRepository, IPartyRepository, ICatalogRepository, IInventoryRepository, IDocumentRepository, IWorkstationRepository, IPrintSettingsRepository, IWorkshopRepository, IGroceryRepository, IFoodServiceRepository
{
    /// <summary>
    /// The one context every method queries and stages into, so all repositories here share a
    /// single change tracker and save boundary.
    /// </summary>
    private RalrotixDbContext _db;
    public RalrotixRepositories(RalrotixDbContext db) => _db = db;

    // Tenancy
    public Task<bool> CodeExistsAsync(string code, CancellationToken ct = default) => _db.Tenants.AnyAsync(t => t.Code == code, ct);
    /// <summary>
    /// Returns null when no tenant has the code; the result is tracked.
    /// </summary>
    public Task<Tenant?> GetByCodeAsync(string code, CancellationToken ct = default) => _db.Tenants.FirstOrDefaultAsync(t => t.Code == code, ct);
    public Task<Tenant?> GetAsync(Guid tenantId, CancellationToken ct = default) => _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId, ct);
    /// <summary>
    /// Untracked snapshot ordered by Code; an unknown tenant yields an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<Branch>> ListBranchesAsync(Guid tenantId, CancellationToken ct = default) =>
        await _db.Branches.AsNoTracking().Where(b => b.TenantId == tenantId).OrderBy(b => b.Code).ToListAsync(ct);
    public async Task<IReadOnlyList<Warehouse>> ListWarehousesAsync(Guid tenantId, CancellationToken ct = default) =>
        await _db.Warehouses.AsNoTracking().Where(w => w.TenantId == tenantId).OrderBy(w => w.Code).ToListAsync(ct);
    /// <summary>
    /// The Add overloads do not touch the database until the context is saved.
    /// </summary>
    public void Add(Tenant tenant) => _db.Tenants.Add(tenant);
    public void Add(Branch branch) => _db.Branches.Add(branch);
    public void Add(Warehouse warehouse) => _db.Warehouses.Add(warehouse);
    public Task<Warehouse?> GetWarehouseAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.Warehouses.FirstOrDefaultAsync(w => w.TenantId == tenantId && w.Id == id, ct);

    // Identity & Access
    public Task<User?> FindByUserNameAsync(Guid tenantId, string normalizedUserName, CancellationToken ct = default) =>
        _db.Users.IgnoreQueryFilters().Include(u => u.Roles).FirstOrDefaultAsync(u => u.TenantId == tenantId && u.UserName == normalizedUserName, ct);
    /// <summary>
    /// Implemented explicitly because the tenant lookup already owns the public GetAsync name.
    /// Unlike FindByUserNameAsync, this keeps global query filters, so a user hidden by a filter
    /// returns null here.
    /// </summary>
    Task<User?> IUserRepository.GetAsync(Guid tenantId, Guid userId, CancellationToken ct) =>
        _db.Users.Include(u => u.Roles).FirstOrDefaultAsync(u => u.TenantId == tenantId && u.Id == userId, ct);
    public async Task<IReadOnlyList<User>> ListAsync(Guid tenantId, CancellationToken ct = default) =>
        await _db.Users.AsNoTracking().Include(u => u.Roles).Where(u => u.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// Filters are bypassed and the tenant is checked explicitly. Ids with no matching role are
    /// dropped silently, so the list can be shorter than roleIds, and an empty roleIds gives an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<Role>> GetRolesAsync(Guid tenantId, IReadOnlyCollection<Guid> roleIds, CancellationToken ct = default) =>
        await _db.Roles.IgnoreQueryFilters().AsNoTracking().Include(r => r.Permissions)
            .Where(r => r.TenantId == tenantId && roleIds.Contains(r.Id)).ToListAsync(ct);
    public async Task<IReadOnlyList<Role>> ListRolesAsync(Guid tenantId, CancellationToken ct = default) =>
        await _db.Roles.AsNoTracking().Include(r => r.Permissions).Where(r => r.TenantId == tenantId).ToListAsync(ct);
    public Task<Role?> GetRoleByCodeAsync(Guid tenantId, string code, CancellationToken ct = default) =>
        _db.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Code == code, ct);
    public void Add(User user) => _db.Users.Add(user);
    public void Add(Role role) => _db.Roles.Add(role);

    // Chart of Accounts
    async Task<IReadOnlyList<Account>> IAccountRepository.ListAsync(Guid tenantId, CancellationToken ct) =>
        await _db.Accounts.AsNoTracking().Where(a => a.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// Unknown or other-tenant ids are omitted rather than reported, so callers compare counts to
    /// detect gaps.
    /// </summary>
    public async Task<IReadOnlyList<Account>> GetManyAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default) =>
        await _db.Accounts.AsNoTracking().Where(a => a.TenantId == tenantId && ids.Contains(a.Id)).ToListAsync(ct);
    Task<Account?> IAccountRepository.GetAsync(Guid tenantId, Guid id, CancellationToken ct) =>
        _db.Accounts.FirstOrDefaultAsync(a => a.TenantId == tenantId && a.Id == id, ct);
    public Task<Account?> GetByCodeAsync(Guid tenantId, string code, CancellationToken ct = default) =>
        _db.Accounts.FirstOrDefaultAsync(a => a.TenantId == tenantId && a.Code == code, ct);
    /// <summary>
    /// True when any account in the tenant names this one as its parent.
    /// </summary>
    public Task<bool> HasChildrenAsync(Guid tenantId, Guid accountId, CancellationToken ct = default) =>
        _db.Accounts.AnyAsync(a => a.TenantId == tenantId && a.ParentId == accountId, ct);
    /// <summary>
    /// Builds Role to AccountId. If two mappings in a tenant share a Role, dictionary building
    /// throws on the duplicate key.
    /// </summary>
    public async Task<IReadOnlyDictionary<AccountRole, Guid>> GetMappingsAsync(Guid tenantId, CancellationToken ct = default) =>
        await _db.AccountMappings.AsNoTracking().Where(m => m.TenantId == tenantId).ToDictionaryAsync(m => m.Role, m => m.AccountId, ct);
    /// <summary>
    /// Counts only active matching rows, so callers can compare the count to ids.Count. With three
    /// distinct ids where one is inactive, the count is 2. A repeated id is counted once, which
    /// also lowers the count.
    /// </summary>
    public Task<int> CountExistingCostCentersAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default) =>
        _db.CostCenters.CountAsync(c => c.TenantId == tenantId && c.IsActive && ids.Contains(c.Id), ct);
    public Task<int> CountExistingProjectsAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default) =>
        _db.Projects.CountAsync(p => p.TenantId == tenantId && p.IsActive && ids.Contains(p.Id), ct);
    public void Add(Account account) => _db.Accounts.Add(account);
    public void Add(AccountMapping mapping) => _db.AccountMappings.Add(mapping);
    public void Add(CostCenter costCenter) => _db.CostCenters.Add(costCenter);
    public void Add(Project project) => _db.Projects.Add(project);

    // Fiscal Periods
    public async Task<IReadOnlyList<FiscalYear>> ListYearsAsync(Guid tenantId, CancellationToken ct = default) =>
        await _db.FiscalYears.Include(y => y.Periods).Where(y => y.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// Periods are loaded with the year and tracked, so period changes persist with the year on
    /// save.
    /// </summary>
    public Task<FiscalYear?> GetYearAsync(Guid tenantId, Guid fiscalYearId, CancellationToken ct = default) =>
        _db.FiscalYears.Include(y => y.Periods).FirstOrDefaultAsync(y => y.TenantId == tenantId && y.Id == fiscalYearId, ct);
    public Task<FiscalPeriod?> GetPeriodAsync(Guid tenantId, Guid periodId, CancellationToken ct = default) =>
        _db.FiscalPeriods.FirstOrDefaultAsync(p => p.TenantId == tenantId && p.Id == periodId, ct);
    /// <summary>
    /// Both bounds are inclusive, so a date equal to EndDate matches. With no ordering, overlapping
    /// periods would return an arbitrary match.
    /// </summary>
    public Task<FiscalPeriod?> GetPeriodForDateAsync(Guid tenantId, DateOnly date, CancellationToken ct = default) =>
        _db.FiscalPeriods.FirstOrDefaultAsync(p => p.TenantId == tenantId && p.StartDate <= date && p.EndDate >= date, ct);
    /// <summary>
    /// Periods attached to the year are staged with it.
    /// </summary>
    public void Add(FiscalYear year) => _db.FiscalYears.Add(year);

    // Journal Entries
    Task<JournalEntry?> IJournalRepository.GetAsync(Guid tenantId, Guid id, CancellationToken ct) =>
        _db.JournalEntries.Include(e => e.Lines).FirstOrDefaultAsync(e => e.TenantId == tenantId && e.Id == id, ct);
    /// <summary>
    /// Lines are not loaded, which is enough to detect a replayed request.
    /// </summary>
    public Task<JournalEntry?> FindByIdempotencyKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.JournalEntries.FirstOrDefaultAsync(e => e.TenantId == tenantId && e.IdempotencyKey == key, ct);
    /// <summary>
    /// Both ends are inclusive. A from of the 1st and a to of the 31st counts drafts dated on
    /// either day.
    /// </summary>
    public Task<int> CountDraftsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        _db.JournalEntries.CountAsync(e => e.TenantId == tenantId && e.Status == JournalStatus.Draft && e.PostingDate >= from && e.PostingDate <= to, ct);
    /// <summary>
    /// Joins lines to their entries so the entry status can be checked. Both sides must belong to
    /// the tenant, and any status other than Draft counts as a posting.
    /// </summary>
    public Task<bool> AccountHasPostingsAsync(Guid tenantId, Guid accountId, CancellationToken ct = default) =>
        _db.JournalLines
            .Join(_db.JournalEntries, l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => x.l.TenantId == tenantId && x.e.TenantId == tenantId && x.l.AccountId == accountId && x.e.Status != JournalStatus.Draft)
            .AnyAsync(ct);
}
