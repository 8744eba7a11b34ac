/*
 * Creates, revises, cancels, reads and lists sales and purchase orders for the current user's
 * tenant, and links an order to an invoice. Each public method demands a permission chosen by
 * order kind before touching data. SaveAsync runs its whole body in one unit-of-work transaction:
 * it resolves the party, builds priced lines through DocumentLines, revises or creates the order,
 * writes an audit entry and saves. Cancellation and conversion change an order only through the
 * order's own methods.
 */
using System.Linq;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Setup;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

/// <summary>
/// أوامر الشراء والبيع — التزامات تعاقدية توجّه العمل لكنها
/// لا تمسّ المخزون ولا الأرصدة المالية المنشورة.
/// </summary>
public sealed class OrderService
{
    private readonly IDocumentRepository _documents;
    private readonly ICatalogRepository _catalog;
    private readonly ITaxCodeRepository _taxCodes;
    private readonly ITenantRepository _tenants;
    private readonly IPartyRepository _parties;
    private readonly DocumentNumbering _numbering;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public OrderService(
        IDocumentRepository documents,
        ICatalogRepository catalog,
        ITaxCodeRepository taxCodes,
        ITenantRepository tenants,
        IPartyRepository parties,
        DocumentNumbering numbering,
        IUnitOfWork uow,
        AuditService audit,
        ICurrentUser current,
        IClock clock)
    {
        _documents = documents;
        _catalog = catalog;
        _taxCodes = taxCodes;
        _tenants = tenants;
        _parties = parties;
        _numbering = numbering;
        _uow = uow;
        _audit = audit;
        _current = current;
        _clock = clock;
    }

    /// <summary>
    /// Any kind other than Sales, including an undefined enum value, resolves to the purchase
    /// permission or label; only SaveAsync checks that the enum value is defined.
    /// </summary>
    private static string CreatePermission(OrderKind k) => k == OrderKind.Sales ? "sales.create" : "purchases.create";
    private static string ViewPermission(OrderKind k) => k == OrderKind.Sales ? "sales.view" : "purchases.view";
    private static string Label(OrderKind k) => k == OrderKind.Sales ? "أمر البيع" : "أمر الشراء";

    /// <summary>
    /// With a null id, a new order is created unless one with the same IdempotencyKey already
    /// exists for this tenant and kind, in which case that order comes back with the replay flag
    /// true. With an id, the existing order is revised and the key is never looked up.
    /// </summary>
    public Task<DocumentPostResult> SaveAsync(Guid? id, OrderRequest r, CancellationToken ct = default)
    {
        if (!Enum.IsDefined(r.Kind))
            throw new ValidationException("order.kind", "نوع الأمر غير صالح.");
        _current.Demand(CreatePermission(r.Kind));
        // Only sales orders need the extra discount permission, and only when the document
        // discount or any line discount is above zero.
        if (r.Kind == OrderKind.Sales
            && (r.DocumentDiscount > 0 || r.Lines.Any(l => l.LineDiscount > 0)))
            _current.Demand("sales.discount");
        // Every read and write below receives transaction t, so the number drawn, the order and
        // its audit entry go through one transaction.
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            if (!id.HasValue)
            {
                var existing = await _documents.FindOrderByKeyAsync(_current.TenantId, r.Kind, r.IdempotencyKey, t);
                if (existing is not null)
                    return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, true);
            }

            // الطرف — المورد لأمر الشراء، والعميل اختياري لأمر البيع.
            string? vat = null;
            string name;
            // A purchase order must name an existing, active supplier. A sales order may name a
            // customer; without one it uses the trimmed walk-in name or a fixed default label,
            // with no VAT number.
            if (r.Kind == OrderKind.Purchase)
            {
                var supplierId = r.PartyId
                    ?? throw new ValidationException("order.supplier", "اختر المورد.");
                var s = await _parties.GetSupplierAsync(_current.TenantId, supplierId, t)
                    ?? throw new ValidationException("order.supplier", "المورد غير موجود.");
                if (!s.IsActive)
                    throw new ValidationException("order.supplier_inactive", "المورد موقوف.");
                name = s.NameAr;
                vat = s.VatNumber;
            }
            else if (r.PartyId is { } customerId)
            {
                var c = await _parties.GetCustomerAsync(_current.TenantId, customerId, t)
                    ?? throw new ValidationException("order.customer", "العميل غير موجود.");
                name = c.NameAr;
                vat = c.VatNumber;
            }
            else
            {
                name = string.IsNullOrWhiteSpace(r.WalkInName) ? "عميل نقدي" : r.WalkInName.Trim();
            }

            // Lines are priced from selling prices only for sales orders, and the second element
            // of the result is discarded.
            var (inputs, _) = await DocumentLines.BuildAsync(
                r.Lines, _catalog, _taxCodes, _current.TenantId, r.IssueDate, t, sellingPrices: r.Kind == OrderKind.Sales);

            OrderDocument order;
            if (id.HasValue)
            {
                order = await _documents.GetOrderAsync(_current.TenantId, r.Kind, id.Value, t)
                    ?? throw new NotFoundException("order.not_found", Label(r.Kind) + " غير موجود.");
                // PartyId cannot be null for a purchase here, because the supplier check above
                // throws without it. Purchase orders take a plain Guid, while other orders take a
                // nullable one.
                if (order is PurchaseOrder p)
                    p.Revise(r.IssueDate, r.DeliveryDate, r.PartyId!.Value, name, vat, inputs,
                        r.DocumentDiscount, r.Notes);
                else
                    order.Revise(r.IssueDate, r.DeliveryDate, r.PartyId, name, vat, inputs,
                        r.DocumentDiscount, r.Notes);
            }
            else
            {
                var warehouses = await _tenants.ListWarehousesAsync(_current.TenantId, t);
                // A new order is placed on the active warehouse with the lowest Code, together
                // with that warehouse's branch. First throws if the tenant has no active
                // warehouse.
                var wh = warehouses.Where(w => w.IsActive).OrderBy(w => w.Code).First();
                // Numbers are drawn per tenant from the SO or PO series for the issue date, and
                // only for new orders, so a revision keeps its number.
                var number = await _numbering.NextAsync(
                    _current.TenantId, r.Kind == OrderKind.Sales ? "SO" : "PO", r.IssueDate, t);
                order = r.Kind == OrderKind.Sales
                    ? SalesOrder.Create(_current.TenantId, number, r.IssueDate, r.DeliveryDate, r.PartyId, name, vat,
                        wh.BranchId, wh.Id, inputs, r.DocumentDiscount, r.Notes, r.IdempotencyKey, _current.UserId, _clock.UtcNow)
                    : PurchaseOrder.Create(_current.TenantId, number, r.IssueDate, r.DeliveryDate, r.PartyId!.Value, name,
                        vat, wh.BranchId, wh.Id, inputs, r.DocumentDiscount, r.Notes, r.IdempotencyKey, _current.UserId, _clock.UtcNow);
                _documents.Add(order);
            }

            var program = r.Kind == OrderKind.Sales ? "sales_order" : "purchase_order";
            // The audit action is sales_order or purchase_order plus .create or .update. Its
            // payload holds the number, party name, grand total and line count after the change.
            await _audit.WriteAsync(_current.TenantId, _current.UserId,
                id.HasValue ? program + ".update" : program + ".create", program, order.Id,
                new { order.Number, order.PartyName, order.GrandTotal, Lines = order.GetLines().Count }, t);
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(order.Id, order.Number, order.GrandTotal, false);
        }, ct);
    }

    /// <summary>
    /// Cancelling needs the kind's create permission rather than a separate one. The order records
    /// a reason built from its label, the user and the current UTC time, and one SaveChangesAsync
    /// call then persists the change and the audit entry.
    /// </summary>
    public async Task CancelAsync(OrderKind kind, Guid id, CancellationToken ct = default)
    {
        _current.Demand(CreatePermission(kind));
        var order = await _documents.GetOrderAsync(_current.TenantId, kind, id, ct)
            ?? throw new NotFoundException("order.not_found", Label(kind) + " غير موجود.");
        order.MarkCancelled("إلغاء " + Label(kind), _current.UserId, _clock.UtcNow);
        var program = kind == OrderKind.Sales ? "sales_order" : "purchase_order";
        await _audit.WriteAsync(_current.TenantId, _current.UserId, program + ".cancel", program, order.Id,
            new { order.Number }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    public async Task<OrderDocument> GetAsync(OrderKind kind, Guid id, CancellationToken ct = default)
    {
        _current.Demand(ViewPermission(kind));
        return await _documents.GetOrderAsync(_current.TenantId, kind, id, ct)
            ?? throw new NotFoundException("order.not_found", Label(kind) + " غير موجود.");
    }

    public async Task<IReadOnlyList<OrderSummary>> ListAsync(OrderKind kind, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        _current.Demand(ViewPermission(kind));
        var orders = await _documents.ListOrdersAsync(_current.TenantId, kind, from, to, ct);
        // Orders are sorted newest issue date first. Orders on the same date are sorted by Number
        // in descending ordinal order, so culture settings do not change the result.
        return orders
            .OrderByDescending(o => o.IssueDate).ThenByDescending(o => o.Number, StringComparer.Ordinal)
            .Select(o => new OrderSummary(o.Id, o.Kind, o.Number, o.IssueDate, o.DeliveryDate, o.PartyName,
                o.TotalNet, o.TotalTax, o.GrandTotal, o.IsCancelled, o.ConvertedInvoiceId, o.ConvertedNumber))
            .ToList();
    }

    /// <summary>
    /// يعلّم الأمر بأنه حُوِّل إلى الفاتورة المعطاة، بعد التحقق من أن
    /// طرف الفاتورة هو طرف الأمر. مُجرّد ربط، ليس حركة مخزون.
    /// </summary>
    internal static async Task ConvertAsync(
        IDocumentRepository documents, Guid tenantId, OrderKind kind, Guid orderId,
        Guid? invoicePartyId, Guid invoiceId, string invoiceNumber, CancellationToken ct)
    {
        // This method demands no permission and never saves, so the caller's own save persists the
        // link. The party check runs only when the order has a party. An order without one
        // converts for any invoice party; otherwise a null or different invoice party, such as
        // order party A against invoice party B, throws order.party_mismatch.
        var order = await documents.GetOrderAsync(tenantId, kind, orderId, ct)
            ?? throw new NotFoundException("order.not_found", Label(kind) + " غير موجود.");
        if (order.PartyId is { } orderParty && orderParty != invoicePartyId)
            throw new ValidationException("order.party_mismatch",
                $"{Label(kind)} {order.Number} باسم «{order.PartyName}»؛ لا يمكن تحويله إلى فاتورة لطرف آخر.");
        order.MarkConverted(invoiceId, invoiceNumber);
    }
}

/// <summary>
/// Input for party master data. NameAr is non-nullable while NameEn may be null, and CreditLimit
/// defaults to null when omitted.
/// </summary>
public sealed record PartyInput(
    string Code, string NameAr, string? NameEn, string? VatNumber, string? CommercialRegistration,
    string? Phone, string? Email, AddressInput Address, int PaymentTermsDays, string? Notes,
    decimal? CreditLimit = null);
