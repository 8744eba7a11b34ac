/*
 * Runs a vehicle repair workflow inside one tenant. Customers and their vehicles are registered,
 * and each visit opens a work order. The estimate is saved as a linked quotation, and the
 * customer's approval is pinned to a SHA-256 fingerprint of that quotation. Parts move between a
 * chosen warehouse and a work-in-progress warehouse through stock transfers. One sales invoice is
 * posted from the approved quotation, and receipt vouchers reduce what is left to pay. Each
 * mutating method demands a permission, loads the order, checks its state against the quotation
 * and issued parts, delegates posting to the quotation, stock, sales or voucher service, then
 * writes an audit entry and saves. EnsureSetupAsync must run before parts can move or an order can
 * be invoiced.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;
using Ralrotix.Domain.Workshop;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Ralrotix.Application.Workshop;
// ---------------------------------------------------------------- the service

/// <summary>الورشة: سيارة ← أمر شغل ← عرض سعر معتمد ← صرف/إرجاع قطع ← فاتورة واحدة ← سداد،
/// مع تاريخ كامل لكل سيارة.
///
/// <para>الأساس هو المحرك الموجود نفسه لا نسخة منه:</para>
/// <list type="bullet">
/// <item>عرض السعر = <see cref="QuotationService"/>.</item>
/// <item>صرف/إرجاع القطع = <see cref="StockDocumentsService"/>.</item>
/// <item>الفاتورة واحدة = <see cref="SalesService"/> المعتادة: فاتورة ضريبية إن وُجد الرقم الضريبي.</item>
/// <item>السداد = <see cref="VoucherService"/>: سند قبض لكل دفعة.</item>
/// </list></summary>
public sealed class WorkshopService
{
    /// <summary>مستودع القطع قيد الإصلاح (مُنشأ داخل المستأجر).
    /// الصرف ينقل من المستودع المختار إليه، والإرجاع منه إلى المستودع المختار.</summary>
    public const string WipWarehouseCode = "WS-WIP";
    /// <summary>صنف الخدمة «أجور عمل» (من غير مخزون).</summary>
    public const string LaborProductCode = "LAB";

    /// <summary>
    /// Repositories are used for tenant-scoped reads and adds; the injected services do the actual
    /// posting of quotations, transfers, invoices and vouchers.
    /// </summary>
    private readonly IWorkshopRepository _workshop;
    private readonly IPartyRepository _parties;
    private readonly IDocumentRepository _documents;
    private readonly IInventoryRepository _inventory;
    private readonly ITenantRepository _tenants;
    private readonly ICatalogRepository _catalog;
    private readonly ITaxCodeRepository _taxCodes;
    private readonly PartyService _partyService;
    private readonly QuotationService _quotations;
    private readonly StockDocumentsService _stockDocuments;
    private readonly SalesService _sales;
    private readonly VoucherService _vouchers;
    private readonly DocumentNumbering _numbering;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public WorkshopService(
        IWorkshopRepository workshop, IPartyRepository parties, IDocumentRepository documents,
        IInventoryRepository inventory, ITenantRepository tenants, ICatalogRepository catalog,
        ITaxCodeRepository taxCodes, PartyService partyService, QuotationService quotations,
        StockDocumentsService stockDocuments, SalesService sales, VoucherService vouchers,
        DocumentNumbering numbering, IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
    {
        _workshop = workshop; _parties = parties; _documents = documents;
        _inventory = inventory; _tenants = tenants; _catalog = catalog;
        _taxCodes = taxCodes; _partyService = partyService; _quotations = quotations;
        _stockDocuments = stockDocuments; _sales = sales; _vouchers = vouchers;
        _numbering = numbering; _uow = uow; _audit = audit; _current = current; _clock = clock;
    }

    /// <summary>
    /// Turns a status into the Arabic label shown in lists, history and the detail view; an unknown
    /// value falls back to the enum name.
    /// </summary>
    public static string StatusText(WorkOrderStatus s) => s switch
    {
        WorkOrderStatus.Open => "مفتوح — بانتظار عرض السعر",
        WorkOrderStatus.Quoted => "بانتظار موافقة العميل",
        WorkOrderStatus.Approved => "معتمد من العميل",
        WorkOrderStatus.InProgress => "قيد العمل",
        WorkOrderStatus.Completed => "جاهز للتسليم",
        WorkOrderStatus.Invoiced => "مفوتر — بانتظار السداد",
        WorkOrderStatus.Closed => "مغلق (مسدد)",
        WorkOrderStatus.Cancelled => "ملغى",
        _ => s.ToString()
    };

    /// <summary>
    /// Gives the Arabic label for how approval was given, falling back to the enum name for an
    /// unlisted value.
    /// </summary>
    public static string MethodText(ApprovalMethod m) => m switch
    {
        ApprovalMethod.InPerson => "حضورياً",
        ApprovalMethod.Phone => "هاتفياً",
        ApprovalMethod.WhatsApp => "واتساب",
        ApprovalMethod.Signature => "توقيع على العرض",
        _ => m.ToString()
    };

    // ------------------------------------------------------------------ setup

    /// <summary>تجهيز الورشة داخل المستأجر: مستودع قطع قيد الإصلاح + صنف أجور عمل.
    /// يُنادى من الشاشة قبل أول أمر شغل.</summary>
    public Task<WorkshopSetupView> EnsureSetupAsync(CancellationToken ct = default)
    {
        // Only the view permission is demanded, so the first user to open the screen can cause the
        // warehouse and labor product to be created.
        _current.Demand("workshop.view");
        // The lambda's parameter t is the cancellation token, and it is passed to every repository
        // and service call inside the transaction.
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var warehouses = await _tenants.ListWarehousesAsync(_current.TenantId, t);
            // Lookup is by fixed code, so a repeat call finds the existing warehouse and creates
            // nothing.
            var wip = warehouses.FirstOrDefault(w => w.Code == WipWarehouseCode);
            var changed = false;
            if (wip is null)
            {
                var branches = await _tenants.ListBranchesAsync(_current.TenantId, t);
                // Sorting by IsMain descending picks the main branch when there is one, otherwise
                // the first listed; First throws if the tenant has no branches at all.
                var branch = branches.OrderByDescending(b => b.IsMain).First();
                wip = new Warehouse(_current.TenantId, branch.Id, WipWarehouseCode,
                    "قطع قيد الإصلاح (الورشة)", "Workshop WIP parts");
                _tenants.Add(wip);
                changed = true;
            }
            var products = await _catalog.ListProductsAsync(_current.TenantId, t);
            var labor = products.FirstOrDefault(p => p.Code == LaborProductCode);
            if (labor is null)
            {
                var units = await _catalog.ListUnitsAsync(_current.TenantId, t);
                // Prefers the unit with code E48 and otherwise takes the first unit; First throws
                // when the tenant has no units.
                var unit = units.FirstOrDefault(u => u.Code == "E48") ?? units.First();  // بند مقطوع
                var taxes = await _taxCodes.ListAsync(_current.TenantId, t);
                // The labor product cannot be built without the S15 tax code, so its absence
                // aborts the whole setup, including a warehouse created just above.
                var standard = taxes.FirstOrDefault(x => x.Code == "S15")
                    ?? throw new ValidationException("workshop.tax", "رمز ضريبة القيمة المضافة 15% غير موجود.");
                // Created as a service-type product, so it carries no stock and the estimate
                // line's description states the actual work.
                labor = new Product(_current.TenantId, LaborProductCode, ProductType.Service, _clock.UtcNow);
                labor.Update("أجور عمل", "Labor", null, unit.Id, 0m, null, false, standard.Id, null,
                    "أجور أعمال الورشة (يُكتب وصف العمل في السطر)");
                _catalog.Add(labor);
                changed = true;
            }
            // Audit and save happen only when something was created, so a repeated call only
            // reads.
            if (changed)
            {
                await _audit.WriteAsync(_current.TenantId, _current.UserId, "workshop.setup",
                    "warehouse", wip.Id, new { Warehouse = wip.Code, Labor = labor.Code }, t);
                await _uow.SaveChangesAsync(t);
            }
            // The warehouse list was read before any insert and the WIP code is filtered out
            // anyway, so the picker offers only active ordinary warehouses, sorted by code.
            return new WorkshopSetupView(wip.Id, labor.Id,
                warehouses.Where(w => w.IsActive && w.Code != WipWarehouseCode)
                          .OrderBy(w => w.Code).Select(w => (w.Id, w.NameAr)).ToList());
        }, ct);
    }

    /// <summary>
    /// Every parts move and invoice goes through this lookup, and the error tells the user to open
    /// the work-order screen once so EnsureSetupAsync runs.
    /// </summary>
    private async Task<Warehouse> WipAsync(CancellationToken ct)
        => (await _tenants.ListWarehousesAsync(_current.TenantId, ct)).FirstOrDefault(w => w.Code == WipWarehouseCode)
            ?? throw new ValidationException("workshop.setup", "لم تُجهَّز الورشة بعد. افتح شاشة أوامر الشغل مرة واحدة.");

    // ------------------------------------------------------------ customers

    /// <summary>تسجيل عميل جديد من الورشة باقتراح كود.</summary>
    public async Task<Guid> RegisterCustomerAsync(QuickCustomerInput input, CancellationToken ct = default)
    {
        // The customer code is suggested by PartyService, and the record is saved through it
        // instead of being written directly.
        _current.Demand("workshop.manage");
        var code = await _partyService.SuggestCodeAsync(PartyKind.Customer, ct);
        // Blank VAT number and phone become null and others are trimmed; a null VAT number later
        // makes InvoiceAsync issue a simplified invoice.
        return await _partyService.SaveAsync(PartyKind.Customer, null,
            new PartyInput(code, input.Name, null,
                string.IsNullOrWhiteSpace(input.VatNumber) ? null : input.VatNumber.Trim(),
                null, string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone.Trim(), null,
                new Setup.AddressInput(null, null, null, null, null, null), 0, null, null), ct);
    }

    // ------------------------------------------------------------- vehicles

    /// <summary>إضافة سيارة أو تعديل بياناتها. الهوية: لوحة فريدة للمستأجر.</summary>
    public Task<Guid> SaveVehicleAsync(Guid? id, VehicleInput input, CancellationToken ct = default)
    {
        // The customer must exist in the tenant before a vehicle can be created for them or
        // reassigned to them.
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            if (await _parties.GetCustomerAsync(_current.TenantId, input.CustomerId, t) is null)
                throw new ValidationException("vehicle.customer", "العميل غير موجود.");
            Vehicle v;
            // With an id, the vehicle is loaded or NotFound is thrown; without one, a new vehicle
            // is added to the repository before the uniqueness checks run.
            if (id is { } vid)
            {
                v = await _workshop.GetVehicleAsync(_current.TenantId, vid, t)
                    ?? throw new NotFoundException("vehicle.not_found", "السيارة غير موجودة.");
            }
            else
            {
                v = new Vehicle(_current.TenantId, input.CustomerId, _clock.UtcNow);
                _workshop.Add(v);
            }
            // Update runs before the duplicate checks, so PlateKey and Vin below reflect the new
            // input rather than the stored values.
            v.Update(input.CustomerId, input.PlateNumber, input.Vin, input.Make, input.Model,
                input.Year, input.Color, input.Odometer, input.Notes, _clock.UtcNow);
            // Comparing ids lets the vehicle being edited or just added match itself; only a
            // different vehicle with the same plate key is a conflict.
            var samePlate = await _workshop.FindVehicleByPlateAsync(_current.TenantId, v.PlateKey, t);
            if (samePlate is not null && samePlate.Id != v.Id)
                throw new ConflictException("vehicle.plate_exists", $"اللوحة {v.PlateNumber} مسجلة لسيارة أخرى.");
            // The VIN check runs only when the vehicle has a VIN, so any number of vehicles may
            // have none.
            if (v.Vin is { } vin && await _workshop.FindVehicleByVinAsync(_current.TenantId, vin, t) is { } sameVin
                && sameVin.Id != v.Id)
                throw new ConflictException("vehicle.vin_exists", "رقم الهيكل مسجل لسيارة أخرى.");
            // The audit action is create or update depending on whether an id was supplied.
            await _audit.WriteAsync(_current.TenantId, _current.UserId,
                id is null ? "vehicle.create" : "vehicle.update", "vehicle", v.Id,
                new { v.PlateNumber, v.Make, v.Model, v.CustomerId }, t);
            await _uow.SaveChangesAsync(t);
            return v.Id;
        }, ct);
    }

    /// <summary>قائمة السيارات مع العميل وعدد الزيارات وآخرها (بحث باللوحة أو رقم الهيكل
    /// أو الصنع أو الطراز أو اسم العميل أو هاتفه).</summary>
    public async Task<IReadOnlyList<VehicleView>> ListVehiclesAsync(
        string? search = null, Guid? customerId = null, CancellationToken ct = default)
    {
        // Loads all vehicles, customers and work orders of the tenant and filters in memory.
        _current.Demand("workshop.view");
        var all = await _workshop.ListVehiclesAsync(_current.TenantId, ct);
        var customers = (await _parties.ListCustomersAsync(_current.TenantId, ct))
            .ToDictionary(c => c.Id);
        var orders = await _workshop.ListWorkOrdersAsync(_current.TenantId, null, ct);
        // Cancelled orders are excluded from visits; each vehicle gets a count and its latest
        // ReceivedDate.
        var visits = orders.Where(o => o.Status != WorkOrderStatus.Cancelled)
            .GroupBy(o => o.VehicleId)
            .ToDictionary(g => g.Key, g => (Count: g.Count(), Last: g.Max(o => o.ReceivedDate)));

        IEnumerable<Vehicle> q = all;
        // The customer filter applies before the text search, so both narrow the result together.
        if (customerId is { } cid) q = q.Where(v => v.CustomerId == cid);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // The plate branch compares the normalized search text with PlateKey ordinally, while
            // VIN, make, model and customer name match case-insensitively and phone matches the
            // raw trimmed text ordinally.
            var plate = Vehicle.NormalizePlate(s);
            q = q.Where(v => v.PlateKey.Contains(plate, StringComparison.Ordinal)
                || (v.Vin?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)
                || v.Make.Contains(s, StringComparison.OrdinalIgnoreCase)
                || v.Model.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (customers.TryGetValue(v.CustomerId, out var c)
                    && (c.NameAr.Contains(s, StringComparison.OrdinalIgnoreCase)
                        || (c.Phone?.Contains(s, StringComparison.Ordinal) ?? false))));
        }
        // Sorted by PlateKey ordinally; a vehicle with no visits gets (0, null), and a missing
        // customer yields null so the view shows a dash.
        return q.OrderBy(v => v.PlateKey, StringComparer.Ordinal)
            .Select(v => ToView(v, customers.GetValueOrDefault(v.CustomerId),
                visits.TryGetValue(v.Id, out var x) ? (x.Count, x.Last) : (0, null)))
            .ToList();
    }

    /// <summary>
    /// A missing customer shows "—" as the name and a null phone.
    /// </summary>
    private static VehicleView ToView(Vehicle v, Customer? c, (int Count, DateOnly? Last) visits) =>
        new(v.Id, v.CustomerId, c?.NameAr ?? "—", c?.Phone, v.PlateNumber, v.Vin, v.Make, v.Model,
            v.Year, v.Color, v.LastOdometer, v.Notes, v.IsActive, visits.Count, visits.Last);

    /// <summary>
    /// Single-vehicle version of the visit figures in ListVehiclesAsync, with the same exclusion of
    /// cancelled orders.
    /// </summary>
    private async Task<VehicleView> VehicleViewAsync(Vehicle v, CancellationToken ct)
    {
        var c = await _parties.GetCustomerAsync(_current.TenantId, v.CustomerId, ct);
        var visits = (await _workshop.ListWorkOrdersAsync(_current.TenantId, v.Id, ct))
            .Where(o => o.Status != WorkOrderStatus.Cancelled).ToList();
        // The count check avoids calling Max on an empty list, which would throw; no visits gives
        // a null last date.
        return ToView(v, c, (visits.Count, visits.Count == 0 ? null : visits.Max(o => o.ReceivedDate)));
    }

    /// <summary>تاريخ السيارة الكامل: كل الزيارات مع الشكوى والتشخيص والقطع والتسعير والسداد.</summary>
    public async Task<VehicleHistory> GetHistoryAsync(Guid vehicleId, CancellationToken ct = default)
    {
        // Unlike the visit count, history includes cancelled orders, each shown with its status
        // label.
        _current.Demand("workshop.view");
        var v = await _workshop.GetVehicleAsync(_current.TenantId, vehicleId, ct)
            ?? throw new NotFoundException("vehicle.not_found", "السيارة غير موجودة.");
        var orders = await _workshop.ListWorkOrdersAsync(_current.TenantId, vehicleId, ct);
        var visits = new List<VehicleHistoryEntry>();
        // Newest first by the ReceivedAt timestamp, whereas the lists order by ReceivedDate.
        foreach (var o in orders.OrderByDescending(o => o.ReceivedAt))
        {
            // Starts empty, so an order without a quotation, or whose quotation is not found,
            // lists no work or parts.
            IReadOnlyList<QuotationLine> lines = Array.Empty<QuotationLine>();
            if (o.QuotationId is { } qid && await _documents.GetQuotationAsync(_current.TenantId, qid, ct) is { } q)
                lines = q.Lines;
            // Non-stock lines become work descriptions and stock lines become "description ×
            // quantity" with up to two decimals, so 2.5 prints as 2.5 and 3.00 as 3; the amount is
            // the invoice total once invoiced, else the approved total, else 0.
            visits.Add(new VehicleHistoryEntry(o.Id, o.Number, o.ReceivedDate, o.OdometerIn, o.Status,
                StatusText(o.Status), o.Complaint, o.Diagnosis, o.Technician,
                lines.Where(l => !l.IsStock).Select(l => l.Description).ToList(),
                lines.Where(l => l.IsStock).Select(l => $"{l.Description} × {l.Quantity.ToString("0.##", CultureInfo.InvariantCulture)}").ToList(),
                o.InvoiceId is { } ? o.InvoiceTotal : o.ApprovedTotal ?? 0m, o.InvoiceNumber));
        }
        // Only Closed orders count toward spending, so an invoiced order that still owes money is
        // not included.
        var spent = orders.Where(o => o.Status == WorkOrderStatus.Closed).Sum(o => o.InvoiceTotal);
        return new VehicleHistory(await VehicleViewAsync(v, ct), visits, spent);
    }

    // ----------------------------------------------------------- work order

    /// <summary>فتح أمر شغل — مرة واحدة من المكتب، بلا تسعير بعد.</summary>
    public Task<DocumentPostResult> OpenAsync(OpenWorkOrderRequest r, CancellationToken ct = default)
    {
        // Requires the manage permission; everything below runs in one transaction.
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // A repeated idempotency key returns the order it already created, with AlreadyExisted
            // set and a zero total.
            if (await _workshop.FindWorkOrderByKeyAsync(_current.TenantId, r.IdempotencyKey, t) is { } dup)
                return new DocumentPostResult(dup.Id, dup.Number, 0m, AlreadyExisted: true);
            var v = await _workshop.GetVehicleAsync(_current.TenantId, r.VehicleId, t)
                ?? throw new NotFoundException("vehicle.not_found", "السيارة غير موجودة.");
            // A vehicle may have only one active order: any status other than Invoiced, Closed or
            // Cancelled blocks a new one, so an invoiced order still awaiting payment does not.
            if ((await _workshop.ListWorkOrdersAsync(_current.TenantId, v.Id, t))
                .FirstOrDefault(o => o.Status is not (WorkOrderStatus.Invoiced or WorkOrderStatus.Closed or WorkOrderStatus.Cancelled)) is { } open)
                throw new ConflictException("workorder.vehicle_open",
                    $"للسيارة أمر شغل مفتوح {open.Number}. أكمله أو ألغه أولاً.");
            // The order number comes from the WO series, using the request date.
            var number = await _numbering.NextAsync(_current.TenantId, "WO", r.Date, t);
            var wo = WorkOrder.Open(_current.TenantId, number, v, _clock.UtcNow, r.Date, r.Odometer,
                r.Complaint, r.Technician, r.PromisedDate, r.Notes, r.IdempotencyKey,
                _current.UserId, _clock.UtcNow);
            _workshop.Add(wo);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.open", "work_order", wo.Id,
                new { number, v.PlateNumber, r.Odometer }, t);
            // Order, audit entry and number allocation are saved together in the transaction.
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(wo.Id, number, 0m, false);
        }, ct);
    }

    /// <summary>تعديل الشكوى والتشخيص والفني والموعد والملاحظات.</summary>
    public async Task UpdateDetailsAsync(Guid id, WorkOrderDetailsInput input, CancellationToken ct = default)
    {
        // Unlike most mutating methods here, this one is not wrapped in ExecuteInTransactionAsync;
        // whether the order's state allows the edit is decided inside UpdateDetails.
        _current.Demand("workshop.manage");
        var wo = await OrderAsync(id, ct);
        wo.UpdateDetails(input.Complaint, input.Diagnosis, input.Technician, input.PromisedDate, input.Notes);
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.update",
            "work_order", wo.Id, new { wo.Number }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Tenant-scoped lookup shared by every work-order operation; a missing order throws NotFound.
    /// </summary>
    private async Task<WorkOrder> OrderAsync(Guid id, CancellationToken ct)
        => await _workshop.GetWorkOrderAsync(_current.TenantId, id, ct)
            ?? throw new NotFoundException("workorder.not_found", "أمر الشغل غير موجود.");

    /// <summary>حفظ التسعيرة (بند الأجور والقطع) كعرض سعر مرتبط بأمر الشغل — يُستخدم الآن وبعد تقدّم
    /// الشغل (زيادة/تخفيض). الهوية تعيد استخدام نفس العرض.</summary>
    public Task<DocumentPostResult> SaveEstimateAsync(Guid id, EstimateRequest r, CancellationToken ct = default)
    {
        // Used both for the first estimate and for later revisions of the same order.
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var wo = await OrderAsync(id, t);
            // Cancelled, invoiced and closed orders are refused, with a message that depends on
            // whether the order was cancelled.
            if (wo.IsFinal)
                throw new ConflictException("workorder.final", wo.Status == WorkOrderStatus.Cancelled
                    ? "أمر الشغل ملغى." : "أمر الشغل مفوتر ولا يُعدّل عرضه. "
                    + "التصحيح بإشعار دائن/مدين أو مرتجع من شاشة المبيعات.");
            // لا يُسعَّر بأقل مما صُرف من القطع لأمر الشغل.
            var productsById = (await _catalog.GetProductsAsync(
                _current.TenantId, r.Lines.Select(l => l.ProductId).Distinct().ToList(), t))
                .ToDictionary(p => p.Id);
            // A revised estimate may not quote less of a part than is already issued: with 4
            // issued, quoting 3 fails and quoting 4 or more passes; a part issued but missing from
            // the estimate counts as quoted 0 and fails.
            foreach (var (productId, issued) in wo.IssuedByProduct())
            {
                if (issued <= 0) continue;
                var quoted = r.Lines.Where(l => l.ProductId == productId).Sum(l => l.Quantity);
                if (quoted < issued)
                {
                    var name = productsById.TryGetValue(productId, out var p) ? p.NameAr : "قطعة";
                    throw new ValidationException("workorder.quote_below_issued",
                        $"«{name}»: الكمية في العرض ({quoted:0.##}) أقل من المصروف لأمر الشغل ({issued:0.##}). أرجع الزائد للمستودع أولاً.");
                }
            }
            // Customer comes from the order, notes default to the order number, and a key built
            // from the work order id is passed, so every estimate for this order carries the same
            // key.
            var request = new QuotationRequest(r.Date, r.ValidUntil, wo.CustomerId, null,
                r.Lines.Select(l => new DocumentLineRequest(l.ProductId, l.Quantity, l.UnitPrice, l.Discount, l.Description)).ToList(),
                $"wo-quote:{wo.Id}", r.DocumentDiscount, r.Notes ?? $"أمر الشغل {wo.Number}");
            Quotation? existing = null;
            if (wo.QuotationId is { } existingId
                && await _documents.GetQuotationAsync(_current.TenantId, existingId, t) is { } x)
                existing = x;
            // A quotation cancelled or invoiced elsewhere blocks editing here.
            if (existing is not null && !existing.IsOpen)
                throw new ConflictException("workorder.quotation_closed",
                    $"عرض السعر {existing.Number} {(existing.IsCancelled ? "ملغى" : "حُوّل إلى فاتورة")} من خارج الورشة، فلا يُعدّل.");
            // Passing the current QuotationId, null on the first save, makes QuotationService
            // create the quotation once and then update that same one.
            var saved = await _quotations.SaveAsync(wo.QuotationId, request, t);
            // Reloaded so the fingerprint is computed from the stored lines and totals, not from
            // the request.
            var q = await _documents.GetQuotationAsync(_current.TenantId, saved.Id, t)
                ?? throw new NotFoundException("quotation.not_found", "عرض السعر غير موجود.");
            // The audit's Invalidated flag compares IsApproved before and after QuoteSaved,
            // recording when a changed estimate drops an earlier approval.
            var wasApproved = wo.IsApproved;
            wo.QuoteSaved(q.Id, q.Number, Fingerprint(q));
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.estimate", "work_order", wo.Id,
                new { WorkOrder = wo.Number, Quotation = q.Number, q.GrandTotal, Invalidated = wasApproved && !wo.IsApproved }, t);
            await _uow.SaveChangesAsync(t);
            // Returns the quotation's id, number and grand total, passing on whether SaveAsync
            // found it already existing.
            return new DocumentPostResult(q.Id, q.Number, q.GrandTotal, saved.AlreadyExisted);
        }, ct);
    }

    /// <summary>تسجيل موافقة العميل — مُلزمة قبل الصرف والفوترة. تُقفل التسعيرة: أي تعديل
    /// لاحق يُلغيها وتعاد الموافقة عليها.</summary>
    public Task ApproveAsync(Guid id, CustomerApproval approval, CancellationToken ct = default)
    {
        // Needs an existing, still open quotation; approving stores its grand total and current
        // fingerprint.
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var wo = await OrderAsync(id, t);
            var q = await QuotationAsync(wo, t);
            if (!q.IsOpen)
                throw new ConflictException("workorder.quotation_closed", "عرض السعر ملغى أو محوّل إلى فاتورة.");
            // The stored fingerprint is what IssuePartsAsync, InvoiceAsync and GetAsync later
            // compare to detect edits made after approval.
            wo.Approve(approval.ApprovedByName, approval.Method, approval.Note, q.GrandTotal,
                Fingerprint(q), _current.UserId, _clock.UtcNow);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.approve", "work_order", wo.Id,
                new { WorkOrder = wo.Number, Quotation = q.Number, q.GrandTotal, approval.ApprovedByName, Method = approval.Method.ToString() }, t);
            await _uow.SaveChangesAsync(t);
            // The lambda returns a value only to give the transaction helper a result type;
            // callers see a plain Task.
            return true;
        }, ct);
    }

    /// <summary>
    /// Throws "prepare the estimate first" when the order has no quotation id or the quotation
    /// cannot be loaded.
    /// </summary>
    private async Task<Quotation> QuotationAsync(WorkOrder wo, CancellationToken ct)
        => wo.QuotationId is { } qid && await _documents.GetQuotationAsync(_current.TenantId, qid, ct) is { } q
            ? q : throw new ValidationException("workorder.no_quote", "أعدّ عرض السعر أولاً.");

    /// <summary>صرف قطع من المستودع إلى مستودع الورشة — بعد موافقة العميل على العرض الحالي.</summary>
    public Task<DocumentPostResult> IssuePartsAsync(Guid id, PartsMoveRequest r, CancellationToken ct = default)
        => MovePartsAsync(id, r, issue: true, ct);

    /// <summary>إرجاع قطع من الورشة إلى المستودع المختار — بالمصروف فقط.</summary>
    public Task<DocumentPostResult> ReturnPartsAsync(Guid id, PartsMoveRequest r, CancellationToken ct = default)
        => MovePartsAsync(id, r, issue: false, ct);

    /// <summary>
    /// Issue and return share this path; only the direction and the quantity checks differ.
    /// </summary>
    private Task<DocumentPostResult> MovePartsAsync(Guid id, PartsMoveRequest r, bool issue, CancellationToken ct)
    {
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var wo = await OrderAsync(id, t);
            // The order is loaded first, so an unknown order fails even on a retry; a known
            // transfer key then returns the earlier transfer with its total value.
            if (await _inventory.FindTransferByKeyAsync(_current.TenantId, r.IdempotencyKey, t) is { } dup)
                return new DocumentPostResult(dup.Id, dup.Number, dup.TotalValue, true);
            // Zero lines are dropped and lines for the same product are summed: A 2, A 1 and B 0
            // become A 3.
            var lines = r.Lines.Where(l => l.Quantity != 0)
                .GroupBy(l => l.ProductId).Select(g => new PartQuantity(g.Key, g.Sum(l => l.Quantity))).ToList();
            if (lines.Count == 0)
                throw new ValidationException("workorder.no_parts", "حدد كمية قطعة واحدة على الأقل.");
            // Negatives are checked after merging, so A 2 with A -1 passes as A 1, while A 2 with
            // A -3 fails as -1.
            if (lines.Any(l => l.Quantity < 0))
                throw new ValidationException("workorder.qty", "الكميات تكون موجبة.");
            var wip = await WipAsync(t);
            // The source or destination must be an ordinary warehouse; moving WIP to itself is
            // refused.
            if (r.WarehouseId == wip.Id)
                throw new ValidationException("workorder.warehouse", "اختر مستودع القطع (وليس مستودع قيد الإصلاح).");
            var q = await QuotationAsync(wo, t);
            // The allowed quantity per product sums only the stock lines of the current quotation.
            var quoted = q.Lines.Where(l => l.IsStock).GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            foreach (var l in lines)
            {
                // Net quantity already issued to this order for the product, used as the ceiling
                // for returns.
                var already = wo.IssuedQuantity(l.ProductId);
                if (issue)
                {
                    // Issuing needs an approval whose fingerprint still matches the quotation, so
                    // editing the estimate after approval blocks issues until it is approved
                    // again.
                    if (!wo.IsApproved || wo.ApprovedFingerprint != Fingerprint(q))
                        throw new ValidationException("workorder.not_approved",
                            "لا تُصرف قطع قبل موافقة العميل على عرض السعر الحالي.");
                    if (!quoted.TryGetValue(l.ProductId, out var allowed))
                        throw new ValidationException("workorder.part_not_quoted",
                            "القطعة غير موجودة في عرض السعر المعتمد.");
                    // The cap is cumulative: approved 4, issued 3, request 2 gives 5 and fails;
                    // request 1 passes.
                    if (already + l.Quantity > allowed)
                        throw new ValidationException("workorder.over_issue",
                            $"لا يُصرف أكثر من الكمية المعتمدة ({allowed:0.##})؛ المصروف حتى الآن {already:0.##}. أضف الزيادة للعرض واحصل على موافقة.");
                }
                else if (l.Quantity > already)
                    throw new ValidationException("workorder.return_qty",
                        $"كمية الإرجاع أكبر من المصروف ({already:0.##}).");
            }
            // An issue moves from the chosen warehouse into WIP and a return moves the other way;
            // the request's key is reused as the transfer key.
            var transfer = await _stockDocuments.TransferAsync(new StockTransferRequest(r.Date,
                issue ? r.WarehouseId : wip.Id, issue ? wip.Id : r.WarehouseId,
                lines.Select(l => new StockLineRequest(l.ProductId, l.Quantity)).ToList(),
                r.IdempotencyKey, (issue ? "صرف قطع" : "إرجاع قطع") + " — أمر الشغل " + wo.Number), t);
            // If the stock service reports the transfer as already existing, the order's move
            // history, audit and save are skipped so moves are not recorded twice.
            if (!transfer.AlreadyExisted)
            {
                foreach (var l in lines)
                    wo.AddPartMove(l.ProductId, issue ? l.Quantity : -l.Quantity,
                        transfer.Id, transfer.Number, r.Date, _clock.UtcNow);
                await _audit.WriteAsync(_current.TenantId, _current.UserId,
                    issue ? "workorder.issue" : "workorder.return", "work_order", wo.Id,
                    new { WorkOrder = wo.Number, Transfer = transfer.Number, Lines = lines.Count, transfer.GrandTotal }, t);
                await _uow.SaveChangesAsync(t);
            }
            return transfer;
        }, ct);
    }

    /// <summary>العمل انتهى — جاهز للتسليم.</summary>
    public async Task CompleteAsync(Guid id, CancellationToken ct = default)
    {
        // Not wrapped in a transaction; whether the order may be completed is decided by Complete.
        _current.Demand("workshop.manage");
        var wo = await OrderAsync(id, ct);
        wo.Complete(_clock.UtcNow);
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.complete",
            "work_order", wo.Id, new { wo.Number }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>الفاتورة واحدة — ضريبية إن وُجد الرقم الضريبي للعميل، وإلا مبسطة،
    /// بسداد فوري أو آجل يُسدّد لاحقاً من شاشة الورشة نفسها.
    /// يعيد استخدام <see cref="SalesService"/> كما هو.
    /// </summary>
    public Task<DocumentPostResult> InvoiceAsync(Guid id, WorkOrderInvoiceRequest r, CancellationToken ct = default)
    {
        // Requires the manage permission; the invoice and the order update share one transaction.
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var wo = await OrderAsync(id, t);
            // An order already invoiced returns its stored invoice before any validation, whatever
            // idempotency key is sent.
            if (wo.InvoiceId is { } iid)
                return new DocumentPostResult(iid, wo.InvoiceNumber!, wo.InvoiceTotal, AlreadyExisted: true);
            var q = await QuotationAsync(wo, t);
            // Approval must exist and its fingerprint must match the quotation as it is now, so
            // any edit after approval requires a new approval.
            if (!wo.IsApproved)
                throw new ValidationException("workorder.not_approved", "سجّل موافقة العميل على عرض السعر قبل الفوترة.");
            if (wo.ApprovedFingerprint != Fingerprint(q))
                throw new ValidationException("workorder.quote_changed",
                    "عُدّل عرض السعر بعد موافقة العميل. سجّل موافقة جديدة قبل الفوترة.");
            if (!q.IsOpen)
                throw new ConflictException("workorder.quotation_closed",
                    "عرض السعر ملغى أو حُوّل إلى فاتورة من خارج الورشة.");
            // الفاتورة تطابق العرض المعتمد بقطعه: لا قطعة صُرفت ولم تُعتمد في العرض، ولا كمية
            // مصروفة تخالف المعتمدة.
            var moved = wo.IssuedByProduct();
            // Issued parts must equal the quoted stock quantity exactly: quoted 4 and issued 3
            // fails until the missing part is issued or the line is reduced.
            foreach (var g in q.Lines.Where(l => l.IsStock).GroupBy(l => l.ProductId))
            {
                var quoted = g.Sum(l => l.Quantity);
                var issued = moved.GetValueOrDefault(g.Key);
                if (issued != quoted)
                    throw new ValidationException("workorder.parts_mismatch",
                        $"«{g.First().Description}»: المعتمد {quoted:0.##} والمصروف {issued:0.##}. اصرف أو أرجع الفرق قبل الفوترة.");
            }
            // Any product with a nonzero net issue that appears on no quotation line must be
            // returned first.
            foreach (var (productId, qty) in moved)
                if (qty != 0 && q.Lines.All(l => l.ProductId != productId))
                    throw new ValidationException("workorder.parts_extra",
                        "توجد قطع مصروفة ليست في العرض. أرجعها قبل الفوترة.");
            var customer = await _parties.GetCustomerAsync(_current.TenantId, wo.CustomerId, t)
                ?? throw new ValidationException("sales.customer", "العميل غير موجود.");
            var vehicle = await _workshop.GetVehicleAsync(_current.TenantId, wo.VehicleId, t);
            var wip = await WipAsync(t);
            // A customer without a VAT number gets a simplified invoice; with one, a standard tax
            // invoice.
            var kind = string.IsNullOrWhiteSpace(customer.VatNumber) ? SalesInvoiceKind.Simplified : SalesInvoiceKind.Standard;
            // Lines, discounts and document discount are copied from the approved quotation; WIP
            // is the invoice's warehouse, since the parts were moved there, and the quotation id
            // links the invoice to it.
            var invoice = await _sales.CreateAndPostAsync(new SalesInvoiceRequest(kind, r.Date,
                wo.CustomerId, r.Settlement, wip.Id,
                q.Lines.Select(l => new DocumentLineRequest(l.ProductId, l.Quantity, l.UnitPrice, l.LineDiscount, l.Description)).ToList(),
                r.IdempotencyKey, q.DocumentDiscount,
                $"أمر الشغل {wo.Number} — {vehicle?.DisplayName}"
                + (wo.OdometerIn is { } km ? $" — العداد {km:N0} كم" : ""),
                r.DueDate, null, q.Id, null, null, r.MixedCardAmount), t);
            // Any settlement other than Credit marks the order as paid in full.
            wo.Invoiced(invoice.Id, invoice.Number, invoice.GrandTotal,
                paidInFull: r.Settlement != SettlementType.Credit, _clock.UtcNow);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.invoice", "work_order", wo.Id,
                new { WorkOrder = wo.Number, Invoice = invoice.Number, invoice.GrandTotal, Settlement = r.Settlement.ToString() }, t);
            await _uow.SaveChangesAsync(t);
            return invoice;
        }, ct);
    }

    /// <summary>سداد فاتورة أمر الشغل: كل سداد سند قبض لدى <see cref="VoucherService"/>
    /// كأي تحصيل آخر في النظام. المبلغ لا يتجاوز المتبقي.</summary>
    public Task<DocumentPostResult> RecordPaymentAsync(Guid id, WorkOrderPaymentRequest r, CancellationToken ct = default)
    {
        // Requires the manage permission before any payment checks run.
        _current.Demand("workshop.manage");
        // Only single immediate methods are accepted; Credit and Mixed are rejected before a
        // transaction starts.
        if (r.Method is SettlementType.Credit or SettlementType.Mixed)
            throw new ValidationException("workorder.payment_method", "طريقة السداد: نقداً أو شبكة أو تحويل بنكي.");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var wo = await OrderAsync(id, t);
            // A repeated key returns the voucher it already created, with its amount.
            if (await _documents.FindVoucherByKeyAsync(_current.TenantId, r.IdempotencyKey, t) is { } dup)
                return new DocumentPostResult(dup.Id, dup.Number, dup.Amount, AlreadyExisted: true);
            // Payments are accepted only while the order is Invoiced and still owes something.
            if (wo.Status != WorkOrderStatus.Invoiced || wo.Outstanding == 0)
                throw new ValidationException("workorder.nothing_due", "لا يوجد مبلغ مستحق على أمر الشغل.");
            // Overpayment is refused: with 500 outstanding, 600 fails and 500 is accepted.
            if (r.Amount > wo.Outstanding)
                throw new ValidationException("workorder.overpay",
                    $"المبلغ أكبر من المتبقي ({wo.Outstanding:N2}).");
            // Posted as a customer receipt voucher, with the invoice number as its reference and
            // zero as the following amount argument.
            var voucher = await _vouchers.CreateAndPostAsync(new VoucherRequest(
                VoucherDirection.Receipt, r.Date, r.Method, VoucherTarget.Customer,
                wo.CustomerId, null, r.Amount,
                "سداد فاتورة " + wo.InvoiceNumber + " — أمر الشغل " + wo.Number, r.IdempotencyKey,
                0m, wo.InvoiceNumber, r.TreasuryAccountId), t);
            // The order's paid and outstanding figures are updated from the same amount sent to
            // the voucher.
            wo.PaymentReceived(r.Amount);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.payment", "work_order", wo.Id,
                new { WorkOrder = wo.Number, Voucher = voucher.Number, r.Amount, Method = r.Method.ToString() }, t);
            await _uow.SaveChangesAsync(t);
            return voucher;
        }, ct);
    }

    /// <summary>إلغاء أمر الشغل مع إلغاء عرض سعره إن كان ما زال مفتوحاً.</summary>
    public Task CancelAsync(Guid id, string? reason, CancellationToken ct = default)
    {
        // The order is cancelled first, so any domain rule that refuses cancellation stops the
        // method before the quotation is touched.
        _current.Demand("workshop.manage");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var wo = await OrderAsync(id, t);
            wo.Cancel(reason, _clock.UtcNow);
            // Its quotation is cancelled only if still open; a quotation already invoiced or
            // cancelled is left as is.
            if (wo.QuotationId is { } qid
                && await _documents.GetQuotationAsync(_current.TenantId, qid, t) is { IsOpen: true })
                await _quotations.CancelAsync(qid, t);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "workorder.cancel", "work_order", wo.Id,
                new { wo.Number, reason }, t);
            await _uow.SaveChangesAsync(t);
            // Returns a value only to fit the transaction helper; callers see a plain Task.
            return true;
        }, ct);
    }

    /// <summary>قائمة أوامر الشغل. <c>openOnly</c> يستبعد المسدد والملغى.
    /// بحث بالأمر أو اللوحة أو العميل أو الفاتورة.</summary>
    public async Task<IReadOnlyList<WorkOrderSummary>> ListAsync(bool openOnly = false,
        string? search = null, CancellationToken ct = default)
    {
        // Loads all orders, vehicles and customers of the tenant and builds summaries in memory.
        _current.Demand("workshop.view");
        var orders = await _workshop.ListWorkOrdersAsync(_current.TenantId, null, ct);
        var vehicles = (await _workshop.ListVehiclesAsync(_current.TenantId, ct)).ToDictionary(v => v.Id);
        var customers = (await _parties.ListCustomersAsync(_current.TenantId, ct)).ToDictionary(c => c.Id);
        IEnumerable<WorkOrder> q = orders;
        // openOnly drops only Closed and Cancelled, so invoiced orders still owing stay listed.
        if (openOnly)
            q = q.Where(o => o.Status is not (WorkOrderStatus.Closed or WorkOrderStatus.Cancelled));
        // Missing vehicles or customers show as "—"; the amount is the invoice total once
        // invoiced, otherwise the approved total or 0.
        var summaries = q.Select(o =>
        {
            vehicles.TryGetValue(o.VehicleId, out var v);
            customers.TryGetValue(o.CustomerId, out var c);
            return new WorkOrderSummary(o.Id, o.Number, o.ReceivedDate, o.VehicleId,
                v is null ? "—" : v.Make + " " + v.Model, v?.PlateNumber ?? "—",
                o.CustomerId, c?.NameAr ?? "—", o.Status, StatusText(o.Status),
                o.InvoiceId is { } ? o.InvoiceTotal : o.ApprovedTotal ?? 0m,
                o.Outstanding, o.InvoiceNumber, o.Technician, o.PromisedDate);
        });
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            var plate = Vehicle.NormalizePlate(s);
            // Both the search text and each summary's plate are normalized before the plate
            // comparison, while the number, customer and invoice fields match case-insensitively.
            summaries = summaries.Where(w =>
                w.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                || Vehicle.NormalizePlate(w.PlateNumber).Contains(plate, StringComparison.Ordinal)
                || w.CustomerName.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (w.InvoiceNumber?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        // Newest received date first, then order number descending by ordinal comparison.
        return summaries.OrderByDescending(w => w.ReceivedDate)
            .ThenByDescending(w => w.Number, StringComparer.Ordinal).ToList();
    }

    public async Task<WorkOrderView> GetAsync(Guid id, CancellationToken ct = default)
    {
        // Requires only the view permission; the vehicle must exist, while a missing customer or
        // quotation is tolerated.
        _current.Demand("workshop.view");
        var wo = await OrderAsync(id, ct);
        var vehicle = await _workshop.GetVehicleAsync(_current.TenantId, wo.VehicleId, ct)
            ?? throw new NotFoundException("vehicle.not_found", "السيارة غير موجودة.");
        var customer = await _parties.GetCustomerAsync(_current.TenantId, wo.CustomerId, ct);
        Quotation? q = wo.QuotationId is { } qid
            ? await _documents.GetQuotationAsync(_current.TenantId, qid, ct) : null;

        // A mutable copy of net issued per product, consumed while assigning issued quantities to
        // quotation lines.
        var issued = wo.IssuedByProduct().ToDictionary(kv => kv.Key, kv => kv.Value);
        var lines = new List<WorkOrderLineView>();
        // Issued stock is given out in line order: with 5 issued and two lines of 3 and 4 for the
        // same product, the first shows 3 and the second 2.
        foreach (var l in q?.Lines ?? [])
        {
            var qty = 0m;
            if (l.IsStock && issued.TryGetValue(l.ProductId, out var left))
            {
                qty = Math.Min(left, l.Quantity);
                issued[l.ProductId] = left - qty;
            }
            lines.Add(new WorkOrderLineView(l.LineNo, l.ProductId, l.ProductCode, l.Description,
                l.IsStock, l.Quantity, l.UnitPrice, l.LineDiscount, l.NetAmount, l.TaxAmount, l.TotalAmount, qty));
        }
        // Product names are fetched only when the order has moves.
        var moveNames = wo.PartMoves.Select(m => m.ProductId).Distinct().ToList();
        var names = moveNames.Count == 0 ? new Dictionary<Guid, string>()
            : (await _catalog.GetProductsAsync(_current.TenantId, moveNames, ct)).ToDictionary(p => p.Id, p => p.NameAr);
        string? invoiceStatus = null;
        // Reports whether the linked sales invoice was later cancelled from the sales screen or is
        // still posted; null when there is no invoice or it is not found.
        if (wo.InvoiceId is { } iid && await _documents.GetSalesAsync(_current.TenantId, iid, ct) is { } inv)
            invoiceStatus = inv.Status == DocumentStatus.Cancelled ? "ملغاة (عُدّلت أو أُلغيت من شاشة المبيعات)" : "مرحّلة";
        // The stale-approval flag is true when the order is approved but its stored fingerprint
        // differs from the current quotation's.
        return new WorkOrderView(wo.Id, wo.Number, wo.Status, StatusText(wo.Status),
            await VehicleViewAsync(vehicle, ct),
            customer?.NameAr ?? "—", customer?.Phone, customer?.VatNumber,
            wo.ReceivedAt, wo.ReceivedDate, wo.OdometerIn, wo.Complaint, wo.Diagnosis, wo.Technician,
            wo.PromisedDate, wo.Notes, q?.Id, q?.Number, lines, q?.DocumentDiscount ?? 0m,
            q?.TotalNet ?? 0m, q?.TotalTax ?? 0m, q?.GrandTotal ?? 0m, wo.ApprovedAt, wo.ApprovedByName,
            wo.ApprovalMethod, wo.ApprovalNote, wo.ApprovedTotal,
            wo.IsApproved && q is not null && wo.ApprovedFingerprint != Fingerprint(q),
            wo.PartMoves.Select(m => new WorkOrderMoveView(m.MoveDate, m.TransferNumber, m.ProductId,
                names.GetValueOrDefault(m.ProductId) ?? "—", m.Quantity)).ToList(),
            wo.InvoiceId, wo.InvoiceNumber, invoiceStatus, wo.InvoiceTotal, wo.PaidAmount, wo.Outstanding,
            wo.CompletedAt, wo.CancelReason);
    }

    /// <summary>بصمة التسعيرة للموافقة: تتبدل مع أي تغيير في البنود أو الأسعار أو الخصم.</summary>
    public static string Fingerprint(Quotation q)
    {
        // Lines are taken in LineNo order with invariant culture so the same quotation always
        // gives the same text, whatever the server culture.
        var sb = new StringBuilder();
        // Quantities and unit prices keep four decimals and discounts and totals two, so a change
        // below that resolution, such as 10.00004 against 10, leaves the fingerprint unchanged.
        foreach (var l in q.Lines.OrderBy(l => l.LineNo))
            sb.Append(CultureInfo.InvariantCulture,
                $"{l.ProductId:N}|{l.Description}|{l.Quantity:0.####}|{l.UnitPrice:0.####}|{l.LineDiscount:0.##}|{l.TotalAmount:0.##};");
        // The document discount and grand total are appended, so a change to either alters the
        // fingerprint even when no line changed.
        sb.Append(CultureInfo.InvariantCulture, $"D{q.DocumentDiscount:0.##}|T{q.GrandTotal:0.##}");
        // The string's UTF-8 bytes are hashed with SHA-256 and returned as uppercase hexadecimal,
        // which is what is stored at approval and compared later.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
