/*
 * Provisions a new tenant in a single transaction. It first checks the owner's password against
 * the policy. It then generates a unique tenant code and creates the tenant, a main branch and
 * warehouse, and a monthly fiscal year. It seeds accounts, tax codes, units, a category and the
 * system roles, then creates the owner user with the owner role. Finally it writes an audit entry
 * and saves. The tenant is created first because every later record uses its Id, and the roles
 * come before the owner so the owner role's Id can be assigned.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Application.Identity;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Fiscal;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;
using System.Security.Cryptography;

namespace Ralrotix.Application.Setup;

/// <summary>تهيئة منشأة SaaS جديدة بضغطة واحدة (معالج البدء).</summary>
public sealed partial class TenantSetupService
{
    private readonly ITenantRepository tenants;
    private readonly IUserRepository users;
    private readonly IAccountRepository accounts;
    private readonly IFiscalRepository fiscal;
    private readonly ITaxCodeRepository taxCodes;
    private readonly ICatalogRepository catalog;
    private readonly IPasswordHasher hasher;
    private readonly IUnitOfWork uow;
    private readonly Auditing.AuditService audit;
    private readonly IClock clock;

    public TenantSetupService(
        ITenantRepository tenants, IUserRepository users, IAccountRepository accounts,
        IFiscalRepository fiscal, ITaxCodeRepository taxCodes, ICatalogRepository catalog,
        IPasswordHasher hasher, IUnitOfWork uow, Auditing.AuditService audit, IClock clock)
    {
        this.tenants = tenants; this.users = users; this.accounts = accounts;
        this.fiscal = fiscal; this.taxCodes = taxCodes; this.catalog = catalog;
        this.hasher = hasher; this.uow = uow; this.audit = audit; this.clock = clock;
    }

    /// <summary>
    /// The username is normalized and the password checked before the transaction opens, so a
    /// rejected password never starts database work.
    /// </summary>
    public Task<TenantSetupResult> SetupAsync(TenantSetupRequest r, CancellationToken ct = default)
    {
        var ownerUserName = User.NormalizeUserName(r.OwnerUserName);
        PasswordPolicy.Validate(r.OwnerPassword, ownerUserName);

        // Every Add, the audit write and the save run in one transaction using its token t, so a
        // failure at any step leaves none of the new records behind.
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var now = clock.UtcNow;
            // The code is checked against existing tenants inside the same transaction that
            // inserts the new one.
            var code = await GenerateUniqueCodeAsync(t);

            var address = NationalAddress.Create(r.Address.BuildingNumber, r.Address.StreetName, r.Address.District,
                r.Address.City, r.Address.PostalCode, r.Address.AdditionalNumber);
            var tenant = Tenant.Create(code, r.LegalNameAr, r.LegalNameEn, r.TradeName, r.CommercialRegistration,
                r.VatRegistered, r.VatNumber, r.BaseCurrency, r.Language, address, now);
            tenants.Add(tenant);

            var branch = new Branch(tenant.Id, "MAIN", r.BranchNameAr, "Main Branch", isMain: true);
            tenants.Add(branch);
            var warehouse = new Warehouse(tenant.Id, branch.Id, "WH-MAIN", "المستودع الرئيسي", "Main Warehouse");
            tenants.Add(warehouse);

            // The fiscal year starts at the requested date, and the same date becomes the
            // effective start of every seeded tax code.
            var year = FiscalYear.CreateMonthly(tenant.Id, r.FiscalYearStart);
            fiscal.Add(year);

            SeedChartOfAccounts(tenant.Id);
            SeedTaxCodes(tenant.Id, r.FiscalYearStart);

            foreach (var (unitCode, unitAr, unitEn) in Unit.Defaults)
                catalog.Add(new Unit(tenant.Id, unitCode, unitAr, unitEn));
            catalog.Add(new ProductCategory(tenant.Id, "GEN", "عام", "General"));

            tenant.MarkDefaultsApplied(10);

            Role? ownerRole = null;
            // Every system role is created for the tenant, and the one whose code is "owner" is
            // kept for the owner user.
            foreach (var def in SystemRoles.Definitions)
            {
                var role = new Role(tenant.Id, def.Code, def.NameAr, def.NameEn, true, def.Permissions);
                users.Add(role);
                if (def.Code == "owner") ownerRole = role;
            }

            var owner = new User(tenant.Id, ownerUserName, r.OwnerDisplayName, r.OwnerEmail, r.OwnerPhone, hasher.Hash(r.OwnerPassword), now);
            // This relies on SystemRoles.Definitions containing a role with the code "owner".
            owner.AssignRole(ownerRole!.Id);
            users.Add(owner);

            await audit.WriteAsync(tenant.Id, owner.Id, "tenant.setup", "tenant", tenant.Id, new
            {
                tenant.Code,
                tenant.TradeName,
                tenant.VatRegistered,
                year.Name,
                owner.UserName
            }, t);

            // Nothing reaches storage until this save, so the IDs returned below belong to records
            // saved in this transaction.
            await uow.SaveChangesAsync(t);
            return new TenantSetupResult(tenant.Id, tenant.Code, owner.Id, branch.Id, warehouse.Id, year.Id);
        }, ct);
    }

    /// <summary>شجرة الحسابات الافتراضية وربط كل دور ترحيل تلقائي بحسابه.</summary>
    private void SeedChartOfAccounts(Guid tenantId)
    {
        // Maps each account code to its Account so that later template rows can find their parent.
        var byCode = new Dictionary<string, Account>();
        foreach (var a in ChartOfAccountsTemplate.SaudiDefault)
        {
            // A parent must come earlier in the template than its children, otherwise the byCode
            // lookup throws. Only accounts that have a posting role are marked as system accounts.
            var account = new Account(tenantId, a.Code, a.NameAr, a.NameEn, a.Type,
                a.ParentCode is null ? null : byCode[a.ParentCode], a.IsPostable, isSystem: a.Role is not null);
            byCode[a.Code] = account;
            accounts.Add(account);
            // Each account with a role also gets a mapping from that role to the account's Id.
            if (a.Role is { } role) accounts.Add(new AccountMapping(tenantId, role, account.Id));
        }
    }

    private void SeedTaxCodes(Guid tenantId, DateOnly from)
    {
        foreach (var d in SaudiTaxCodes.Defaults)
            taxCodes.Add(new TaxCode(tenantId, d.Code, d.NameAr, d.NameEn, d.Category, d.RatePercent, from, d.ReasonCode, d.ReasonAr));
    }

    /// <summary>
    /// Makes up to 10 attempts at a random code. Each attempt draws 8 characters from the given
    /// 31-character alphabet and asks the repository whether that code already exists. After 10
    /// taken codes in a row it throws a ConflictException.
    /// </summary>
    private async Task<string> GenerateUniqueCodeAsync(CancellationToken ct)
    {
        const int attempts = 10;
        for (var i = 0; i < attempts; i++)
        {
            var code = RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 8);
            if (!await tenants.CodeExistsAsync(code, ct)) return code;
        }
        throw new ConflictException("tenant.code_generation", "تعذر توليد رمز منشأة فريد. حاول مجدداً.");
    }
}
