/*
 * Runs point-of-sale shifts for the current user's tenant: opening a shift, adding cash to or
 * taking cash from the drawer, reading and listing shifts, and closing a shift with a cash count.
 * Every public method first demands "pos.sell". Acting on another user's shift also demands
 * "pos.shift_close". For open shifts, totals are computed live by TotalsAsync from sales, returns
 * and drawer movements. For closed shifts, Snapshot reads the figures held on the shift itself.
 * Each write runs in one unit-of-work transaction that adds entities, writes an audit record and
 * saves, so all of these commit together.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Pos;

namespace Ralrotix.Application.Operations;

/// <summary>
/// نقطة البيع ووردياتها — يمركز الفواتير في وردية مفتوحة، ويحسب مطابقة
/// الدرج، ويولّد قيد بالفرق عند الإغلاق.
///
/// منطق الوردية في المجال (<see cref="PosShift"/>)، والطبقة قيد المستند
/// في الـ<see cref="AutoPostingService"/>؛ هذه الخدمة تجمع المجاميع وتنسّق
/// النقل الواحد الذي يغلق الوردية ويقيد مطابقتها معاً.
/// </summary>
public sealed class PosService
{
    private readonly IDocumentRepository _documents;
    private readonly ITenantRepository _tenants;
    private readonly IUserRepository _users;
    private readonly DocumentNumbering _numbering;
    private readonly AutoPostingService _posting;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public PosService(IDocumentRepository documents, ITenantRepository tenants, IUserRepository users,
        DocumentNumbering numbering, AutoPostingService posting, IUnitOfWork uow, AuditService audit,
        ICurrentUser current, IClock clock)
    {
        _documents = documents;
        _tenants = tenants;
        _users = users;
        _numbering = numbering;
        _posting = posting;
        _uow = uow;
        _audit = audit;
        _current = current;
        _clock = clock;
    }

    /// <summary>الوردية المفتوحة للكاشير الحالي، أو فارغ إذا لم تكن له وردية.</summary>
    public async Task<ShiftView?> GetCurrentAsync(CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        // Returns null when the repository finds no open shift for this tenant and user. Otherwise
        // the totals are recomputed on every call, because an open shift can still gain sales.
        var shift = await _documents.GetOpenShiftAsync(_current.TenantId, _current.UserId, ct);
        return shift is null ? null : ShiftView.From(shift, await TotalsAsync(shift.Id, ct));
    }

    /// <summary>يفتح وردية على مستودع فيه صندوق.</summary>
    public Task<ShiftView> OpenAsync(Guid warehouseId, decimal openingFloat, CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // This check runs inside the same transaction that adds the new shift, so a user holds
            // at most one open shift. A second open attempt fails with a conflict that names the
            // existing shift's number.
            var open = await _documents.GetOpenShiftAsync(_current.TenantId, _current.UserId, t);
            if (open is not null)
            {
                throw new ConflictException("pos.shift_open",
                    $"لديك وردية مفتوحة ({open.Number}). أغلقها أولاً.");
            }
            // An unknown warehouse id and an inactive warehouse give the same validation error.
            // The branch for the shift is taken from the warehouse.
            var warehouse = (await _tenants.ListWarehousesAsync(_current.TenantId, t))
                .FirstOrDefault(w => w.Id == warehouseId && w.IsActive)
                ?? throw new ValidationException("document.warehouse", "المستودع غير موجود أو موقوف.");
            var user = await _users.GetAsync(_current.TenantId, _current.UserId, t)
                ?? throw new NotFoundException("user.not_found", "المستخدم غير موجود.");

            var now = _clock.UtcNow;
            // The number comes from the "SH" series keyed by the clock's Today, while the opening
            // timestamp uses UtcNow.
            var number = await _numbering.NextAsync(_current.TenantId, "SH", _clock.Today, t);
            var shift = PosShift.Open(_current.TenantId, number, user.Id, user.DisplayName,
                warehouse.BranchId, warehouse.Id, openingFloat, now);
            _documents.Add(shift);

            await _audit.WriteAsync(_current.TenantId, _current.UserId, "pos_shift.open", "pos_shift", shift.Id,
                new { shift.Number, shift.OpeningFloat, warehouse.Code }, t);
            await _uow.SaveChangesAsync(t);
            // A shift that has just been created has no documents or movements, so empty totals
            // are returned instead of querying.
            return ShiftView.From(shift, ShiftTotals.Empty);
        }, ct);
    }

    /// <summary>يغلق الوردية بعد عدّ النقد، ويقيد الفرق إن وجد.</summary>
    public Task<ShiftView> CloseAsync(Guid shiftId, decimal countedCash, string? notes,
        CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var shift = await _documents.GetShiftAsync(_current.TenantId, shiftId, t)
                ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");
            // Closing a shift that belongs to another user also requires the supervisor
            // permission.
            if (shift.UserId != _current.UserId)
            {
                _current.Demand("pos.shift_close");
            }

            // Totals are gathered before Close so the shift can compare its expected cash against
            // the counted cash. The difference that Close returns decides whether a journal is
            // posted.
            var totals = await TotalsAsync(shift.Id, t);
            var now = _clock.UtcNow;
            var difference = shift.Close(totals, countedCash, _current.UserId, now, notes);

            // When the difference is zero, no journal is posted and no entry is linked. When it is
            // positive, the description uses the surplus wording; when negative, the shortage
            // wording.
            if (difference != 0m)
            {
                var today = _clock.Today;
                // The posting joins transaction t, so the close and its journal commit or fail
                // together. The idempotency key is built only from the shift id, so a repeated
                // close request maps to the same key. The entry date and document date are both
                // Today.
                var posted = await _posting.PostAsync(new AutoPostingRequest(
                    JournalSource.Pos, shift.Id, shift.Number, today, today,
                    $"{(difference > 0m ? "زيادة" : "عجز")} صندوق — وردية {shift.Number} — {shift.UserName}",
                    PostingRules.CashOverShort(difference, shift.Number),
                    IdempotencyKey: $"pos-shift-close:{shift.Id}", BranchId: shift.BranchId), t);
                shift.LinkDifferenceJournal(posted.EntryId);
            }

            // This runs after Close, so the audited expected cash, counted cash and difference are
            // the values Close just set.
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "pos_shift.close", "pos_shift", shift.Id,
                new
                {
                    shift.Number,
                    shift.ExpectedCash,
                    shift.CountedCash,
                    shift.Difference,
                    totals.TotalSales,
                    totals.InvoiceCount,
                }, t);
            await _uow.SaveChangesAsync(t);
            return ShiftView.From(shift, totals);
        }, ct);
    }

    /// <summary>وردية واحدة بمجاميعها.</summary>
    public async Task<ShiftView> GetAsync(Guid shiftId, CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        var shift = await _documents.GetShiftAsync(_current.TenantId, shiftId, ct)
            ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");
        if (shift.UserId != _current.UserId)
        {
            _current.Demand("pos.shift_close");
        }
        // A closed shift is read from its own fields and is not re-summed, so later changes to its
        // documents do not change a closed shift's view.
        var totals = shift.IsOpen ? await TotalsAsync(shift.Id, ct) : Snapshot(shift);
        return ShiftView.From(shift, totals);
    }

    /// <summary>ورديات الفترة (من أغلق ومن لم يغلق). الكاشير يرى ورديته، والمشرف يرى الكل.</summary>
    public async Task<IReadOnlyList<ShiftView>> ListAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        // Holders of "pos.shift_close" see every shift in the tenant. Everyone else sees only
        // their own shifts.
        var all = _current.Permissions.Contains("pos.shift_close");

        // The UTC query window is widened by one day on each side, because the exact filter below
        // works on local dates. For a single day D, the query covers the start of D-1 through the
        // end of D+1 in UTC.
        var fromUtc = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddDays(-1);
        var toUtc = new DateTimeOffset(to.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero).AddDays(1);

        var shifts = await _documents.ListShiftsAsync(_current.TenantId, fromUtc, toUtc, ct);
        var result = new List<ShiftView>();
        foreach (var shift in shifts
                     .Where(s => all || s.UserId == _current.UserId)
                     .Where(s =>
                     {
                         // OpenedAt is converted with ToLocalTime, which uses the server's time
                         // zone. Shifts are then kept only when that local date falls inside
                         // from..to inclusive.
                         var d = DateOnly.FromDateTime(s.OpenedAt.ToLocalTime().DateTime);
                         return d >= from && d <= to;
                     })
                     .OrderByDescending(s => s.OpenedAt))
        {
            // Each open shift in the list triggers its own TotalsAsync call, which runs three
            // repository queries.
            var totals = shift.IsOpen ? await TotalsAsync(shift.Id, ct) : Snapshot(shift);
            result.Add(ShiftView.From(shift, totals));
        }
        return result;
    }

    /// <summary>
    /// Copies the per-channel sales, refunds, counts and drawer movements held on a shift into a
    /// ShiftTotals, in the constructor order TotalsAsync also uses.
    /// </summary>
    private static ShiftTotals Snapshot(PosShift s) =>
        new(s.CashSales, s.CardSales, s.BankSales, s.CreditSales, s.CashRefunds, s.OtherRefunds,
            s.InvoiceCount, s.ReturnCount, s.CashIn, s.CashOut);

    /// <summary>حركة سحب نقدي أو إضافة للدرج أثناء الوردية.</summary>
    public Task<CashMovementView> AddCashMovementAsync(Guid shiftId, CashMovementDirection direction,
        decimal amount, string reason, CancellationToken ct = default)
    {
        _current.Demand("pos.sell");

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var shift = await _documents.GetShiftAsync(_current.TenantId, shiftId, t)
                ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");
            // A closed shift accepts no drawer movements, in either direction.
            if (!shift.IsOpen)
            {
                throw new ValidationException("pos.shift_closed", $"الوردية {shift.Number} مغلقة.");
            }
            if (shift.UserId != _current.UserId)
            {
                _current.Demand("pos.shift_close");
            }

            // لا يُسحب بأكثر مما في الدرج المتوقع (قبل السحب نفسه).
            if (direction == CashMovementDirection.Out)
            {
                // Only withdrawals are limited. The limit is the expected cash before this
                // movement, and an amount exactly equal to it is allowed. The check uses the
                // unrounded amount.
                var totals = await TotalsAsync(shift.Id, t);
                var available = totals.ExpectedCash(shift.OpeningFloat);
                if (amount > available)
                {
                    throw new ValidationException("pos.cash_out_exceeds",
                        $"المبلغ أكبر من النقد المتوقع في الدرج ({available:N2}).");
                }
            }

            // The amount is rounded with MoneyMath.Round before it is stored, so the audit record
            // and the returned view carry the rounded value.
            var movement = new PosCashMovement(_current.TenantId, shift.Id, direction,
                MoneyMath.Round(amount), reason, _current.UserId, _clock.UtcNow);
            _documents.Add(movement);

            // The audit action is "pos_cash.in" only for In. Any other direction is logged as
            // "pos_cash.out".
            await _audit.WriteAsync(_current.TenantId, _current.UserId,
                direction == CashMovementDirection.In ? "pos_cash.in" : "pos_cash.out",
                "pos_shift", shift.Id, new { shift.Number, movement.Amount, movement.Reason }, t);
            await _uow.SaveChangesAsync(t);
            return CashMovementView.From(movement);
        }, ct);
    }

    /// <summary>حركات الدرج في وردية.</summary>
    public async Task<IReadOnlyList<CashMovementView>> ListCashMovementsAsync(Guid shiftId,
        CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        var shift = await _documents.GetShiftAsync(_current.TenantId, shiftId, ct)
            ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");
        if (shift.UserId != _current.UserId)
        {
            _current.Demand("pos.shift_close");
        }
        // Movements are returned oldest first, by CreatedAt.
        return (await _documents.ListCashMovementsAsync(_current.TenantId, shiftId, ct))
            .OrderBy(m => m.CreatedAt)
            .Select(CashMovementView.From)
            .ToList();
    }

    private async Task<ShiftTotals> TotalsAsync(Guid shiftId, CancellationToken ct)
    {
        // Cancelled invoices and returns with Cancelled status are left out, so they affect
        // neither the amounts nor the counts.
        var invoices = (await _documents.ListSalesByShiftAsync(_current.TenantId, shiftId, ct))
            .Where(i => !i.IsCancelled).ToList();
        var returns = (await _documents.ListSalesReturnsByShiftAsync(_current.TenantId, shiftId, ct))
            .Where(r => r.Status != DocumentStatus.Cancelled).ToList();

        decimal cash = 0m, card = 0m, bank = 0m, credit = 0m;
        foreach (var invoice in invoices)
        {
            // Each invoice's PaymentSplit is a four-part tuple (cash, card, bank, credit), and
            // each part is added to its own running sum. For example, splits (10, 5, 0, 0) and (0,
            // 0, 0, 20) give cash 10, card 5 and credit 20.
            var (c, cd, b, cr) = invoice.PaymentSplit;
            cash += c;
            card += cd;
            bank += b;
            credit += cr;
        }

        // Only returns settled in cash count as cash refunds. Every other settlement type adds its
        // grand total to other refunds.
        var cashRefunds = returns.Where(r => r.Settlement == SettlementType.Cash).Sum(r => r.GrandTotal);
        var otherRefunds = returns.Where(r => r.Settlement != SettlementType.Cash).Sum(r => r.GrandTotal);

        // All movements for the shift are summed without any status filter, split by direction
        // into cash in and cash out.
        var movements = await _documents.ListCashMovementsAsync(_current.TenantId, shiftId, ct);
        var cashIn = movements.Where(m => m.Direction == CashMovementDirection.In).Sum(m => m.Amount);
        var cashOut = movements.Where(m => m.Direction == CashMovementDirection.Out).Sum(m => m.Amount);

        return new ShiftTotals(cash, card, bank, credit, cashRefunds, otherRefunds,
            invoices.Count, returns.Count, cashIn, cashOut);
    }
}
