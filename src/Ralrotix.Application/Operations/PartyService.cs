/*
 * Maintains a tenant's customers and suppliers and reports what each one owes or is owed.
 * Balances, aging and statements are all computed from posted journal lines on one control
 * account: receivable for customers, payable for suppliers. Only lines tagged with a party id are
 * counted, and they are signed so that a positive figure means the customer owes the tenant or the
 * tenant owes the supplier. Most public methods first check the current user's permissions, and
 * every query is scoped by that user's tenant id. Writes change tracked entities and persist only
 * when the unit of work's SaveChangesAsync is reached.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Setup;
using Ralrotix.Domain;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tenancy;
using PermissionCatalog = Ralrotix.Domain.Identity.Permissions;

namespace Ralrotix.Application.Operations;

public sealed class PartyService(
    IPartyRepository parties,
    IAccountRepository accounts,
    IJournalRepository journals,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    private readonly IPartyRepository _parties = parties;

    private readonly IAccountRepository _accounts = accounts;

    private readonly IJournalRepository _journals = journals;

    private readonly IUnitOfWork _uow = uow;

    private readonly AuditService _audit = audit;

    private readonly ICurrentUser _current = current;

    private readonly IClock _clock = clock;

    /// <summary>
    /// Any kind other than Customer resolves to the payable role. If the tenant has no mapping for
    /// the role, this throws ValidationException "mapping.missing", which stops every balance,
    /// aging and statement call for that kind.
    /// </summary>
    private async Task<Guid> ControlAccountAsync(PartyKind kind, CancellationToken ct)
    {
        var map = await _accounts.GetMappingsAsync(_current.TenantId, ct);
        var role = kind == PartyKind.Customer
            ? AccountRole.AccountsReceivable
            : AccountRole.AccountsPayable;
        if (!map.TryGetValue(role, out var account))
        {
            throw new ValidationException("mapping.missing", "لم يتم تحديد حساب العملاء/الموردين.");
        }

        return account;
    }

    /// <summary>
    /// The upper date bound is DateOnly.MaxValue, so no posted line is cut off by date. For
    /// example, a customer with debits of 1000 and credits of 400 gets 600, and a supplier with
    /// credits of 1000 and debits of 400 also gets 600. Parties with no lines are absent from the
    /// dictionary.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> BalancesAsync(PartyKind kind, CancellationToken ct)
    {
        var control = await ControlAccountAsync(kind, ct);
        var lines = await _journals.GetPostedLinesAsync(_current.TenantId, null, DateOnly.MaxValue, control, ct);
        return lines
            .Where(l => l.PartyId is not null)
            .GroupBy(l => l.PartyId!.Value)
            .ToDictionary(g => g.Key, g => kind == PartyKind.Customer
                ? g.Sum(l => l.DebitBase - l.CreditBase)
                : g.Sum(l => l.CreditBase - l.DebitBase));
    }

    /// <summary>
    /// Lines are read only up to asOf. Parties are visited in the repository's list order, so lines
    /// for any party not in that list are ignored. Rows come back sorted by balance, largest first.
    /// </summary>
    public async Task<IReadOnlyList<AgingRow>> GetAgingAsync(
        PartyKind kind, DateOnly asOf, CancellationToken ct = default)
    {
        _current.Demand(PermissionCatalog.ReportsView);
        var control = await ControlAccountAsync(kind, ct);
        var lines = await _journals.GetPostedLinesAsync(_current.TenantId, null, asOf, control, ct);

        // For suppliers, debit and credit are swapped so that AgingCalculator always receives the
        // balance-raising amount first and the balance-lowering amount second.
        static AgingCalculator.Movement Map(LedgerLine l, PartyKind kind) => kind == PartyKind.Customer
            ? new AgingCalculator.Movement(l.DocumentDate, l.DebitBase, l.CreditBase)
            : new AgingCalculator.Movement(l.DocumentDate, l.CreditBase, l.DebitBase);

        var byParty = lines
            .Where(l => l.PartyId is not null)
            .GroupBy(l => l.PartyId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(l => Map(l, kind)).ToList());

        IReadOnlyList<Party> partyList = kind == PartyKind.Customer
            ? await _parties.ListCustomersAsync(_current.TenantId, ct)
            : await _parties.ListSuppliersAsync(_current.TenantId, ct);

        var rows = new List<AgingRow>();
        foreach (var p in partyList)
        {
            // A party with no posted lines on the control account gets no row.
            if (!byParty.TryGetValue(p.Id, out var moves))
            {
                continue;
            }

            var (buckets, balance, overdue, last) = AgingCalculator.Compute(moves, asOf, p.PaymentTermsDays);
            // A party that had activity but whose buckets total zero and has nothing overdue is
            // also left out.
            if (buckets.Total == 0 && overdue == 0)
            {
                continue;
            }

            rows.Add(new AgingRow(p.Id, p.Code, p.NameAr, p.PaymentTermsDays, buckets, balance, overdue, last));
        }

        return rows.OrderByDescending(r => r.Balance).ToList();
    }

    /// <summary>
    /// No permission is demanded here. Balances are recomputed for every party of the kind on each
    /// call, and an unknown party yields 0.
    /// </summary>
    public async Task<decimal> GetBalanceAsync(
        PartyKind kind, Guid partyId, CancellationToken ct = default)
    {
        var balances = await BalancesAsync(kind, ct);
        return balances.GetValueOrDefault(partyId);
    }

    /// <summary>
    /// Any one of the three view permissions is enough. Inactive parties are dropped unless
    /// includeInactive is set, and a party with no lines shows a balance of 0.
    /// </summary>
    public async Task<IReadOnlyList<PartyView>> ListAsync(
        PartyKind kind, bool includeInactive = false, CancellationToken ct = default)
    {
        _current.DemandAny(PermissionCatalog.PartiesView, PermissionCatalog.SalesView, PermissionCatalog.PurchasesView);
        var balances = await BalancesAsync(kind, ct);

        IReadOnlyList<Party> list = kind == PartyKind.Customer
            ? await _parties.ListCustomersAsync(_current.TenantId, ct)
            : await _parties.ListSuppliersAsync(_current.TenantId, ct);

        return list
            .Where(p => includeInactive || p.IsActive)
            .OrderBy(p => p.NameAr)
            .Select(p => ToView(p, kind, balances.GetValueOrDefault(p.Id)))
            .ToList();
    }

    /// <summary>
    /// A null id creates a new party and returns its Id. The trimmed code is checked for duplicates
    /// against the edited id and is given only to the constructor of a new party.
    /// </summary>
    public async Task<Guid> SaveAsync(
        PartyKind kind, Guid? id, PartyInput input, CancellationToken ct = default)
    {
        _current.Demand(PermissionCatalog.PartiesManage);
        var code = input.Code.Trim();

        var duplicate = kind == PartyKind.Customer
            ? await _parties.CustomerCodeExistsAsync(_current.TenantId, code, id, ct)
            : await _parties.SupplierCodeExistsAsync(_current.TenantId, code, id, ct);
        if (duplicate)
        {
            throw new ConflictException("party.duplicate_code", $"الرمز «{code}» مستخدم مسبقاً.");
        }

        Party party;
        // Casting to Party? gives both branches of the conditional the same type.
        if (id is { } guid)
        {
            var found = kind == PartyKind.Customer
                ? (Party?)await _parties.GetCustomerAsync(_current.TenantId, guid, ct)
                : await _parties.GetSupplierAsync(_current.TenantId, guid, ct);
            party = found ?? throw new NotFoundException("party.not_found", "السجل غير موجود.");
        }
        else if (kind == PartyKind.Customer)
        {
            var c = new Customer(_current.TenantId, code, _clock.UtcNow);
            _parties.Add(c);
            party = c;
        }
        else
        {
            var s = new Supplier(_current.TenantId, code, _clock.UtcNow);
            _parties.Add(s);
            party = s;
        }

        // Blank optional fields become null and the rest are trimmed; the country code is always
        // "SA". Names, phone, email and notes are passed exactly as received.
        var address = input.Address;
        party.Update(
            input.NameAr,
            input.NameEn,
            Normalize(input.VatNumber),
            Normalize(input.CommercialRegistration),
            input.Phone,
            input.Email,
            NationalAddress.Create(
                Normalize(address.BuildingNumber),
                Normalize(address.StreetName),
                Normalize(address.District),
                Normalize(address.City),
                Normalize(address.PostalCode),
                Normalize(address.AdditionalNumber),
                "SA"),
            input.PaymentTermsDays,
            input.Notes);

        // Only customers carry a credit limit, so the input's limit is ignored for suppliers.
        if (party is Customer customer)
        {
            customer.SetCreditLimit(input.CreditLimit);
        }

        // The action reads like "customer.create" or "supplier.update", depending on whether an id
        // was given. It is written before SaveChangesAsync.
        await _audit.WriteAsync(
            _current.TenantId,
            _current.UserId,
            $"{kind.ToString().ToLowerInvariant()}.{(id is null ? "create" : "update")}",
            kind.ToString().ToLowerInvariant(),
            party.Id,
            new { party.Code, party.NameAr, party.VatNumber },
            ct);
        await _uow.SaveChangesAsync(ct);
        return party.Id;
    }

    /// <summary>
    /// Throws NotFoundException if the id does not match a party of the given kind in this tenant.
    /// No audit entry is written here.
    /// </summary>
    public async Task SetActiveAsync(PartyKind kind, Guid id, bool active, CancellationToken ct = default)
    {
        _current.Demand(PermissionCatalog.PartiesManage);
        var party = kind == PartyKind.Customer
            ? (Party?)await _parties.GetCustomerAsync(_current.TenantId, id, ct)
            : await _parties.GetSupplierAsync(_current.TenantId, id, ct);
        (party ?? throw new NotFoundException("party.not_found", "السجل غير موجود.")).SetActive(active);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Counting starts at the number of existing codes plus one and rises until the candidate is
    /// not already taken; HashSet.Add doubles as the membership test. For example, with C0001,
    /// C0002 and C0004 present, n starts at 4, C0004 is taken, and C0005 is returned. The code is
    /// not reserved, so SaveAsync's duplicate check still applies. Numbers above 9999 simply grow
    /// past four digits.
    /// </summary>
    public async Task<string> SuggestCodeAsync(PartyKind kind, CancellationToken ct = default)
    {
        _current.DemandAny(PermissionCatalog.PartiesView, PermissionCatalog.PartiesManage);
        IReadOnlyList<Party> list = kind == PartyKind.Customer
            ? await _parties.ListCustomersAsync(_current.TenantId, ct)
            : await _parties.ListSuppliersAsync(_current.TenantId, ct);

        var codes = list.Select(p => p.Code).ToHashSet();
        var prefix = kind == PartyKind.Customer ? "C" : "S";
        var n = codes.Count + 1;
        while (!codes.Add($"{prefix}{n:D4}"))
        {
            n++;
        }

        return $"{prefix}{n:D4}";
    }

    /// <summary>
    /// The party is looked up first so that a wrong id fails before any ledger query is made. Lines
    /// up to the to date are filtered to this party.
    /// </summary>
    public async Task<AccountStatement> GetStatementAsync(
        PartyKind kind, Guid partyId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        _current.DemandAny(PermissionCatalog.ReportsView, PermissionCatalog.PartiesView);
        var party = kind == PartyKind.Customer
            ? (Party?)await _parties.GetCustomerAsync(_current.TenantId, partyId, ct)
            : await _parties.GetSupplierAsync(_current.TenantId, partyId, ct);
        if (party is null)
        {
            throw new NotFoundException("party.not_found", "السجل غير موجود.");
        }

        var control = await ControlAccountAsync(kind, ct);
        var lines = await _journals.GetPostedLinesAsync(_current.TenantId, null, to, control, ct, partyId);

        static decimal Net(LedgerLine l, PartyKind kind) =>
            kind == PartyKind.Customer ? l.DebitBase - l.CreditBase : l.CreditBase - l.DebitBase;

        // Everything posted before from collapses into the opening balance. For example, opening
        // 500, then a debit of 200 gives 700, then a credit of 300 gives 400 as the closing
        // balance.
        var opening = lines.Where(l => l.PostingDate < from).Sum(l => Net(l, kind));
        var balance = opening;
        var rows = new List<StatementLine>();
        // Sorting by entry number with ordinal comparison breaks ties between lines on the same
        // date, which keeps the running balance reproducible.
        foreach (var l in lines
                     .Where(l => l.PostingDate >= from)
                     .OrderBy(l => l.PostingDate)
                     .ThenBy(l => l.Number, StringComparer.Ordinal))
        {
            balance += Net(l, kind);
            rows.Add(new StatementLine(
                l.EntryId, l.Number, l.PostingDate, l.DocumentDate,
                l.LineDescription ?? l.Description, l.DebitBase, l.CreditBase, balance));
        }

        return new AccountStatement(party.Id, party.Code, party.NameAr, from, to, opening, rows, balance);
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims anything else.
    /// </summary>
    private static string? Normalize(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// CreditLimit is null for suppliers, because the cast to Customer fails for them.
    /// </summary>
    private static PartyView ToView(Party p, PartyKind kind, decimal balance) => new(
        p.Id,
        kind,
        p.Code,
        p.NameAr,
        p.NameEn,
        p.VatNumber,
        p.CommercialRegistration,
        p.Phone,
        p.Email,
        new AddressInput(
            p.Address.BuildingNumber, p.Address.StreetName, p.Address.District,
            p.Address.City, p.Address.PostalCode, p.Address.AdditionalNumber),
        p.PaymentTermsDays,
        p.Notes,
        (p as Customer)?.CreditLimit,
        p.IsActive,
        balance);
}
