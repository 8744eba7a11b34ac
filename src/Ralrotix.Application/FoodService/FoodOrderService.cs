/*
 * Runs restaurant orders for the current tenant, from opening an order through the kitchen display
 * to a quick sales invoice. Lines are priced from the menu item and its chosen modifier options.
 * New lines go to kitchen stations as tickets, and kitchen staff move them through preparation.
 * Checkout turns the chosen line quantities into a sales invoice through SalesService. Ingredients
 * of made-to-order lines are issued from the order's warehouse once per line, when preparation
 * starts, when the line is marked ready, or at checkout, and their cost is posted. Each mutating
 * public method checks permissions, works inside one unit-of-work transaction, records an order
 * event, saves and returns a fresh view.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.FoodService;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Tenancy;
using MoneyMath = Ralrotix.Domain.Common.MoneyMath;

namespace Ralrotix.Application.FoodService;

/// <summary>
/// خدمة الطعام: الطلب الداخلي → KDS → الفاتورة السريعة. الطلب ليس مستنداً محاسبياً
/// ولا يمس المخزون؛ استهلاك مكونات الأصناف المصنّعة عند بدء التحضير أو الجاهزية أو الدفع.
/// </summary>
public sealed class FoodOrderService
{
    /// <summary>
    /// Repository for orders, lines, kitchen tickets, tables, stations, menu items, modifiers,
    /// recipes, order events and order payments. Most reads and all new food-service records go
    /// through it.
    /// </summary>
    private readonly IFoodServiceRepository fs;
    private readonly ICatalogRepository catalog;
    private readonly ITenantRepository tenants;
    private readonly IDocumentRepository documents;
    private readonly IUserRepository users;
    private readonly SalesService sales;
    private readonly PosService pos;
    private readonly StockEngine stock;
    private readonly AutoPostingService posting;
    private readonly DocumentNumbering numbering;
    private readonly IUnitOfWork uow;
    private readonly AuditService audit;
    private readonly ICurrentUser current;
    private readonly IClock clock;

    /// <summary>
    /// Source tag passed to StockEngine.IssueAsync together with the order line id, so each
    /// consumption stock movement points back to the order line that caused it.
    /// </summary>
    public const string ConsumptionSource = "fs_order_line";

    public FoodOrderService(IFoodServiceRepository fs, ICatalogRepository catalog, ITenantRepository tenants,
        IDocumentRepository documents, IUserRepository users, SalesService sales, PosService pos, StockEngine stock,
        AutoPostingService posting, DocumentNumbering numbering, IUnitOfWork uow, AuditService audit,
        ICurrentUser current, IClock clock)
    {
        this.fs = fs;
        this.catalog = catalog;
        this.tenants = tenants;
        this.documents = documents;
        this.users = users;
        this.sales = sales;
        this.pos = pos;
        this.stock = stock;
        this.posting = posting;
        this.numbering = numbering;
        this.uow = uow;
        this.audit = audit;
        this.current = current;
        this.clock = clock;
    }

    // ───────── الطلبات ─────────

    public Task<OrderView> CreateAsync(NewOrderRequest r, CancellationToken ct = default)
    {
        // The permission check runs before the transaction opens, so a refused caller never starts
        // one.
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // دفاع بالتكرار: إعادة الإرسال لا تُنشئ طلباً ثانياً
            var existing = await fs.FindOrderByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            // A repeated request with the same idempotency key gets the view of the order created
            // the first time. The other fields of the repeated request are ignored.
            if (existing is not null)
                return await ViewAsync(existing, t);

            // SettingsAsync throws when the branch has no food-service settings, so orders cannot
            // be opened in a branch that has not been set up.
            var settings = await SettingsAsync(r.BranchId, t);
            if (r.Service == ServiceType.Delivery && !settings.DeliveryEnabled)
                throw new ValidationException("fs.delivery_disabled", "التوصيل غير مفعّل في هذا الفرع.");

            Guid? tableId = null;
            // A table is required only for dine-in when the branch has tables enabled. In every
            // other case tableId stays null, even if the request carries a TableId.
            if (r.Service == ServiceType.DineIn && settings.TablesEnabled)
            {
                var table = r.TableId is { } id ? await fs.GetTableAsync(current.TenantId, id, t) : null;
                if (table is null || table.BranchId != r.BranchId || !table.IsActive)
                    throw new ValidationException("fs.table_required", "اختر طاولة من خريطة الطاولات.");
                // Passes no order id to exclude because the new order does not exist yet. Any open
                // order already on the table blocks it.
                await EnsureTableFreeAsync(table.Id, null, t);
                tableId = table.Id;
            }

            if (r.Service == ServiceType.Delivery && string.IsNullOrWhiteSpace(r.DeliveryAddress))
                throw new ValidationException("fs.delivery_address", "اكتب عنوان التوصيل.");

            // The order keeps the first active warehouse of its branch, ordered by code. Later
            // ingredient issues and the checkout invoice use this warehouse.
            var warehouseId = await BranchWarehouseAsync(r.BranchId, t);
            var today = clock.Today;
            var number = await numbering.NextAsync(current.TenantId, "ORD", today, t);
            // Pickup numbers run per branch and business date. If the highest number issued today
            // is 41, this order gets 42.
            var pickup = await fs.MaxPickupNumberAsync(current.TenantId, r.BranchId, today, t) + 1;

            var order = new FsOrder(current.TenantId, number, r.BranchId, warehouseId, r.Service,
                tableId, pickup, today, r.ShiftId, r.IdempotencyKey, current.UserId, clock.UtcNow);
            // Customer details are set only when at least one of the four fields is supplied, so a
            // bare order skips SetCustomer.
            if (r.CustomerName is not null || r.CustomerPhone is not null || r.DeliveryAddress is not null || r.Notes is not null)
                order.SetCustomer(r.CustomerName, r.CustomerPhone, r.DeliveryAddress, r.Notes);

            fs.Add(order);
            // The event is only added to the repository here. It is written by the same
            // SaveChangesAsync as the order, so both persist or neither does.
            Event(order, "created", $"{order.Number} · {r.Service} · استلام {pickup}");
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    /// <summary>
    /// Read-only lookup with a wider permission set that includes kitchen and sales viewers. It
    /// runs without a transaction.
    /// </summary>
    public async Task<OrderView> GetAsync(Guid orderId, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell", "fs.kitchen", "sales.view");
        var order = await OrderAsync(orderId, ct);
        return await ViewAsync(order, ct);
    }

    public async Task<IReadOnlyList<OrderView>> ListActiveAsync(Guid? branchId, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        var orders = await fs.ListActiveOrdersAsync(current.TenantId, branchId, ct);
        var result = new List<OrderView>();
        // Orders are returned oldest first. Each one costs a ViewAsync, which makes several
        // repository reads of its own.
        foreach (var o in orders.OrderBy(x => x.CreatedAt))
            result.Add(await ViewAsync(o, ct));
        return result;
    }

    public Task<OrderView> AddItemAsync(Guid orderId, AddItemRequest r, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            // PriceItemAsync checks that the product is on the menu and available and that the
            // options are valid, and returns the gross unit price. A null option list counts as no
            // options.
            var priced = await PriceItemAsync(r.ProductId, r.OptionIds ?? [], t);
            // The line takes its kitchen station and prep mode from the menu item as it is now.
            // Prep mode later decides whether ConsumeAsync issues ingredients for it.
            var line = order.AddLine(priced.Product.Id, priced.Product.NameAr, r.Quantity, priced.UnitPrice,
                priced.ModifiersJson, priced.ModifiersText, r.Notes, priced.Item.StationId, priced.Item.PrepMode,
                current.UserId, clock.UtcNow);
            Event(order, "item_added", $"{Fmt(line.Quantity)} × {line.Name}" + (priced.ModifiersText is null ? "" : $" ({priced.ModifiersText})"));
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    public Task<OrderView> UpdateItemAsync(Guid orderId, Guid lineId, decimal quantity, IReadOnlyList<Guid>? optionIds,
        string? notes, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            // Closed orders cannot be edited. The same check guards checkout.
            if (!order.IsOpen)
                throw new ConflictException("fs.order_closed", $"الطلب {order.Number} مغلق.");
            var line = order.Line(lineId);
            // الخيارات تُستعاد من الصنف المحفوظ إن لم تُمرَّر
            var ids = optionIds ?? Options(line);
            // Availability is not checked here, so a line whose product has since become
            // unavailable can still be edited. The price is recomputed from the current product
            // and option prices.
            var priced = await PriceItemAsync(line.ProductId, ids, t, checkAvailability: false);
            line.Edit(quantity, priced.UnitPrice, priced.ModifiersJson, priced.ModifiersText, notes);
            Event(order, "item_edited", $"{Fmt(quantity)} × {line.Name}" + (priced.ModifiersText is null ? "" : $" ({priced.ModifiersText})"));
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    public Task<OrderView> SetCustomerAsync(Guid orderId, string? name, string? phone, string? address, string? notes,
        CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            order.SetCustomer(name, phone, address, notes);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    /// <summary>
    /// Applies either a line discount (when lineId is given) or the order discount, never both in
    /// one call. The audit entry records both arguments whichever one was used.
    /// </summary>
    public Task<OrderView> SetDiscountAsync(Guid orderId, decimal orderDiscount, Guid? lineId = null,
        decimal lineDiscount = 0, CancellationToken ct = default)
    {
        current.Demand("pos.discount");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            // Order.Line is expected to fail for an unknown line id, so a wrong id stops the call
            // before anything is written.
            if (lineId is { } id) order.Line(id).SetDiscount(lineDiscount);
            else order.SetDiscount(orderDiscount);
            Event(order, "discount", lineId is null ? $"خصم الطلب {orderDiscount:N2}" : $"خصم سطر {lineDiscount:N2}");
            await audit.WriteAsync(current.TenantId, current.UserId, "fs.discount", "fs_order", order.Id,
                new { order.Number, order = orderDiscount, lineId, line = lineDiscount }, t);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    public Task<OrderView> MoveTableAsync(Guid orderId, Guid tableId, CancellationToken ct = default)
    {
        // Moving a table needs fs.orders specifically. A POS-only seller cannot do it.
        current.Demand("fs.orders");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            var table = await fs.GetTableAsync(current.TenantId, tableId, t);
            if (table is null || table.BranchId != order.BranchId || !table.IsActive)
                throw new ValidationException("fs.table_not_found", "الطاولة غير موجودة في هذا الفرع.");
            // Moving to the table the order already has does nothing: no conflict check, no event
            // and no audit entry.
            if (order.TableId == tableId)
                return await ViewAsync(order, t);
            // The order itself is excluded so that only another open order on the target table
            // blocks the move.
            await EnsureTableFreeAsync(tableId, order.Id, t);

            // The old table name is read before MoveToTable changes TableId. For an order without
            // a table it is null, and the event text starts with an empty name.
            var from = order.TableId is { } f ? (await fs.GetTableAsync(current.TenantId, f, t))?.Name : null;
            order.MoveToTable(tableId);
            Event(order, "moved", $"{from} ← {table.Name}");
            await audit.WriteAsync(current.TenantId, current.UserId, "fs.move_table", "fs_order", order.Id,
                new { order.Number, from, to = table.Name }, t);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    /// <summary>يرسل الجديد إلى المطبخ (المحطات المعنية).</summary>
    public Task<OrderView> SendAsync(Guid orderId, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            await SendCoreAsync(order, t);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    /// <summary>
    /// Sends only lines still in New status. Calling it when every line has already been sent is a
    /// no-op, which is why checkout can call it unconditionally.
    /// </summary>
    private async Task SendCoreAsync(FsOrder order, CancellationToken t)
    {
        var fresh = order.Lines.Where(l => l.Status == LineStatus.New).ToList();
        if (fresh.Count == 0) return;

        var settings = await SettingsAsync(order.BranchId, t);
        // Computed before the fresh lines are sent. It tells whether this is the order's first
        // dispatch (ticket kind New) or a later addition (ticket kind Added).
        var hadSent = order.Lines.Any(l => l.SentAt is not null && l.Status != LineStatus.New);
        var now = clock.UtcNow;
        // Send receives the branch's kitchen setting, so the status a line reaches depends on
        // whether the kitchen display is used.
        foreach (var l in fresh)
            l.Send(now, settings.KitchenEnabled);

        if (settings.KitchenEnabled)
        {
            var existing = await fs.ListTicketsAsync(current.TenantId, order.Id, t);
            // Only lines that ended in Sent status get tickets, one ticket per station. A ticket's
            // sequence is that station's existing ticket count for this order plus one: two
            // earlier grill tickets give sequence 3.
            foreach (var grp in fresh.Where(l => l.Status == LineStatus.Sent).GroupBy(l => l.StationId!.Value))
                fs.Add(new FsKitchenTicket(current.TenantId, order.Id, grp.Key,
                    existing.Count(x => x.StationId == grp.Key) + 1,
                    hadSent ? TicketKind.Added : TicketKind.New,
                    string.Join("\n", grp.Select(TicketLine)), current.UserId, now));
        }

        // The sent event is written even when the kitchen display is off and no tickets are
        // created.
        Event(order, "sent", string.Join("، ", fresh.Select(l => $"{Fmt(l.Quantity)} × {l.Name}")));
    }

    /// <summary>
    /// Builds one ticket text line: quantity × name, then the modifiers in parentheses and the
    /// notes after a dash, each only when non-empty.
    /// </summary>
    private static string TicketLine(FsOrderLine l) =>
        $"{Fmt(l.Quantity)} × {l.Name}" + (l.ModifiersText is { Length: > 0 } m ? $" ({m})" : "") +
        (l.Notes is { Length: > 0 } n ? $" — {n}" : "");

    // ───────── KDS ─────────

    public async Task<KitchenView> KitchenAsync(Guid? branchId, Guid? stationId, CancellationToken ct = default)
    {
        current.DemandAny("fs.kitchen", "fs.orders");
        var orders = await fs.ListActiveOrdersAsync(current.TenantId, branchId, ct);
        var tables = (await fs.ListTablesAsync(current.TenantId, branchId, ct)).ToDictionary(x => x.Id, x => x.Name);
        var now = clock.UtcNow;

        // Age uses SentAt, or CreatedAt when there is none, and is truncated to whole minutes and
        // clamped at zero. A line sent 7 minutes 40 seconds ago shows 7.
        var lines = orders
            .SelectMany(o => o.Lines
                .Where(l => l.Status is LineStatus.Sent or LineStatus.Preparing or LineStatus.Ready)
                .Where(l => stationId is null || l.StationId == stationId)
                .Select(l => new KitchenLineView(l.Id, o.Id, o.Number, o.PickupNumber, o.ServiceType,
                    o.TableId is { } tid ? tables.GetValueOrDefault(tid) : null, l.Name, l.Quantity,
                    l.ModifiersText, l.Notes, l.Status, l.StationId,
                    l.SentAt ?? l.CreatedAt,
                    (int)Math.Max(0, (now - (l.SentAt ?? l.CreatedAt)).TotalMinutes))))
            .OrderBy(l => l.SentAt)
            .ToList();

        // Cancellation tickets older than 12 hours are dropped. A ticket whose order is no longer
        // active shows an empty number and pickup 0, because byId holds active orders only.
        var byId = orders.ToDictionary(o => o.Id);
        var tickets = (await fs.ListPendingCancelTicketsAsync(current.TenantId, ct))
            .Where(x => x.CreatedAt >= now.AddHours(-12) && (stationId is null || x.StationId == stationId))
            .Select(x =>
            {
                var o = byId.GetValueOrDefault(x.OrderId);
                return new KitchenTicketView(x.Id, x.OrderId, o?.Number ?? "", o?.PickupNumber ?? 0,
                    o?.TableId is { } tid ? tables.GetValueOrDefault(tid) : null, x.StationId, x.Sequence,
                    x.Kind, x.Content, x.CreatedAt, false);
            })
            .OrderBy(x => x.CreatedAt)
            .ToList();

        return new KitchenView(lines, tickets);
    }

    /// <summary>
    /// Starting preparation also issues the ingredients of made-to-order lines. This happens in the
    /// same transaction as the status change.
    /// </summary>
    public Task StartAsync(IReadOnlyList<Guid> lineIds, CancellationToken ct = default)
    {
        current.Demand("fs.kitchen");
        return KitchenActionAsync(lineIds, async (order, lines, t) =>
        {
            var now = clock.UtcNow;
            foreach (var l in lines) l.StartPrep(now);
            await ConsumeAsync(order, lines, t);
            Event(order, "prep_started", string.Join("، ", lines.Select(l => l.Name)));
        }, ct);
    }

    /// <summary>
    /// Marking ready issues ingredients too. ConsumeAsync skips lines that already have ConsumedAt,
    /// so a line consumed at start is not issued again.
    /// </summary>
    public Task ReadyAsync(IReadOnlyList<Guid> lineIds, CancellationToken ct = default)
    {
        current.Demand("fs.kitchen");
        return KitchenActionAsync(lineIds, async (order, lines, t) =>
        {
            var now = clock.UtcNow;
            foreach (var l in lines) l.MarkReady(now);
            await ConsumeAsync(order, lines, t);
            Event(order, "ready", string.Join("، ", lines.Select(l => l.Name)));
        }, ct);
    }

    /// <summary>
    /// Serving changes status only and issues no stock. Order takers and sellers may call it as
    /// well as kitchen staff.
    /// </summary>
    public Task ServeAsync(IReadOnlyList<Guid> lineIds, CancellationToken ct = default)
    {
        current.DemandAny("fs.kitchen", "fs.orders", "pos.sell");
        return KitchenActionAsync(lineIds, (order, lines, _) =>
        {
            var now = clock.UtcNow;
            foreach (var l in lines) l.MarkServed(now);
            Event(order, "served", string.Join("، ", lines.Select(l => l.Name)));
            return Task.CompletedTask;
        }, ct);
    }

    /// <summary>
    /// Acknowledges one cancellation ticket with a single save and no transaction wrapper.
    /// </summary>
    public async Task AcknowledgeTicketAsync(Guid ticketId, CancellationToken ct = default)
    {
        current.Demand("fs.kitchen");
        var ticket = await fs.GetTicketAsync(current.TenantId, ticketId, ct)
                     ?? throw new NotFoundException("fs.ticket", "التذكرة غير موجودة.");
        ticket.Acknowledge(clock.UtcNow);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Shared body of the kitchen actions. It finds the requested line ids among all active orders
    /// of the tenant, across branches, and runs the action once per order with that order's
    /// matching lines.
    /// </summary>
    private Task KitchenActionAsync(IReadOnlyList<Guid> lineIds,
        Func<FsOrder, List<FsOrderLine>, CancellationToken, Task> action, CancellationToken ct) =>
        uow.ExecuteInTransactionAsync(async t =>
        {
            // Duplicate ids collapse in the set, so the found count is compared with the number of
            // distinct ids.
            var ids = lineIds.ToHashSet();
            var orders = await fs.ListActiveOrdersAsync(current.TenantId, null, t);
            var found = 0;
            foreach (var o in orders.Where(o => o.Lines.Any(l => ids.Contains(l.Id))))
            {
                // The order is reloaded through OrderAsync before the action runs, rather than
                // using the list entry.
                var order = await OrderAsync(o.Id, t);
                var lines = order.Lines.Where(l => ids.Contains(l.Id)).ToList();
                found += lines.Count;
                await action(order, lines, t);
            }
            // If any requested line is no longer on an active order, the call throws before
            // SaveChangesAsync, so none of the batch's status changes or consumptions are saved.
            if (found != ids.Count)
                throw new NotFoundException("fs.line_not_found", "بعض الأصناف لم تعد في شاشة المطبخ (حدّث الشاشة).");
            await uow.SaveChangesAsync(t);
            return true;
        }, ct);

    /// <summary>لوحة «جاهز للاستلام» (الأرقام الجاهزة / قيد التحضير) لتيك أواي وتوصيل.</summary>
    public async Task<PickupBoard> PickupBoardAsync(Guid branchId, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "fs.kitchen", "pos.sell");
        var today = clock.Today;
        var orders = (await fs.ListActiveOrdersAsync(current.TenantId, branchId, ct))
            .Where(o => o.ServiceType != ServiceType.DineIn && o.BusinessDate == today)
            .ToList();
        var ready = new List<int>();
        var preparing = new List<int>();
        foreach (var o in orders.OrderBy(o => o.PickupNumber))
        {
            // Lines still in New have not reached the kitchen and are ignored. An order whose
            // lines are all New is left off the board.
            var items = o.ActiveLines.Where(l => l.Status != LineStatus.New).ToList();
            if (items.Count == 0) continue;
            if (items.All(l => l.Status == LineStatus.Served)) continue; // سُلّم للعميل
            // An order counts as ready only when every sent line is Ready or Served. With two
            // lines ready and one preparing it stays in the preparing list.
            if (items.All(l => l.Status is LineStatus.Ready or LineStatus.Served)) ready.Add(o.PickupNumber);
            else preparing.Add(o.PickupNumber);
        }
        return new PickupBoard(preparing, ready);
    }

    public Task<OrderView> CancelItemAsync(Guid orderId, Guid lineId, string? reason, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            var line = order.Line(lineId);
            await CancelLineCoreAsync(order, line, reason, t);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    /// <summary>
    /// The reason is required up front, so even an order with no active lines cannot be cancelled
    /// without one.
    /// </summary>
    public Task<OrderView> CancelOrderAsync(Guid orderId, string? reason, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var order = await OrderAsync(orderId, t);
            if (string.IsNullOrWhiteSpace(reason))
                throw new ValidationException("fs.cancel_reason", "اكتب سبب الإلغاء.");

            // A snapshot of the active lines is iterated because cancelling changes which lines
            // are active. Each line goes through the same rules as a single-line cancel, including
            // the fs.void check for sent lines.
            foreach (var l in order.ActiveLines.ToList())
                await CancelLineCoreAsync(order, l, reason, t);

            order.Cancel(reason, clock.UtcNow);
            Event(order, "cancelled", reason);
            await audit.WriteAsync(current.TenantId, current.UserId, "fs.order_cancel", "fs_order", order.Id,
                new { order.Number, reason }, t);
            await uow.SaveChangesAsync(t);
            return await ViewAsync(order, t);
        }, ct);
    }

    /// <summary>
    /// Cancels one line: permission check, kitchen cancellation ticket, waste posting, event and
    /// audit entry. A line that is already cancelled is skipped silently, which lets order
    /// cancellation repeat over mixed lines.
    /// </summary>
    private async Task CancelLineCoreAsync(FsOrder order, FsOrderLine line, string? reason, CancellationToken t)
    {
        if (line.Status == LineStatus.Cancelled) return;
        if (string.IsNullOrWhiteSpace(reason))
            throw new ValidationException("fs.cancel_reason", "اكتب سبب الإلغاء.");

        // The sent state is read before Cancel, so the checks below reflect the line as it was
        // before cancelling.
        var wasSent = line.IsSent;
        // Voiding a line that already went to the kitchen needs the extra fs.void permission.
        if (wasSent)
            current.Demand("fs.void");

        line.Cancel(reason, current.UserId);
        // A cancellation ticket is raised only for a sent line that has a station and was not yet
        // served. Its sequence continues that station's ticket count for the order.
        if (wasSent && line.StationId is { } sid && line.ServedAt is null)
        {
            var existing = await fs.ListTicketsAsync(current.TenantId, order.Id, t);
            fs.Add(new FsKitchenTicket(current.TenantId, order.Id, sid,
                existing.Count(x => x.StationId == sid) + 1, TicketKind.Cancelled,
                "إلغاء: " + TicketLine(line) + " — السبب: " + reason!.Trim(), current.UserId, clock.UtcNow));
        }

        // Waste is posted only when the line is marked wasted and had a positive consumed cost.
        // The posting key is built from the line id, so it is one per line.
        if (line.Wasted && line.ConsumedCost > 0)
            await posting.PostAsync(new AutoPostingRequest(
                JournalSource.Pos, order.Id, order.Number, clock.Today, clock.Today,
                $"هدر «{line.Name}» من الطلب {order.Number} — {reason!.Trim()}",
                PostingRules.ConsumptionWaste(line.ConsumedCost, order.Number),
                $"fs-waste:{line.Id}", BranchId: order.BranchId), t);

        Event(order, "item_cancelled", $"{Fmt(line.Quantity)} × {line.Name} — {reason!.Trim()}" +
            (line.Wasted ? $" (هدر {line.ConsumedCost:N2})" : ""));
        await audit.WriteAsync(current.TenantId, current.UserId, "fs.item_cancel", "fs_order", order.Id,
            new { order.Number, line = line.LineNo, line.Name, line.Quantity, reason, wasSent, hadStock = line.Wasted,
                  line.ConsumedCost }, t);
    }

    // ───────── الدفع ─────────

    public Task<CheckoutResult> CheckoutAsync(CheckoutRequest r, CancellationToken ct = default)
    {
        current.Demand("pos.sell");
        if (r.Payments.Count == 0)
            throw new ValidationException("fs.payments", "حدد طريقة الدفع.");
        if (r.Payments.Any(p => p.Amount <= 0))
            throw new ValidationException("fs.payment_amount", "مبلغ كل دفعة أكبر من صفر.");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            // إعادة الإرسال بنفس المفتاح لا تعيد الدفع
            var existing = await documents.FindSalesByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            // A replay with the same key returns the existing invoice's total and split, no
            // change, and a closed flag taken from the order's current status. The last argument
            // marks the result as a replay.
            if (existing is not null)
            {
                var (paidCash, paidCard, _, _) = existing.PaymentSplit;
                var raced = await fs.GetOrderAsync(current.TenantId, r.OrderId, t);
                return new CheckoutResult(existing.Id, existing.Number, existing.GrandTotal,
                    paidCash, paidCard, 0,
                    raced is { Status: OrderStatus.Closed }, true);
            }

            // A tax (standard) invoice needs a registered customer. Otherwise the invoice is
            // simplified.
            if (r.TaxInvoice && r.CustomerId is null)
                throw new ValidationException("fs.tax_customer", "الفاتورة الضريبية تتطلب عميلاً مسجّلاً برقمه الضريبي.");

            var order = await OrderAsync(r.OrderId, t);
            if (!order.IsOpen)
                throw new ConflictException("fs.order_closed", $"الطلب {order.Number} مغلق.");
            var shift = await documents.GetShiftAsync(current.TenantId, r.ShiftId, t)
                        ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");

            // البنود: الجزئي ينقل بنوداً وكمياتٍ من الطلب؛ غيره يدفع ما بقي غير مفوتر
            List<(FsOrderLine Line, decimal Quantity)> pick;
            // Partial payment: entries are grouped by line and their quantities summed. Entries of
            // 1 and 2 for the same line make 3, which must be positive and not exceed the line's
            // uninvoiced quantity.
            if (r.Lines is { Count: > 0 } req)
            {
                pick = [];
                foreach (var g in req.GroupBy(x => x.LineId))
                {
                    var line = order.Line(g.Key);
                    var qty = g.Sum(x => x.Quantity);
                    if (line.Status == LineStatus.Cancelled)
                        throw new ValidationException("fs.line_cancelled", $"«{line.Name}» ملغى.");
                    if (qty <= 0 || qty > line.UninvoicedQuantity)
                        throw new ValidationException("fs.invoice_qty",
                            $"«{line.Name}»: الكمية أكبر من المتبقي ({Fmt(line.UninvoicedQuantity)}).");
                    pick.Add((line, qty));
                }
            }
            else
            {
                // Without explicit lines, checkout takes every active line's whole uninvoiced
                // quantity.
                pick = order.ActiveLines.Where(l => l.UninvoicedQuantity > 0)
                    .Select(l => (l, l.UninvoicedQuantity)).ToList();
            }
            if (pick.Count == 0)
                throw new ValidationException("fs.nothing_to_pay", "لا توجد أصناف غير مدفوعة في الطلب.");

            // Final when every active line's remaining uninvoiced quantity equals exactly what
            // this checkout takes, so nothing is left to pay afterwards. The order discount share
            // depends on this.
            var isFinal = order.ActiveLines.All(l => l.UninvoicedQuantity == pick.Where(p => p.Line.Id == l.Id).Sum(p => p.Quantity));

            // بنود الفاتورة = بنود الطلب بالكميات المختارة وحصتها من خصم البند
            var net = pick.Select(p =>
            {
                var l = p.Line;
                return new DocumentLineRequest(l.ProductId, p.Quantity, l.UnitPrice,
                    l.Discount == 0 ? 0 : MoneyMath.Round(l.Discount * p.Quantity / l.Quantity),
                    l.ModifiersText is { Length: > 0 } m ? $"{l.Name} ({m})" : null);
            }).ToList();
            var net06 = MoneyMath.Round(net.Sum(l => l.Quantity * l.UnitPrice - l.LineDiscount));

            // حصة خصم الطلب النسبية لهذه الفاتورة، على قيمة البنود المطلوبة فقط
            var docDiscount = order.TakeDiscountShare(net06, isFinal);
            // خصم الطلب شامل الضريبة وخصم مستند الفاتورة قبلها: تُحمَّل الحصة على البنود خصماً شاملاً
            var left = docDiscount;
            // Spreads the document discount over the invoice lines in proportion to their net
            // value. The last line takes whatever is left, so the shares add up exactly. A
            // discount of 10 over lines worth 60 and 40 gives 6, then 4.
            for (var i = 0; i < net.Count && left > 0; i++)
            {
                var share = i == net.Count - 1 ? left
                    : Math.Min(left, MoneyMath.Round(docDiscount * (net[i].Quantity * net[i].UnitPrice - net[i].LineDiscount) / net06));
                net[i] = net[i] with { LineDiscount = net[i].LineDiscount + share };
                left -= share;
            }

            // ما لا يمر بشاشة المطبخ أو جهز قبل الدفع يُستهلك الآن
            var branch = await SettingsAsync(order.BranchId, t);
            // Lines that skip the kitchen display (kitchen off or no station), or are already
            // Ready or Served, are consumed now. Lines still waiting in the kitchen are consumed
            // later by Start or Ready.
            await ConsumeAsync(order, pick.Select(p => p.Line).Distinct()
                .Where(l => !branch.KitchenEnabled || l.StationId is null
                            || l.Status is LineStatus.Ready or LineStatus.Served)
                .ToList(), t);

            // تسوية الدفع
            var card = MoneyMath.Round(r.Payments.Where(p => p.IsCard).Sum(p => p.Amount));
            var cashIn = MoneyMath.Round(r.Payments.Where(p => !p.IsCard).Sum(p => p.Amount));
            var total = MoneyMath.Round(net06 - docDiscount);
            var settlement = card <= 0 ? SettlementType.Cash : cashIn <= 0 ? SettlementType.Card : SettlementType.Mixed;
            // In a mixed payment the card alone must not cover the total, otherwise the cash part
            // would be meaningless.
            if (settlement == SettlementType.Mixed && card >= total)
                throw new ValidationException("fs.card_exceeds", $"مبلغ الشبكة ({card:N2}) يغطي الإجمالي ({total:N2}); احذف الدفعة النقدية.");
            // The order's free-text customer name goes on the invoice only when no registered
            // customer is chosen.
            var customerName = r.CustomerId is null ? order.CustomerName : null;

            // The card amount is passed to the invoice only for mixed settlement. Pure cash or
            // card invoices get their split from the settlement type.
            var inv = await sales.PostCoreAsync(new SalesInvoiceRequest(
                r.TaxInvoice ? SalesInvoiceKind.Standard : SalesInvoiceKind.Simplified,
                clock.Today, r.CustomerId, settlement, order.WarehouseId, net,
                r.IdempotencyKey, 0m,
                $"طلب {order.Number} · استلام {order.PickupNumber}", null, customerName, null, null,
                shift.Id, settlement == SettlementType.Mixed ? card : null), null, t);

            var (splitCash, splitCard, _, _) = inv.PaymentSplit;
            // Card-only payment may be up to 0.05 short of the invoice total. Against a total of
            // 100.00, a card amount of 99.96 passes and 99.94 fails.
            if (settlement == SettlementType.Card && card + 0.05m < inv.GrandTotal)
                throw new ValidationException("fs.card_short", $"مبلغ الشبكة ({card:N2}) أقل من الإجمالي ({inv.GrandTotal:N2}).");
            // The cash received must cover the invoice's cash part, with only a tiny tolerance.
            // For card settlement this check is skipped.
            if (settlement != SettlementType.Card && cashIn + 0.0001m < splitCash)
                throw new ValidationException("fs.cash_short", $"النقد المستلم ({cashIn:N2}) أقل من المطلوب نقداً ({splitCash:N2}).");
            // الزائد عن النقد المطلوب = الباقي للعميل
            var changeGiven = settlement == SettlementType.Card ? 0
                : MoneyMath.Round(cashIn - splitCash);

            // Invoiced quantities are updated only after the invoice is posted and the amounts are
            // checked, so a failed checkout leaves them unchanged.
            foreach (var p in pick)
                p.Line.AddInvoiced(p.Quantity);

            // الدفعات مرتبطة بالفاتورة
            var seq = 0;
            // Payments are numbered from 1 in request order. A card payment's recorded amount is
            // capped at the invoice's card share, while cash payments keep the amount tendered.
            foreach (var pay in r.Payments)
                fs.Add(new FsOrderPayment(current.TenantId, order.Id, inv.Id, ++seq, pay.IsCard,
                    // مبلغ الشبكة المسجّل لا يتجاوز حصة الشبكة من الفاتورة
                    pay.IsCard ? Math.Min(pay.Amount, splitCard) : pay.Amount,
                    pay.IsCard ? 0m : pay.Amount, clock.UtcNow));

            // الدفع يعتبر إرسالاً للتحضير — إن لم يُرسل قبل ذلك
            await SendCoreAsync(order, t);
            // TryClose reports whether the order was closed. The result passes this on so the
            // caller knows if the order is finished.
            var closed = order.TryClose(clock.UtcNow);
            Event(order, "paid", $"{inv.Number} · {inv.GrandTotal:N2} (نقد {splitCash:N2} · شبكة {splitCard:N2})");
            await uow.SaveChangesAsync(t);

            return new CheckoutResult(inv.Id, inv.Number, inv.GrandTotal, splitCash, splitCard, changeGiven, closed, false);
        }, ct);
    }

    /// <summary>
    /// Issues ingredient stock for made-to-order lines not yet consumed and not cancelled, records
    /// each line's cost on the line, and posts the total as cost of sales.
    /// </summary>
    private async Task ConsumeAsync(FsOrder order, IEnumerable<FsOrderLine> lines, CancellationToken t)
    {
        var todo = lines.Where(l => l.PrepMode == PrepMode.MadeToOrder && l.ConsumedAt is null
                                     && l.Status != LineStatus.Cancelled).ToList();
        if (todo.Count == 0) return;

        // The tenant is loaded for its negative-stock setting, which is passed to every issue.
        var tenant = await tenants.GetAsync(current.TenantId, t)
                     ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        var requirements = await RequirementsAsync(
            todo.Select(l => (l.Id, l.ProductId, l.Quantity, Options(l))).ToList(), t);

        // Ingredient names label the stock movements. An ingredient missing from the catalog uses
        // a fallback label.
        var names = (await catalog.GetProductsAsync(current.TenantId,
            requirements.Values.SelectMany(r => r.Keys).Distinct().ToList(), t))
            .ToDictionary(p => p.Id, p => p.NameAr);

        decimal total = 0;
        var now = clock.UtcNow;
        foreach (var line in todo)
        {
            decimal cost = 0;
            // IssueAsync returns the cost of each issue. The sum becomes the line's consumed cost,
            // which a later cancellation uses to post waste.
            foreach (var (ingredient, qty) in requirements[line.Id])
            {
                cost += await stock.IssueAsync(ingredient,
                    names.GetValueOrDefault(ingredient) ?? "مكوّن", order.WarehouseId, clock.Today, qty,
                    tenant.AllowNegativeStock, StockMovementType.Consumption, ConsumptionSource, line.Id,
                    $"{order.Number} · {line.Name}", t);
            }
            line.MarkConsumed(cost, now);
            total += cost;
        }

        // The posting key is a SHA-256 hex digest, cut to 32 characters, of the consumed line ids
        // sorted ordinally. The same set of lines always gives the same key, whatever order they
        // arrive in.
        total = MoneyMath.Round(total);
        if (total > 0)
            await posting.PostAsync(new AutoPostingRequest(
                JournalSource.Pos, order.Id, order.Number, clock.Today, clock.Today,
                $"استهلاك مكونات الطلب {order.Number}", PostingRules.CostOfSales(total, order.Number),
                "fs-consume:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    string.Join(",", todo.Select(l => l.Id.ToString("N")).Order(StringComparer.Ordinal))))).Substring(0, 32),
                BranchId: order.BranchId), t);
    }

    /// <summary>كمية كل خام مطلوبة: وصفة الصنف + مكونات الخيارات، مضروبة في معامل الحجم وكمية السطر.
    /// المكوّن الذي صافي كميته غير موجب لا يُصرف.</summary>
    internal async Task<Dictionary<Guid, Dictionary<Guid, decimal>>> RequirementsAsync(
        IReadOnlyList<(Guid LineId, Guid ProductId, decimal Quantity, IReadOnlyList<Guid> Options)> items, CancellationToken t)
    {
        var recipes = (await fs.ListRecipeLinesAsync(current.TenantId, items.Select(i => i.ProductId).Distinct().ToList(), t))
            .GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        var options = (await fs.ListModifierOptionsAsync(current.TenantId, t)).ToDictionary(o => o.Id);
        // مكونات الخيارات (زيادة أو نقص)
        var optionRecipes = (await fs.ListOptionIngredientsAsync(current.TenantId, t))
            .GroupBy(d => d.OptionId).ToDictionary(g => g.Key, g => g.ToList());

        var result = new Dictionary<Guid, Dictionary<Guid, decimal>>();
        foreach (var item in items)
        {
            // معامل الحجم = حاصل ضرب معاملات الخيارات المختارة
            var factor = item.Options.Select(o => options.TryGetValue(o, out var opt) ? opt.SizeFactor : 1m)
                .Aggregate(1m, (a, b) => a * b);
            var bag = new Dictionary<Guid, decimal>();
            // Recipe quantities are summed per ingredient, so an ingredient listed twice in a
            // recipe adds up.
            foreach (var rl in recipes.GetValueOrDefault(item.ProductId) ?? [])
                bag[rl.IngredientId] = bag.GetValueOrDefault(rl.IngredientId) + rl.Quantity;
            // Option deltas are added to the recipe quantities. A recipe of 0.2 cheese with a "no
            // cheese" delta of -0.2 nets to 0.
            foreach (var oid in item.Options)
                foreach (var rl in optionRecipes.GetValueOrDefault(oid) ?? [])
                    bag[rl.IngredientId] = bag.GetValueOrDefault(rl.IngredientId) + rl.QuantityDelta;
            // Ingredients that net to zero or less are dropped before scaling. After scaling and
            // quantity rounding a tiny amount can round to zero, and the second filter drops those
            // too.
            result[item.LineId] = bag
                .Where(kv => kv.Value > 0)
                .ToDictionary(kv => kv.Key, kv => MoneyMath.RoundQuantity(kv.Value * factor * item.Quantity))
                .Where(kv => kv.Value > 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        return result;
    }

    // ───────── الطاولات ─────────

    public async Task<IReadOnlyList<TableStatusView>> TablesAsync(Guid branchId, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell");
        var tables = await fs.ListTablesAsync(current.TenantId, branchId, ct);
        var orders = await fs.ListActiveOrdersAsync(current.TenantId, branchId, ct);
        // If several open orders share a table, the earliest created one is shown.
        var open = orders.Where(o => o.TableId is not null && o.IsOpen)
            .GroupBy(o => o.TableId!.Value).ToDictionary(g => g.Key, g => g.OrderBy(o => o.CreatedAt).First());

        return tables.Where(x => x.IsActive).OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .Select(x =>
            {
                if (!open.TryGetValue(x.Id, out var o))
                    return new TableStatusView(x.Id, x.Name, x.Area, x.Seats, TableState.Free, null, null, 0, null);
                var lines = o.ActiveLines.ToList();
                // A table is Ready when its order has active lines and all of them are Ready or
                // Served. Otherwise it is Occupied.
                var state = lines.Count > 0 && lines.All(l => l.Status is LineStatus.Ready or LineStatus.Served)
                    ? TableState.Ready : TableState.Occupied;
                return new TableStatusView(x.Id, x.Name, x.Area, x.Seats, state, o.Id, o.Number,
                    MoneyMath.Round(o.LinesTotal - o.DocumentDiscount), o.CreatedAt);
            })
            .ToList();
    }

    /// <summary>
    /// The shift operations delegate to PosService. This class adds no permission check of its own.
    /// </summary>
    public Task<Ralrotix.Application.Operations.ShiftView?> CurrentShiftAsync(CancellationToken ct = default) =>
        pos.GetCurrentAsync(ct);

    public Task<Ralrotix.Application.Operations.ShiftView> OpenShiftAsync(Guid warehouseId, decimal openingFloat,
        CancellationToken ct = default) => pos.OpenAsync(warehouseId, openingFloat, ct);

    /// <summary>
    /// Maps the cashIn flag to the cash movement direction expected by PosService.
    /// </summary>
    public Task<Ralrotix.Application.Operations.CashMovementView> CashMovementAsync(Guid shiftId, bool cashIn,
        decimal amount, string reason, CancellationToken ct = default) =>
        pos.AddCashMovementAsync(shiftId,
            cashIn ? Ralrotix.Domain.Pos.CashMovementDirection.In : Ralrotix.Domain.Pos.CashMovementDirection.Out,
            amount, reason, ct);

    /// <summary>ملخص الدرج: مبيعات الوردية مصنّفة (نقد/شبكة) + مرتجعاتها + حركات الصندوق.
    /// إقفال الوردية يُرجع نفس الملخص — لوحة واحدة قبل الإقفال وبعده.</summary>
    public async Task<FsShiftSummary> ShiftSummaryAsync(Guid shiftId, CancellationToken ct = default)
    {
        var vw = await pos.GetAsync(shiftId, ct);
        return await SummaryAsync(vw, ct);
    }

    public async Task<FsShiftSummary> CloseShiftAsync(Guid shiftId, decimal countedCash, string? notes,
        CancellationToken ct = default)
    {
        var vw = await pos.CloseAsync(shiftId, countedCash, notes, ct);
        return await SummaryAsync(vw, ct);
    }

    /// <summary>
    /// Sales totals come from the shift view. Returns exclude cancelled documents. Cash returns are
    /// summed apart from bank or card returns, and other settlement types appear in neither total.
    /// </summary>
    private async Task<FsShiftSummary> SummaryAsync(Ralrotix.Application.Operations.ShiftView v, CancellationToken ct)
    {
        var returns = (await documents.ListSalesReturnsByShiftAsync(current.TenantId, v.Id, ct))
            .Where(x => x.Status != DocumentStatus.Cancelled).ToList();
        return new FsShiftSummary(v,
            v.Totals.CashSales,
            v.Totals.CardSales,
            returns.Where(x => x.Settlement == SettlementType.Cash).Sum(x => x.GrandTotal),
            returns.Where(x => x.Settlement is SettlementType.Bank or SettlementType.Card)
                .Sum(x => x.GrandTotal),
            await pos.ListCashMovementsAsync(v.Id, ct));
    }

    public async Task<IReadOnlyList<OrderEventView>> HistoryAsync(Guid orderId, CancellationToken ct = default)
    {
        current.DemandAny("fs.orders", "pos.sell", "audit.view");
        // Users are mapped to display names. Events by users no longer listed show an empty name.
        var user = await users.ListAsync(current.TenantId, ct);
        var names = user.ToDictionary(u => u.Id, u => u.DisplayName);
        var events = await fs.ListOrderEventsAsync(current.TenantId, orderId, ct);
        return events.OrderBy(e => e.At)
            .Select(e => new OrderEventView(e.At, ActionText(e.Action), e.Details, names.GetValueOrDefault(e.UserId) ?? ""))
            .ToList();
    }

    /// <summary>
    /// Turns stored event action codes into display text. An unknown code is shown as it is.
    /// </summary>
    private static string ActionText(string a) => a switch
    {
        "created" => "فتح الطلب",
        "item_added" => "إضافة صنف",
        "item_edited" => "تعديل صنف",
        "sent" => "إرسال للتحضير",
        "prep_started" => "بدء التحضير",
        "ready" => "جاهز",
        "served" => "تم التسليم",
        "item_cancelled" => "إلغاء صنف",
        "moved" => "نقل الطاولة",
        "discount" => "خصم",
        "paid" => "دفع",
        "cancelled" => "إلغاء الطلب",
        _ => a,
    };

    /// <summary>حالة الفاتورة الإلكترونية للفاتورة السريعة.</summary>
    public async Task<string> EInvoiceStatusAsync(Guid invoiceId, CancellationToken ct = default)
    {
        current.DemandAny("pos.sell", "sales.view");
        var doc = await documents.GetEInvoiceAsync(current.TenantId,
            Ralrotix.Domain.EInvoicing.EInvoiceKind.SalesInvoice, invoiceId, ct);
        if (doc is null)
        {
            var device = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
            return device is { Status: Ralrotix.Domain.EInvoicing.EInvoiceDeviceStatus.Active }
                ? "بانتظار الإرسال للهيئة (يُرسل تلقائياً عند توفر الاتصال)"
                : "الربط مع الهيئة غير مفعّل";
        }
        // Known statuses map to fixed texts. Any other status shows its enum name.
        return doc.Status switch
        {
            Ralrotix.Domain.EInvoicing.EInvoiceStatus.Pending => "بانتظار الإرسال للهيئة (يُرسل تلقائياً عند توفر الاتصال)",
            Ralrotix.Domain.EInvoicing.EInvoiceStatus.Reported => "مُبلَّغ للهيئة",
            Ralrotix.Domain.EInvoicing.EInvoiceStatus.Cleared => "مُعتمد من الهيئة",
            Ralrotix.Domain.EInvoicing.EInvoiceStatus.AcceptedWithWarnings => "مقبول مع ملاحظات",
            Ralrotix.Domain.EInvoicing.EInvoiceStatus.Rejected => "مرفوض — راجع سجل الفواتير الإلكترونية",
            _ => doc.Status.ToString()
        };
    }

    // ───────── داخلية ─────────

    private async Task<FsOrder> OrderAsync(Guid id, CancellationToken t) =>
        await fs.GetOrderAsync(current.TenantId, id, t) ??
        throw new NotFoundException("fs.order_not_found", "الطلب غير موجود.");

    /// <summary>
    /// Throws a validation error for a branch without food-service settings. ViewAsync reads the
    /// settings directly instead, so viewing never fails on this.
    /// </summary>
    private async Task<FsBranchSettings> SettingsAsync(Guid branchId, CancellationToken t) =>
        await fs.GetBranchSettingsAsync(current.TenantId, branchId, t) ??
        throw new ValidationException("fs.branch_not_setup", "لم يُعدّ هذا الفرع بعد: اختر نشاطه من «الإعدادات ← إعداد الفرع».");

    /// <summary>
    /// The branch warehouse is the active warehouse with the lowest code in ordinal order. Inactive
    /// warehouses are never chosen.
    /// </summary>
    private async Task<Guid> BranchWarehouseAsync(Guid branchId, CancellationToken t)
    {
        var warehouses = await tenants.ListWarehousesAsync(current.TenantId, t);
        return warehouses.Where(w => w.BranchId == branchId && w.IsActive).OrderBy(w => w.Code, StringComparer.Ordinal).FirstOrDefault()?.Id
               ?? throw new ValidationException("fs.branch_warehouse", "لا يوجد مستودع نشط لهذا الفرع.");
    }

    /// <summary>
    /// Searches active orders across all branches for an open order on this table. exceptOrderId
    /// lets a move ignore the order being moved.
    /// </summary>
    private async Task EnsureTableFreeAsync(Guid tableId, Guid? exceptOrderId, CancellationToken t)
    {
        var busy = (await fs.ListActiveOrdersAsync(current.TenantId, null, t))
            .FirstOrDefault(o => o.IsOpen && o.TableId == tableId && o.Id != exceptOrderId);
        if (busy is not null)
            throw new ConflictException("fs.table_busy", $"الطاولة مشغولة بالطلب {busy.Number}.");
    }

    /// <summary>
    /// Web defaults, shared by the serializer and deserializer of the stored option id lists.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the option ids stored on a line. A null or empty value gives an empty list.
    /// </summary>
    private static IReadOnlyList<Guid> Options(FsOrderLine l) =>
        string.IsNullOrEmpty(l.ModifiersJson)
            ? []
            : JsonSerializer.Deserialize<List<Guid>>(l.ModifiersJson, Json) ?? [];

    /// <summary>
    /// Loads the menu item and product, checks availability, validates the chosen options against
    /// the groups linked to the product or its category, and returns the gross unit price together
    /// with the stored option JSON and text.
    /// </summary>
    private async Task<(FsMenuItem Item, Ralrotix.Domain.Catalog.Product Product, decimal UnitPrice, string? ModifiersJson, string? ModifiersText)> PriceItemAsync(
        Guid productId, IReadOnlyList<Guid> optionIds, CancellationToken t, bool checkAvailability = true)
    {
        var item = await fs.GetMenuItemAsync(current.TenantId, productId, t)
                   ?? throw new ValidationException("fs.not_on_menu", "الصنف ليس في المنيو.");
        var product = await catalog.GetProductAsync(current.TenantId, productId, t)
                      ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
        if (checkAvailability && (!item.IsAvailable || !product.IsActive))
            throw new ValidationException("fs.unavailable", $"«{product.NameAr}» غير متوفر حالياً.");

        // مجموعات الخيارات المرتبطة بالصنف أو بفئته
        var allGroups = await fs.ListModifierGroupsAsync(current.TenantId, t);
        var linked = FoodMenuService.EffectiveGroups(productId, product.CategoryId,
            await fs.ListItemModifierGroupsAsync(current.TenantId, t),
            await fs.ListCategoryModifierGroupsAsync(current.TenantId, t),
            allGroups.ToDictionary(g => g.Id, g => g.SortOrder)).ToList();
        var groups = allGroups.Where(g => linked.Contains(g.Id)).ToDictionary(g => g.Id);

        var options = (await fs.ListModifierOptionsAsync(current.TenantId, t)).ToDictionary(o => o.Id);
        var chosen = new List<FsModifierOption>();
        // Duplicate option ids count once. Each option must exist, be active and belong to a group
        // linked to this product.
        foreach (var oid in optionIds.Distinct())
        {
            if (!options.TryGetValue(oid, out var o) || !o.IsActive || !groups.ContainsKey(o.GroupId))
                throw new ValidationException("fs.option_invalid", $"خيار غير متاح للصنف «{product.NameAr}».");
            chosen.Add(o);
        }
        // Min and max choices are checked group by group in linked order, so the first group that
        // fails is the one reported.
        foreach (var g in linked.Select(id => groups.GetValueOrDefault(id)).OfType<FsModifierGroup>())   // بترتيب المجموعات — لا عشوائي
        {
            var count = chosen.Count(o => o.GroupId == g.Id);
            if (count < g.MinSelect)
                throw new ValidationException("fs.option_required", $"«{product.NameAr}»: اختر {g.Name}.");
            if (count > g.MaxSelect)
                throw new ValidationException("fs.option_max", $"«{product.NameAr}»: {g.Name} — حتى {g.MaxSelect} اختيار.");
        }

        // أسعار المنيو شاملة الضريبة دائماً
        if (!product.PriceIncludesTax)
            throw new ValidationException("fs.price_gross",
                $"«{product.NameAr}»: أسعار المنيو شاملة الضريبة؛ فعّل «السعر شامل الضريبة» في بطاقة الصنف.");

        // الخيارات بترتيب مجموعاتها ثم ترتيبها؛ السعر = سعر الصنف + فروق الخيارات
        var chosenTop = chosen.OrderBy(o => linked.IndexOf(o.GroupId)).ThenBy(o => o.SortOrder).ToList();
        // A base price of 20 with option deltas +3 and -1 gives 22. A negative total is rejected.
        var unitPrice = product.SalePrice + chosenTop.Sum(o => o.PriceDelta);
        if (unitPrice < 0)
            throw new ValidationException("fs.option_price_negative", $"«{product.NameAr}»: خصم الخيارات أكبر من سعر الصنف.");

        // Both stay null when no option is chosen, which is what Options and the ticket text
        // expect.
        var json = chosenTop.Count == 0 ? null : JsonSerializer.Serialize(chosenTop.Select(o => o.Id).ToList(), Json);
        var text = chosenTop.Count == 0 ? null : string.Join("، ", chosenTop.Select(o => o.Name));
        return (item, product, unitPrice, json, text);
    }

    /// <summary>
    /// Adds an event record with the current user and time. It is saved with the caller's
    /// SaveChangesAsync.
    /// </summary>
    private void Event(FsOrder order, string action, string? details) =>
        fs.Add(new FsOrderEvent(current.TenantId, order.Id, action, details, current.UserId, clock.UtcNow));

    /// <summary>
    /// Builds the order view: station and table names, invoice numbers taken from recorded
    /// payments, line views, totals and the order's stage.
    /// </summary>
    private async Task<OrderView> ViewAsync(FsOrder o, CancellationToken t)
    {
        var stations = (await fs.ListStationsAsync(current.TenantId, t)).ToDictionary(s => s.Id, s => s.Name);
        var tableName = o.TableId is { } tid ? (await fs.GetTableAsync(current.TenantId, tid, t))?.Name : null;
        var payments = await fs.ListOrderPaymentsAsync(current.TenantId, o.Id, null, t);
        var invoiceNumbers = new List<string>();
        foreach (var invoiceId in payments.Select(p => p.InvoiceId).Distinct())
        {
            var inv = await documents.GetSalesAsync(current.TenantId, invoiceId, t);
            if (inv is not null) invoiceNumbers.Add(inv.Number);
        }

        // A cancelled line shows zero amount but keeps its quantity and cancel reason.
        var lines = o.Lines.OrderBy(l => l.LineNo).Select(l => new OrderLineView(l.Id, l.LineNo, l.ProductId, l.Name,
            l.Quantity, l.UnitPrice, l.Discount,
            l.Status == LineStatus.Cancelled ? 0 : l.Amount,
            l.ModifiersText, l.Notes, Options(l), l.Status, l.StationId is { } sid ? stations.GetValueOrDefault(sid) : null,
            l.InvoicedQuantity, l.UninvoicedQuantity, l.Wasted, l.CancelReason)).ToList();

        var active = o.ActiveLines.ToList();
        // The invoiced part of each line is its amount times invoiced over total quantity. An
        // amount of 30 on quantity 3 with 1 invoiced gives 10, and a zero quantity counts as 0.
        var invoicedNet = MoneyMath.Round(active.Sum(l => l.Quantity == 0 ? 0 : l.Amount * l.InvoicedQuantity / l.Quantity));
        var docTotal = MoneyMath.Round(o.LinesTotal - o.DocumentDiscount);
        // For an open order the stage is Ready when all active lines are Ready or Served, Sent
        // when any line was sent, and Open otherwise.
        var stage = o.Status switch
        {
            OrderStatus.Closed => OrderStage.Paid,
            OrderStatus.Cancelled => OrderStage.Cancelled,
            _ => active.Count > 0 && active.All(l => l.Status is LineStatus.Ready or LineStatus.Served)
                ? OrderStage.Ready
                : active.Any(l => l.IsSent) ? OrderStage.Sent : OrderStage.Open
        };

        // Settings may be missing here. Pay timing then falls back to OnOrder instead of throwing.
        var settings = await fs.GetBranchSettingsAsync(current.TenantId, o.BranchId, t);
        // The paid amount is the invoiced net minus the discount already invoiced, capped at the
        // order total. The remaining amount is the rest, never below zero.
        return new OrderView(o.Id, o.Number, o.BranchId, o.WarehouseId, o.ServiceType, o.TableId, tableName,
            o.PickupNumber, o.Status, stage, lines, o.LinesTotal, o.DocumentDiscount, docTotal,
            Math.Min(docTotal, MoneyMath.Round(invoicedNet - o.DiscountInvoiced)),
            Math.Max(0, MoneyMath.Round(docTotal - (invoicedNet - o.DiscountInvoiced))),
            settings?.PayTimingFor(o.ServiceType) ?? PayTiming.OnOrder,
            o.CustomerName, o.CustomerPhone, o.DeliveryAddress, o.Notes, o.CreatedAt, invoiceNumbers);
    }

    /// <summary>
    /// Formats a quantity with up to four decimals in invariant culture, so 1.5000 prints as 1.5
    /// and 2 prints as 2.
    /// </summary>
    private static string Fmt(decimal q) => q.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
