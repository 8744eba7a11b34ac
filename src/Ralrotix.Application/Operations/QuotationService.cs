/*
 * Saves, cancels, reads and lists quotations for the current tenant. SaveAsync checks permissions,
 * then inside one uow.ExecuteInTransactionAsync call it short-circuits on a known idempotency key
 * (create only), resolves the customer name and VAT number, prices lines through
 * DocumentLines.BuildAsync, and either revises an existing quotation or creates a new one with a
 * "QT" number. It then writes an audit record and saves, in that order. CancelAsync works outside
 * that transaction helper with a single SaveChangesAsync, and ListAsync sorts results newest
 * first.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Quotations / offers — pricing, VAT and totals exactly like the invoice (shared
/// <see cref="DocumentLines"/>), but <b>no journal entry</b>: an offer is an
/// unposted document that carries a validity date and converts to a sales invoice
/// (<see cref="SalesService.ConvertQuotationAsync"/>). Like sales, saving is idempotent on the client's
/// key and audited.
/// </summary>
public sealed class QuotationService(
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
    /// <summary>Saves (creates, or re-prices when <paramref name="id"/> is set) an unconverted offer.</summary>
    public async Task<DocumentPostResult> SaveAsync(Guid? id, QuotationRequest r, CancellationToken ct = default)
    {
        current.Demand("sales.create");
        // The discount permission is demanded only when the document discount or some line
        // discount is above zero. Zero or negative discounts need only sales.create.
        if (r.DocumentDiscount > 0 || r.Lines.Any(l => l.LineDiscount > 0)) current.Demand("sales.discount");

        return await uow.ExecuteInTransactionAsync(async t =>
        {
            // The key lookup runs only when creating. A call with an id always re-prices, even if
            // its key matches another quotation.
            if (!id.HasValue)
            {
                var existing = await documents.FindQuotationByKeyAsync(current.TenantId, r.IdempotencyKey, t);
                // On a key match, the stored number and total come back with AlreadyExisted true,
                // and nothing is rebuilt or audited.
                if (existing is not null) return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, AlreadyExisted: true);
            }

            string? vat = null;
            // A null or blank walk-in name falls back to the fixed default, and any other name is
            // trimmed. A registered customer overrides both below.
            var name = string.IsNullOrWhiteSpace(r.WalkInCustomerName) ? "عميل نقدي" : r.WalkInCustomerName.Trim();
            if (r.CustomerId is { } cust)
            {
                var c = await parties.GetCustomerAsync(current.TenantId, cust, t)
                    ?? throw new ValidationException("sales.customer", "العميل غير موجود.");
                name = c.NameAr; vat = c.VatNumber;
            }

            // Lines are priced as of r.IssueDate, and the second tuple element is discarded.
            var (inputs, _) = await DocumentLines.BuildAsync(r.Lines, catalog, taxCodes, current.TenantId, r.IssueDate, t, true);

            Quotation q;
            if (id.HasValue)
            {
                q = await documents.GetQuotationAsync(current.TenantId, id.Value, t)
                    ?? throw new NotFoundException("quotation.not_found", "عرض السعر غير موجود.");
                q.Revise(r.IssueDate, r.ValidUntil, r.CustomerId, name, vat, inputs, r.DocumentDiscount, r.Notes);
            }
            else
            {
                var warehouses = await tenants.ListWarehousesAsync(current.TenantId, t);
                // This picks the active warehouse with the lowest Code. First() throws
                // InvalidOperationException when no warehouse is active.
                var wh = warehouses.Where(w => w.IsActive).OrderBy(w => w.Code).First();
                // A number is drawn only for new quotations, so a revision keeps its original
                // number.
                var number = await numbering.NextAsync(current.TenantId, "QT", r.IssueDate, t);
                q = Quotation.Create(current.TenantId, number, r.IssueDate, r.ValidUntil, r.CustomerId, name, vat,
                    wh.BranchId, wh.Id, inputs, r.DocumentDiscount, r.Notes, r.IdempotencyKey, current.UserId, clock.UtcNow);
                documents.Add(q);
            }

            // The audit action follows whether an id was passed. The payload captures the totals
            // after Revise or Create has run.
            await audit.WriteAsync(current.TenantId, current.UserId, id is null ? "quotation.create" : "quotation.update",
                "quotation", q.Id, new { q.Number, q.CustomerName, GrandTotal = q.GrandTotal, Lines = q.Lines.Count }, t);
            await uow.SaveChangesAsync(t);
            return new DocumentPostResult(q.Id, q.Number, q.GrandTotal, false);
        }, ct);
    }

    /// <summary>Cancels an offer.</summary>
    public async Task CancelAsync(Guid id, CancellationToken ct = default)
    {
        current.Demand("sales.create");
        var q = await documents.GetQuotationAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("quotation.not_found", "عرض السعر غير موجود.");
        // The cancellation reason is a fixed text, stamped with the current user and the clock
        // time.
        q.MarkCancelled("إلغاء عرض السعر", current.UserId, clock.UtcNow);
        await audit.WriteAsync(current.TenantId, current.UserId, "quotation.cancel", "quotation", q.Id, new { q.Number }, ct);
        await uow.SaveChangesAsync(ct);
    }

    public async Task<Quotation> GetAsync(Guid id, CancellationToken ct = default)
    {
        current.Demand("sales.view");
        return await documents.GetQuotationAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("quotation.not_found", "عرض السعر غير موجود.");
    }

    public async Task<IReadOnlyList<QuotationSummary>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        current.Demand("sales.view");
        var quotations = await documents.ListQuotationsAsync(current.TenantId, from, to, ct);
        // Ties on IssueDate are ordered by number using ordinal comparison, descending. For
        // example, "A9" is listed before "A10" because '9' sorts above '1'.
        return quotations.OrderByDescending(q => q.IssueDate).ThenByDescending(q => q.Number, StringComparer.Ordinal)
            .Select(q => new QuotationSummary(q.Id, q.Number, q.IssueDate, q.ValidUntil, q.CustomerName, q.TotalNet, q.TotalTax,
                q.GrandTotal, q.IsCancelled, q.ConvertedInvoiceId, q.ConvertedNumber)).ToList();
    }
}
