/*
 * Runs each scenario against a freshly set-up company from TestApp, a harness whose Run method
 * resolves the named service or DbContext and hands it to the delegate. The harness also keeps a
 * Session that holds the signed-in identity. The helpers at the top wrap login, device check-in
 * and user creation, so tests can act as the owner or a new staff member. The order of calls
 * matters: Session.SignIn and app.LoginAsync decide which user the next service calls act as, and
 * any error codes the services return are asserted exactly. The final test repeats setup, login
 * and journal posting against a Postgres server.
 */
using Microsoft.EntityFrameworkCore;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Identity;
using Ralrotix.Application.Printing;
using Ralrotix.Application.Setup;
using Ralrotix.Application.Workstations;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Printing;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Workstations;
using Ralrotix.Persistence;

namespace Ralrotix.Tests;

/// <summary>Administration and start-up jobs, the tenant filter and server mode.</summary>
public class AdminJobTests
{
    /// <summary>
    /// Used both as the reset password and then as the current password for the self-service
    /// change, so it must pass the same password rules that refuse the short password in the first
    /// test.
    /// </summary>
    private const string NewPassword = "Changed#2027x";

    /// <summary>
    /// Builds the request from the current company's tenant code, and the default password is the
    /// harness's seeded one. The result is only returned: tests that need to act as that user pass
    /// it to app.Session.SignIn themselves.
    /// </summary>
    private static Task<LoginResult> Login(TestApp app, string user, string password = TestApp.Password) =>
        app.Run<AuthService, LoginResult>(s => s.LoginAsync(new LoginRequest(app.Company.TenantCode, user, password)));

    /// <summary>
    /// Tenant, user id and permissions come from the login result, and the display name is a prefix
    /// plus the machine key, so "PC-A" becomes "جهاز PC-A", the name the device test looks up.
    /// </summary>
    private static Task<WorkstationAccess> CheckIn(TestApp app, LoginResult r, string user, string machine) =>
        app.Run<WorkstationService, WorkstationAccess>(s => s.CheckInAsync(r.TenantId, r.UserId, user, r.Permissions,
            machine, "جهاز " + machine, "1.0"));

    /// <summary>
    /// New users get the harness's seeded password, so Login can be called with its default
    /// password straight after; the roles are role codes such as "cashier".
    /// </summary>
    private static Task<Guid> AddUser(TestApp app, string user, params string[] roles) =>
        app.Run<UserAdminService, Guid>(s => s.CreateUserAsync(new CreateUserCommand(user, "الموظف " + user, null, null, TestApp.Password, roles)));

    /// <summary>
    /// Checks that company setup seeds the tenant, main branch, warehouse, twelve periods, chart of
    /// accounts, account mappings, tax codes, units, roles and an owner holding only the owner
    /// role.
    /// </summary>
    [Fact]
    public async Task NewCompany_SeedsTenantBooksAndOwner_WeakPasswordRefused()
    {
        await using var app = await TestApp.NewAsync();
        var c = app.Company;
        await app.Run<RalrotixDbContext>(async db =>
        {
            Assert.Equal(c.TenantCode, (await db.Tenants.SingleAsync()).Code);
            Assert.True((await db.Branches.SingleAsync(b => b.Id == c.BranchId)).IsMain);
            Assert.Equal(c.BranchId, (await db.Warehouses.SingleAsync(w => w.Id == c.WarehouseId)).BranchId);
            Assert.Equal(12, await db.FiscalPeriods.CountAsync(p => p.FiscalYearId == c.FiscalYearId));
            // Account ids differ per company, so mappings are compared through account codes; a
            // mapping that points at an account outside this dictionary would throw.
            var codes = await db.Accounts.ToDictionaryAsync(a => a.Id, a => a.Code);
            Assert.Equal(ChartOfAccountsTemplate.SaudiDefault.Select(a => a.Code).Order(), codes.Values.Order());
            var mapped = (await db.AccountMappings.ToListAsync()).Select(m => (m.Role, codes[m.AccountId])).ToHashSet();
            Assert.Equal(ChartOfAccountsTemplate.SaudiDefault.Where(a => a.Role is not null).Select(a => (a.Role!.Value, a.Code)).ToHashSet(), mapped);
            Assert.Equal(SaudiTaxCodes.Defaults.Count, await db.TaxCodes.CountAsync());
            Assert.Equal(Unit.Defaults.Count, await db.Units.CountAsync());
            var roles = await db.Roles.ToListAsync();
            Assert.Equal(SystemRoles.Definitions.Count, roles.Count);
            // SingleAsync also proves the owner is the only user that setup creates.
            var owner = await db.Users.Include(u => u.Roles).SingleAsync();
            Assert.Equal(c.OwnerUserId, owner.Id);
            Assert.Equal(roles.Single(r => r.Code == "owner").Id, owner.Roles.Single().RoleId);
        });
        Assert.Contains("users.manage", app.Session.Permissions);

        // A second setup with a short password must fail with password.too_short and leave no
        // extra tenant row behind.
        var weak = await Assert.ThrowsAsync<ValidationException>(() => app.SetupCompanyAsync("شركة ثانية", "owner2", "short1"));
        Assert.Equal("password.too_short", weak.Code);
        // IgnoreQueryFilters lifts the tenant filter, so the count covers every tenant and would
        // catch a half-created second company.
        Assert.Equal(1, await app.Run<RalrotixDbContext, int>(db => db.Tenants.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task Login_FirstDeviceTrusted_RepeatedFailuresLock()
    {
        await using var app = await TestApp.NewAsync();
        // The owner was seeded as "owner"; logging in as "OWNER" still resolves to that user, so
        // the user name lookup ignores case.
        var owner = await Login(app, "OWNER");
        Assert.Equal(app.Company.OwnerUserId, owner.UserId);
        Assert.Contains("owner", owner.RoleCodes);
        // The first device a company sees is created straight away with the Full profile, while
        // the cashier's new machine below is held as pending.
        var first = await CheckIn(app, owner, "owner", "PC-A");
        Assert.True(first.Created);
        Assert.Equal(WorkstationProfile.Full, first.Profile);

        await AddUser(app, "cashier1", "cashier");
        var cashier = await Login(app, "cashier1");
        var pending = await Assert.ThrowsAsync<ValidationException>(() => CheckIn(app, cashier, "cashier1", "PC-B"));
        Assert.Equal("workstation.pending", pending.Code);

        // Each wrong password gives auth.invalid_credentials up to MaxFailedAttempts; after that
        // even the correct password is refused with auth.locked_out, and the user list reports the
        // lock.
        for (var i = 0; i < AuthService.MaxFailedAttempts; i++)
            Assert.Equal("auth.invalid_credentials", (await Assert.ThrowsAsync<ValidationException>(() => Login(app, "cashier1", "Wrong#12345"))).Code);
        var locked = await Assert.ThrowsAsync<ValidationException>(() => Login(app, "cashier1"));
        Assert.Equal("auth.locked_out", locked.Code);
        Assert.Contains(await app.Run<UserAdminService, IReadOnlyList<UserSummary>>(s => s.ListAsync()), u => u.UserName == "cashier1" && u.IsLockedOut);
    }

    [Fact]
    public async Task Users_CreateUpdateResetDeactivate_ChangeOwnPassword()
    {
        await using var app = await TestApp.NewAsync();
        var id = await AddUser(app, "sara", "cashier");
        // "Sara" clashes with the existing "sara", so duplicate user names are detected regardless
        // of case.
        await Assert.ThrowsAsync<ConflictException>(() => AddUser(app, "Sara", "cashier"));
        // The update replaces the role list, so the cashier role is gone and the next login
        // reports only accountant.
        await app.Run<UserAdminService>(s => s.UpdateUserAsync(new UpdateUserCommand(id, "سارة المحاسبة", "sara@example.com", null, ["accountant"])));
        await app.Run<UserAdminService>(s => s.ResetPasswordAsync(id, NewPassword));
        var sara = await Login(app, "sara", NewPassword);
        Assert.Equal(["accountant"], sara.RoleCodes);
        Assert.Equal("سارة المحاسبة", sara.DisplayName);

        // Signing in as this user makes ChangeOwnPasswordAsync act on her account, and a wrong
        // current password is refused before any change is made.
        app.Session.SignIn(sara);
        var wrong = await Assert.ThrowsAsync<ValidationException>(() => app.Run<UserAdminService>(s => s.ChangeOwnPasswordAsync("Wrong#12345", "Another#2028")));
        Assert.Equal("password.current_wrong", wrong.Code);
        await app.Run<UserAdminService>(s => s.ChangeOwnPasswordAsync(NewPassword, "Another#2028"));
        await Login(app, "sara", "Another#2028");

        // Switches the session back to the owner so the deactivation runs as the owner; afterwards
        // even the newest valid password no longer logs in.
        await app.LoginAsync(app.Company.TenantCode, "owner", TestApp.Password);
        await app.Run<UserAdminService>(s => s.SetActiveAsync(id, false));
        await Assert.ThrowsAsync<ValidationException>(() => Login(app, "sara", "Another#2028"));
        var list = await app.Run<UserAdminService, IReadOnlyList<UserSummary>>(s => s.ListAsync());
        Assert.False(list.Single(u => u.Id == id).IsActive);
        Assert.Equal(["sara@example.com"], list.Where(u => u.Id == id).Select(u => u.Email));
    }

    [Fact]
    public async Task Devices_ApproveWithProfile_Block_Rename()
    {
        await using var app = await TestApp.NewAsync();
        await CheckIn(app, await Login(app, "owner"), "owner", "PC-A");
        await AddUser(app, "cashier1", "cashier");
        var cashier = await Login(app, "cashier1");
        await Assert.ThrowsAsync<ValidationException>(() => CheckIn(app, cashier, "cashier1", "PC-B"));

        // Passing "pc-a" in lower case still marks PC-A as this device. In this listing the
        // pending PC-B comes first, which is why devices[0] is treated as the cashier's machine.
        var devices = await app.Run<WorkstationService, IReadOnlyList<WorkstationView>>(s => s.ListAsync("pc-a"));
        Assert.Equal(WorkstationStatus.Pending, devices[0].Status);
        Assert.True(devices.Single(d => d.Name == "جهاز PC-A").IsThisDevice);
        var b = devices[0].Id;
        // Approving with the PointOfSale profile lets the same check-in that was refused above
        // succeed, and the check-in returns that profile.
        await app.Run<WorkstationService>(s => s.ApproveAsync(b, WorkstationProfile.PointOfSale));
        Assert.Equal(WorkstationProfile.PointOfSale, (await CheckIn(app, cashier, "cashier1", "PC-B")).Profile);

        await app.Run<WorkstationService>(s => s.RenameAsync(b, "كاشير 1"));
        // The second argument is the caller's machine key: blocking PC-B from PC-A works, while
        // blocking the device that matches the caller is refused with workstation.self_block.
        await app.Run<WorkstationService>(s => s.BlockAsync(b, "PC-A"));
        Assert.Equal("workstation.blocked", (await Assert.ThrowsAsync<ValidationException>(() => CheckIn(app, cashier, "cashier1", "PC-B"))).Code);
        var self = devices.Single(d => d.IsThisDevice).Id;
        Assert.Equal("workstation.self_block", (await Assert.ThrowsAsync<ValidationException>(() => app.Run<WorkstationService>(s => s.BlockAsync(self, "PC-A")))).Code);
        var after = await app.Run<WorkstationService, IReadOnlyList<WorkstationView>>(s => s.ListAsync(null));
        // The listing keeps the new name and the blocked status, and LastUserName still shows the
        // cashier recorded at check-in.
        Assert.Contains(after, d => d.Id == b && d.Name == "كاشير 1" && d.Status == WorkstationStatus.Blocked && d.LastUserName == "cashier1");
    }

    [Fact]
    public async Task Approvals_RequestListDecide()
    {
        await using var app = await TestApp.NewAsync();
        await AddUser(app, "cashier1", "cashier");
        // A cashier may raise a request but may not list pending requests, which is refused with
        // ForbiddenException.
        app.Session.SignIn(await Login(app, "cashier1"));
        var invoice = Guid.NewGuid();
        var id = await app.Run<ApprovalService, Guid>(s => s.RequestAsync("sales.void", "sales_invoice", invoice, "خطأ في الكمية"));
        await Assert.ThrowsAsync<ForbiddenException>(() => app.Run<ApprovalService, IReadOnlyList<ApprovalRequestView>>(s => s.ListPendingAsync()));

        await app.LoginAsync(app.Company.TenantCode, "owner", TestApp.Password);
        // The owner raises a second request for the same invoice and action; both stay pending
        // side by side.
        var own = await app.Run<ApprovalService, Guid>(s => s.RequestAsync("sales.void", "sales_invoice", invoice, "طلب المالك"));
        var pending = await app.Run<ApprovalService, IReadOnlyList<ApprovalRequestView>>(s => s.ListPendingAsync());
        // Pending requests come back in creation order, and IsMine is true only for the request
        // raised by the signed-in user.
        Assert.Equal([(id, false), (own, true)], pending.Select(p => (p.Id, p.IsMine)));
        // Deciding one's own request is refused with approval.self; the cashier's request can be
        // approved, and then only the owner's request stays pending.
        Assert.Equal("approval.self", (await Assert.ThrowsAsync<DomainException>(() => app.Run<ApprovalService>(s => s.DecideAsync(own, true, "")))).Code);
        await app.Run<ApprovalService>(s => s.DecideAsync(id, true, "موافق"));
        Assert.Equal([own], (await app.Run<ApprovalService, IReadOnlyList<ApprovalRequestView>>(s => s.ListPendingAsync())).Select(p => p.Id));
    }

    [Fact]
    public async Task AuditLog_ChainVerifies_AndBreaksWhenRowAltered()
    {
        await using var app = await TestApp.NewAsync();
        var tenant = app.Company.TenantId;
        await CheckIn(app, await Login(app, "owner"), "owner", "PC-A");
        await AddUser(app, "cashier1", "cashier");
        // Every action above leaves one audit row, read back in sequence order: setup, two logins,
        // the device registration and the user creation.
        var actions = await app.Run<RalrotixDbContext, List<string>>(db => db.AuditLogs.OrderBy(l => l.Sequence).Select(l => l.Action).ToListAsync());
        Assert.Equal(["tenant.setup", "auth.login", "auth.login", "workstation.register", "user.create"], actions);
        var ok = await app.Run<AuditService, AuditChainReport>(s => s.VerifyChainAsync(tenant));
        // The report holds validity, the number of rows checked and the first broken sequence,
        // which is null when all five rows check out.
        Assert.Equal(new AuditChainReport(true, 5, null), ok);

        // The raw SQL edits row 5 without going through the services; the interpolated tenant id
        // is sent as a parameter by ExecuteSqlAsync.
        await app.Run<RalrotixDbContext, int>(db =>
            db.Database.ExecuteSqlAsync($"UPDATE audit_logs SET action = 'user.delete' WHERE tenant_id = {tenant} AND sequence = 5"));
        // Verification recomputes the chain and reports sequence 5 as the first break, so a change
        // to the last row is caught as well.
        var broken = await app.Run<AuditService, AuditChainReport>(s => s.VerifyChainAsync(tenant));
        Assert.False(broken.IsValid);
        Assert.Equal(5, broken.FirstBrokenSequence);
    }

    [Fact]
    public async Task CompanyProfile_GetSave_VatAndAddressRules()
    {
        await using var app = await TestApp.NewAsync();
        var p = await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync());
        Assert.Equal("300000000000003", p.VatNumber);
        Assert.Equal("12211", p.Address.PostalCode);

        // The with-expressions copy the record and its nested address and change only the listed
        // fields; record equality then proves the save and reload lose nothing.
        var changed = p with { TradeName = "متجر الاختبار", VatNumber = "310000000000003", Address = p.Address with { City = "جدة", PostalCode = "21411" } };
        await app.Run<CompanyService>(s => s.SaveAsync(changed));
        Assert.Equal(changed, await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync()));

        // An invalid VAT number and a three-digit postal code are each refused with their own
        // DomainException code.
        Assert.Equal("tenant.vat_number", (await Assert.ThrowsAsync<DomainException>(() => app.Run<CompanyService>(s => s.SaveAsync(changed with { VatNumber = "123456789012345" })))).Code);
        Assert.Equal("address.postal_code", (await Assert.ThrowsAsync<DomainException>(() => app.Run<CompanyService>(s => s.SaveAsync(changed with { Address = changed.Address with { PostalCode = "214" } })))).Code);
        // Turning VAT registration off clears the stored VAT number, even though the saved profile
        // still carries one.
        await app.Run<CompanyService>(s => s.SaveAsync(changed with { VatRegistered = false }));
        var unregistered = await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync());
        Assert.False(unregistered.VatRegistered);
        Assert.Null(unregistered.VatNumber);
    }

    [Fact]
    public async Task PrintSettings_GetSave()
    {
        await using var app = await TestApp.NewAsync();
        // Before any save, the service returns PrintSettingsView.Default.
        Assert.Equal(PrintSettingsView.Default, await app.Run<PrintSettingsService, PrintSettingsView>(s => s.GetAsync()));
        // This array is stored as the logo and read back byte for byte, while the four-byte array
        // below is refused.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0];
        var input = new PrintSettingsInput(InvoiceTemplate.Modern, "#123456", "شكراً لزيارتكم", "IBAN SA00", false, true);
        await app.Run<PrintSettingsService>(s => s.SaveAsync(input, png));
        var saved = await app.Run<PrintSettingsService, PrintSettingsView>(s => s.GetAsync());
        Assert.Equal((InvoiceTemplate.Modern, "#123456", "شكراً لزيارتكم", "IBAN SA00", false, true),
            (saved.Template, saved.AccentColor, saved.FooterText, saved.BankDetails, saved.ShowAmountInWords, saved.ShowSignatures));
        Assert.Equal(png, saved.Logo);

        await Assert.ThrowsAsync<DomainException>(() => app.Run<PrintSettingsService>(s => s.SaveAsync(input, [1, 2, 3, 4])));
        // An accent colour given as a word is refused, while "#123456" is accepted.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<PrintSettingsService>(s => s.SaveAsync(input with { AccentColor = "green" }, null)));
        // An empty array clears the stored logo, and the template change is saved in the same
        // call.
        await app.Run<PrintSettingsService>(s => s.SaveAsync(input with { Template = InvoiceTemplate.Simple }, []));
        var cleared = await app.Run<PrintSettingsService, PrintSettingsView>(s => s.GetAsync());
        Assert.Equal((InvoiceTemplate.Simple, null), (cleared.Template, cleared.Logo));
    }

    [Fact]
    public async Task TenantFilter_SecondCompanyNeverSeesFirst()
    {
        await using var app = await TestApp.NewAsync();
        var first = app.Company;
        // Print settings saved for the first company must not show through for the second one,
        // which still gets the defaults below.
        await app.Run<PrintSettingsService>(s => s.SaveAsync(new PrintSettingsInput(InvoiceTemplate.Modern, "#123456", null, null, true, false), null));
        // Setting up a second company moves the session to the new tenant, so every later query
        // here is filtered to it.
        var second = await app.SetupCompanyAsync("الشركة الثانية", "owner2");
        Assert.Equal(second.TenantId, app.Session.TenantId);

        await app.Run<RalrotixDbContext>(async db =>
        {
            Assert.Equal([second.OwnerUserId], await db.Users.Select(u => u.Id).ToListAsync());
            Assert.Equal(ChartOfAccountsTemplate.SaudiDefault.Count, await db.Accounts.CountAsync());
            Assert.All(await db.AuditLogs.ToListAsync(), l => Assert.Equal(second.TenantId, l.TenantId));
            Assert.Empty(await db.PrintSettings.ToListAsync());
            // Without the tenant filter both charts of accounts are visible, which is twice the
            // template count.
            Assert.Equal(2 * ChartOfAccountsTemplate.SaudiDefault.Count, await db.Accounts.IgnoreQueryFilters().CountAsync());
        });
        Assert.Equal(["owner2"], (await app.Run<UserAdminService, IReadOnlyList<UserSummary>>(s => s.ListAsync())).Select(u => u.UserName));
        Assert.Equal("الشركة الثانية", (await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync())).LegalNameAr);
        Assert.Equal(PrintSettingsView.Default, await app.Run<PrintSettingsService, PrintSettingsView>(s => s.GetAsync()));
        // User names belong to a tenant: the first company's "owner" cannot log in under the
        // second company's code.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<AuthService, LoginResult>(s => s.LoginAsync(new LoginRequest(second.TenantCode, "owner", TestApp.Password))));
        Assert.NotEqual(first.TenantCode, second.TenantCode);
    }

    [Fact]
    public Task ServerMode_Postgres_SetupLoginPostJournal() => TestApp.WithPostgresAsync(async cs =>
    {
        await using var app = await TestApp.NewPostgresAsync(cs);
        Assert.Equal(app.Company.OwnerUserId, app.Session.UserId);
        var accounts = await app.Run<AccountService, IReadOnlyList<AccountView>>(s => s.ListAsync());
        // Looks up an account id by code; Single throws if the seeded chart lacks that code.
        Guid Of(string code) => accounts.Single(a => a.Code == code).Id;
        // Debits of 5000 and 1000 balance the 6000 credit. A fresh idempotency key keeps the post
        // from being treated as a repeat.
        var posted = await app.Run<JournalService, PostResult>(s => s.CreateAndPostAsync(new JournalInput(Today, Today, "إيداع رأس المال",
            [new JournalLineInput(Of("110102"), 5000m, 0), new JournalLineInput(Of("110101"), 1000m, 0), new JournalLineInput(Of("31"), 0, 6000m)], IdempotencyKey: Guid.NewGuid().ToString())));
        var entry = await app.Run<JournalService, JournalView>(s => s.GetAsync(posted.EntryId));
        Assert.Equal(6000m, entry.Lines.Sum(l => l.Debit));
        Assert.Equal(6000m, entry.Lines.Sum(l => l.Credit));
        // The entry keeps all three lines and is Posted, and the audit chain still verifies after
        // the journal was posted.
        Assert.Equal((3, JournalStatus.Posted), (entry.Lines.Count, entry.Status));
        Assert.True((await app.Run<AuditService, AuditChainReport>(s => s.VerifyChainAsync(app.Company.TenantId))).IsValid);
    });
}
