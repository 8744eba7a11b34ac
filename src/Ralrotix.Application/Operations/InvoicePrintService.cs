/*
 * Builds an InvoicePrintModel for each printable commercial document: sales and purchase invoices,
 * quotations, sales and purchase orders, sales returns, sales debit notes and purchase returns.
 * Each public method demands a view permission, loads the document scoped to the current tenant
 * and throws NotFoundException when it is absent. It then loads the tenant as seller, resolves the
 * counterparty from the party repository and maps totals and lines into the model. Lines go
 * through LinesAsync or ReturnLinesAsync, except sales debit notes, which are mapped inline. Sales
 * invoices, sales returns and sales debit notes print the stored e-invoice QR when one exists, and
 * otherwise a locally generated phase-1 QR for VAT-registered tenants that have a VAT number.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

/// <summary>
/// نموذج الطباعة لأي وثيقة تجارية (فاتورة مبيعات/مشتريات أو عرض سعر) — بيانات البائع من الجهة،
/// والمشتري من الطرف، والبنود مع الوحدات، وفي المبيعات للمنشأة المسجلة ضريبيًا يُولَّد
/// رمز QR المرحلة-1 إن لم يوجد رمز مختوم.
/// </summary>
public sealed class InvoicePrintService(
    IDocumentRepository documents,
    ITenantRepository tenants,
    IPartyRepository parties,
    ICatalogRepository catalog,
    ICurrentUser current)
{
    public async Task<InvoicePrintModel> GetSalesAsync(Guid id, CancellationToken ct = default)
    {
        // The permission check runs before any repository read; quotations use the same sales.view
        // permission as sales invoices.
        current.Demand("sales.view");
        var inv = await documents.GetSalesAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        var tenant = await TenantAsync(ct);
        // The buyer is null when the invoice has no CustomerId or the customer no longer loads;
        // the model still receives inv.CustomerName, so a name can print without full party
        // details.
        var buyer = inv.CustomerId is Guid cid && await parties.GetCustomerAsync(current.TenantId, cid, ct) is { } c
            ? new PrintParty(c.NameAr, c.VatNumber, c.CommercialRegistration, FormatAddress(c.Address), c.Phone)
            : null;
        // A VAT-registered tenant prints Standard invoices with the tax invoice title and every
        // other kind with the simplified tax invoice title; an unregistered tenant always gets the
        // plain invoice title, whatever the Kind.
        var (titleAr, titleEn) = tenant.VatRegistered
            ? (inv.Kind == SalesInvoiceKind.Standard ? ("فاتورة ضريبية", "Tax Invoice") : ("فاتورة ضريبية مبسطة", "Simplified Tax Invoice"))
            : ("فاتورة", "Invoice");
        // المفتاح المختوم عند إقرار خادم ضريبة القيمة المضافة (ZATCA) أولًا، وإلا نموذج المرحلة-1.
        var qr = (await documents.GetEInvoiceAsync(current.TenantId, EInvoiceKind.SalesInvoice, inv.Id, ct))?.PrintQr
            ?? (tenant.VatRegistered && tenant.VatNumber is { } vat
                ? ZatcaQr.Phase1Base64(tenant.LegalNameAr, vat, inv.CreatedAt, inv.GrandTotal, inv.TotalTax)
                : null);
        // The replacement text is built only when ReplacesId is set and the replaced invoice still
        // loads; otherwise it stays null and nothing is printed.
        string? replaces = inv.ReplacesId is Guid rid && await documents.GetSalesAsync(current.TenantId, rid, ct) is { } orig
            ? $"تحل محل الفاتورة الملغاة {orig.Number}" : null;
        // The cancellation note logic is shared with purchase invoices, so each caller passes a
        // delegate that loads the replacing document from its own repository method and returns
        // its number.
        var status = await StatusNoteAsync(inv, async r => (await documents.GetSalesAsync(current.TenantId, r, ct))?.Number);
        // Only Mixed settlement gets a split line; for example, PaidCash 100 and PaidCard 50 are
        // formatted with N2 as 100.00 and 50.00.
        var settlement = inv.Settlement == SettlementType.Mixed
            ? $"نقد {inv.PaidCash:N2} + شبكة {inv.PaidCard:N2}" : null;
        // The printed discount is the line discounts plus the document discount, for example 10 +
        // 5 = 15. The null after CustomerName fills the slot that purchase invoices use for the
        // supplier's own invoice number.
        return new InvoicePrintModel(
            titleAr, titleEn, inv.Number, inv.IssueDate, inv.CreatedAt, inv.DueDate, inv.Settlement,
            Seller(tenant), buyer, inv.CustomerName, null, await LinesAsync(inv.Lines, ct),
            inv.TotalGross, inv.TotalLineDiscount + inv.DocumentDiscount, inv.TotalNet, inv.TotalTax, inv.GrandTotal,
            inv.Notes, qr, inv.IsCancelled, status, replaces, tenant.BaseCurrency, null, settlement);
    }

    public async Task<InvoicePrintModel> GetPurchaseAsync(Guid id, CancellationToken ct = default)
    {
        // Purchase printing needs purchases.view rather than sales.view.
        current.Demand("purchases.view");
        var inv = await documents.GetPurchaseAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("purchase.not_found", "الفاتورة غير موجودة.");
        var tenant = await TenantAsync(ct);
        // SupplierId is not optional here, so the lookup always runs; a supplier that no longer
        // exists leaves the party null, while inv.SupplierName still prints.
        var s = await parties.GetSupplierAsync(current.TenantId, inv.SupplierId, ct);
        var supplier = s is null
            ? null : new PrintParty(s.NameAr, s.VatNumber, s.CommercialRegistration, FormatAddress(s.Address), s.Phone);
        string? replaces = inv.ReplacesId is Guid rid && await documents.GetPurchaseAsync(current.TenantId, rid, ct) is { } orig
            ? $"تحل محل الفاتورة الملغاة {orig.Number}" : null;
        var status = await StatusNoteAsync(inv, async r => (await documents.GetPurchaseAsync(current.TenantId, r, ct))?.Number);
        // Purchase invoices carry no QR, so the qr slot is null, and the title is fixed regardless
        // of the tenant's VAT registration.
        return new InvoicePrintModel(
            "فاتورة مشتريات", "Purchase Invoice", inv.Number, inv.IssueDate, inv.CreatedAt, inv.DueDate, inv.Settlement,
            Seller(tenant), supplier, inv.SupplierName, inv.OriginalSupplierInvoiceNumber, await LinesAsync(inv.Lines, ct),
            inv.TotalGross, inv.TotalLineDiscount + inv.DocumentDiscount, inv.TotalNet, inv.TotalTax, inv.GrandTotal,
            inv.Notes, null, inv.IsCancelled, status, replaces, tenant.BaseCurrency);
    }

    public async Task<InvoicePrintModel> GetQuotationAsync(Guid id, CancellationToken ct = default)
    {
        // Quotations are printed under the sales.view permission.
        current.Demand("sales.view");
        var q = await documents.GetQuotationAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("quotation.not_found", "عرض السعر غير موجود.");
        var tenant = await TenantAsync(ct);
        var buyer = q.CustomerId is Guid cid && await parties.GetCustomerAsync(current.TenantId, cid, ct) is { } c
            ? new PrintParty(c.NameAr, c.VatNumber, c.CommercialRegistration, FormatAddress(c.Address), c.Phone)
            : null;
        // Cancellation takes precedence over conversion: a cancelled quotation that also has a
        // ConvertedNumber prints only the cancelled note.
        var status = q.IsCancelled ? "عرض ملغى" : q.ConvertedNumber is { } cv ? $"حُوِّل إلى الفاتورة {cv}" : null;
        // ValidUntil goes into the date slot that invoices use for DueDate, and the trailing
        // caption argument relabels that date on the print.
        return new InvoicePrintModel(
            "عرض سعر", "Quotation", q.Number, q.IssueDate, q.CreatedAt, q.ValidUntil, q.Settlement,
            Seller(tenant), buyer, q.CustomerName, null, await LinesAsync(q.Lines, ct),
            q.TotalGross, q.TotalLineDiscount + q.DocumentDiscount, q.TotalNet, q.TotalTax, q.GrandTotal,
            q.Notes, null, q.IsCancelled, status, null, tenant.BaseCurrency, "صالح حتى");
    }

    /// <summary>طباعة أمر بيع أو أمر شراء — بيانات الجهة والطرف والبنود وحالة الأمر.</summary>
    public async Task<InvoicePrintModel> GetOrderAsync(OrderKind kind, Guid id, CancellationToken ct = default)
    {
        // Sales orders need sales.view; any other kind needs purchases.view.
        current.Demand(kind == OrderKind.Sales ? "sales.view" : "purchases.view");
        var o = await documents.GetOrderAsync(current.TenantId, kind, id, ct)
            ?? throw new NotFoundException("order.not_found", "الأمر غير موجود.");
        var tenant = await TenantAsync(ct);
        PrintParty? party = null;
        // A Sales order looks up only a customer and a Purchase order only a supplier; if the
        // party is missing, or the order has no PartyId, party stays null.
        if (o.PartyId is Guid pid)
        {
            if (kind == OrderKind.Sales && await parties.GetCustomerAsync(current.TenantId, pid, ct) is { } c)
                party = new PrintParty(c.NameAr, c.VatNumber, c.CommercialRegistration, FormatAddress(c.Address), c.Phone);
            else if (kind == OrderKind.Purchase && await parties.GetSupplierAsync(current.TenantId, pid, ct) is { } s)
                party = new PrintParty(s.NameAr, s.VatNumber, s.CommercialRegistration, FormatAddress(s.Address), s.Phone);
        }
        // As with quotations, the cancelled note wins over the converted-to-invoice note.
        var status = o.IsCancelled ? "أمر ملغى" : o.ConvertedNumber is { } cv ? $"حُوِّل إلى الفاتورة {cv}" : null;
        // Purchase orders pass an empty string in the supplier-invoice-number slot, while sales
        // orders pass null. DeliveryDate fills the date slot, and the last argument supplies its
        // caption.
        return new InvoicePrintModel(
            kind == OrderKind.Sales ? "أمر بيع" : "أمر شراء",
            kind == OrderKind.Sales ? "Sales Order" : "Purchase Order",
            o.Number, o.IssueDate, o.CreatedAt, o.DeliveryDate, o.Settlement,
            Seller(tenant), party, o.PartyName, kind == OrderKind.Purchase ? "" : null, await LinesAsync(o.GetLines(), ct),
            o.TotalGross, o.TotalLineDiscount + o.DocumentDiscount, o.TotalNet, o.TotalTax, o.GrandTotal,
            o.Notes, null, o.IsCancelled, status, null, tenant.BaseCurrency, "تاريخ التسليم");
    }

    /// <summary>هل الفاتورة الأصلية ضريبية مبسطة — ليُوسَم المرتجع أو الإشعار بنظيرها.</summary>
    private async Task<bool> OriginalSimplifiedAsync(Guid originalId, CancellationToken ct)
        => (await documents.GetSalesAsync(current.TenantId, originalId, ct))?.Kind == SalesInvoiceKind.Simplified;

    public async Task<InvoicePrintModel> GetSalesReturnAsync(Guid id, CancellationToken ct = default)
    {
        // Sales returns are printed under the sales.view permission.
        current.Demand("sales.view");
        var doc = await documents.GetSalesReturnAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("return.not_found", "المرتجع غير موجود.");
        var tenant = await TenantAsync(ct);
        var buyer = doc.PartyId is Guid cid && await parties.GetCustomerAsync(current.TenantId, cid, ct) is { } c
            ? new PrintParty(c.NameAr, c.VatNumber, c.CommercialRegistration, FormatAddress(c.Address), c.Phone)
            : null;
        // The stored QR is looked up under EInvoiceKind.SalesReturn; without one, the fallback QR
        // uses the return's own totals and creation time.
        var qr = (await documents.GetEInvoiceAsync(current.TenantId, EInvoiceKind.SalesReturn, doc.Id, ct))?.PrintQr
            ?? (tenant.VatRegistered && tenant.VatNumber is { } vat
                ? ZatcaQr.Phase1Base64(tenant.LegalNameAr, vat, doc.CreatedAt, doc.GrandTotal, doc.TotalTax)
                : null);
        // نظير الفاتورة الأصلية: المبسطة يُرجَع بمرتجع مبسط والمستلزمة بمرتجع مستلزم — لصحة وسم QR.
        var decis = await OriginalSimplifiedAsync(doc.OriginalInvoiceId, ct);
        // For VAT-registered tenants, the titles come from the EInvoiceKinds labels, chosen by
        // whether the original invoice was simplified; if the original cannot be loaded, the
        // helper yields false and the non-simplified label is used. Gross and net both print
        // TotalNet with a zero discount. The cancelled flag is always false, the status is null,
        // and the reference note carries the original number plus the reason when one exists.
        return new InvoicePrintModel(
            tenant.VatRegistered
                ? $"{EInvoiceKinds.Label(EInvoiceKind.SalesReturn, decis)} — مرتجع مبيعات" : "مرتجع مبيعات",
            tenant.VatRegistered ? EInvoiceKinds.EnglishLabel(EInvoiceKind.SalesReturn, decis) : "Sales Return",
            doc.Number, doc.IssueDate, doc.CreatedAt, null, doc.Settlement, Seller(tenant), buyer, doc.PartyName, null,
            await ReturnLinesAsync(doc.Lines, ct),
            doc.TotalNet, 0, doc.TotalNet, doc.TotalTax, doc.GrandTotal, doc.Notes,
            qr, false, null, $"مرجع الفاتورة الأصلية: {doc.OriginalNumber}" + (doc.Reason is { } ro ? $" — السبب: {ro}" : ""),
            tenant.BaseCurrency);
    }

    /// <summary>إشعار مدين مبيعات (فرق سعر/كمية) — يُطبع وفق الفاتورة الأصلية (QR والتسمية).</summary>
    public async Task<InvoicePrintModel> GetSalesDebitNoteAsync(Guid id, CancellationToken ct = default)
    {
        // Debit notes are printed under the sales.view permission.
        current.Demand("sales.view");
        var doc = await documents.GetSalesDebitNoteAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("debit.not_found", "الإشعار غير موجود.");
        var tenant = await TenantAsync(ct);
        var buyer = doc.PartyId is Guid cid && await parties.GetCustomerAsync(current.TenantId, cid, ct) is { } c
            ? new PrintParty(c.NameAr, c.VatNumber, c.CommercialRegistration, FormatAddress(c.Address), c.Phone)
            : null;
        // The same fallback order as sales returns applies, with the stored QR looked up under
        // EInvoiceKind.SalesDebitNote.
        var qr = (await documents.GetEInvoiceAsync(current.TenantId, EInvoiceKind.SalesDebitNote, doc.Id, ct))?.PrintQr
            ?? (tenant.VatRegistered && tenant.VatNumber is { } vat
                ? ZatcaQr.Phase1Base64(tenant.LegalNameAr, vat, doc.CreatedAt, doc.GrandTotal, doc.TotalTax)
                : null);
        // إشعار المدين (الزيادة) كالمرتجع: نظير الأصلية من حيث صحة وسم QR.
        var decis = await OriginalSimplifiedAsync(doc.OriginalInvoiceId, ct);
        // Lines are mapped inline with an empty product code and no unit. A positive quantity
        // gives a unit price of NetAmount / Quantity rounded to 4 places, for example 100 / 3 =
        // 33.3333. A zero or negative quantity prints quantity 1 with the whole net amount as the
        // price. The title always appends the debit type label, and the reference note always
        // includes ZatcaReason.
        return new InvoicePrintModel(
            $"{(tenant.VatRegistered ? EInvoiceKinds.Label(EInvoiceKind.SalesDebitNote, decis) : "إشعار مدين")} — {DebitNoteTypes.Label(doc.DebitType)}",
            tenant.VatRegistered ? EInvoiceKinds.EnglishLabel(EInvoiceKind.SalesDebitNote, decis) : "Debit Note",
            doc.Number, doc.IssueDate, doc.CreatedAt, null, doc.Settlement, Seller(tenant), buyer, doc.PartyName, null,
            doc.Lines.Select(l => new PrintLine(l.LineNo, "", l.Description, null,
                l.Quantity > 0 ? l.Quantity : 1, l.Quantity > 0 ? Math.Round(l.NetAmount / l.Quantity, 4) : l.NetAmount,
                false, 0, l.NetAmount, l.TaxRate, l.TaxAmount, l.TotalAmount)).ToList(),
            doc.TotalNet, 0, doc.TotalNet, doc.TotalTax, doc.GrandTotal, doc.Notes,
            qr, false, null,
            $"مرجع الفاتورة الأصلية: {doc.OriginalNumber} — السبب: {doc.ZatcaReason}", tenant.BaseCurrency);
    }

    public async Task<InvoicePrintModel> GetPurchaseReturnAsync(Guid id, CancellationToken ct = default)
    {
        // Purchase returns are printed under the purchases.view permission.
        current.Demand("purchases.view");
        var doc = await documents.GetPurchaseReturnAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("return.not_found", "المرتجع غير موجود.");
        var tenant = await TenantAsync(ct);
        // Unlike purchase invoices, PartyId is optional here, so the supplier lookup is skipped
        // when it is absent.
        var s = doc.PartyId is Guid sid ? await parties.GetSupplierAsync(current.TenantId, sid, ct) : null;
        var supplier = s is null
            ? null : new PrintParty(s.NameAr, s.VatNumber, s.CommercialRegistration, FormatAddress(s.Address), s.Phone);
        // No QR is printed. OriginalNumber appears both in the supplier-invoice-number slot and in
        // the reference note, which appends the reason only when one exists.
        return new InvoicePrintModel(
            "إشعار مدين — مرتجع مشتريات", "Debit Note", doc.Number, doc.IssueDate, doc.CreatedAt, null, doc.Settlement,
            Seller(tenant), supplier, doc.PartyName, doc.OriginalNumber, await ReturnLinesAsync(doc.Lines, ct),
            doc.TotalNet, 0, doc.TotalNet, doc.TotalTax, doc.GrandTotal, doc.Notes, null,
            false, null, $"مرجع فاتورة المشتريات: {doc.OriginalNumber}" + (doc.Reason is { } rp ? $" — السبب: {rp}" : ""),
            tenant.BaseCurrency);
    }

    /// <summary>
    /// Return lines store no unit price or discount, so each price is derived from the net amount.
    /// </summary>
    private async Task<IReadOnlyList<PrintLine>> ReturnLinesAsync(IReadOnlyList<ReturnLine> lines, CancellationToken ct)
    {
        // Distinct product ids mean a product repeated across lines is fetched once; the results
        // are keyed by Id for per-line lookup.
        var products = (await catalog.GetProductsAsync(current.TenantId,
            lines.Select(l => l.ProductId).Distinct().ToList(), ct)).ToDictionary(p => p.Id);
        // All tenant units are loaded once per call instead of once per line.
        var units = (await catalog.ListUnitsAsync(current.TenantId, ct)).ToDictionary(u => u.Id);
        // With no UnitCode, the unit name comes from the product's own UnitId and is null if
        // either the product or the unit is missing. Otherwise the first unit whose Code matches
        // supplies NameAr, and the raw code prints if none matches. The price is NetAmount /
        // Quantity rounded to 4 places, for example 50 / 4 = 12.5; a zero quantity prints 0
        // instead of dividing.
        return lines.Select(l => new PrintLine(
            l.LineNo, l.ProductCode, l.Description,
            l.UnitCode is null
                ? products.TryGetValue(l.ProductId, out var p) && units.TryGetValue(p.UnitId, out var u) ? u.NameAr : null
                : units.Values.FirstOrDefault(x => x.Code == l.UnitCode)?.NameAr ?? l.UnitCode,
            l.Quantity, l.Quantity == 0 ? 0 : Math.Round(l.NetAmount / l.Quantity, 4),
            false, 0,
            l.NetAmount, l.TaxRate, l.TaxAmount, l.TotalAmount)).ToList();
    }

    /// <summary>
    /// A missing tenant throws, so no print model is ever produced without seller data.
    /// </summary>
    private async Task<Tenant> TenantAsync(CancellationToken ct)
        => await tenants.GetAsync(current.TenantId, ct)
           ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");

    /// <summary>
    /// The seller's phone is always null; the address is formatted the same way as the parties'
    /// addresses.
    /// </summary>
    private static PrintParty Seller(Tenant t)
        => new(t.LegalNameAr, t.VatNumber, t.CommercialRegistration, FormatAddress(t.Address), null);

    /// <summary>ملاحظة حالة الإلغاء: السبب ورقم الفاتورة البديلة إن وُجدت.</summary>
    private static async Task<string?> StatusNoteAsync(
        InvoiceDocument d, Func<Guid, Task<string?>> numberOf)
    {
        // A document that is not cancelled gets no status note at all.
        if (!d.IsCancelled) return null;
        var note = $"ملغاة — {d.CancelReason}";
        // The replacement number is appended only when ReplacedById is set and the lookup delegate
        // returns a number.
        return d.ReplacedById is Guid rid && await numberOf(rid) is { } num
            ? note + $" — استُبدلت بالفاتورة {num}" : note;
    }

    private async Task<IReadOnlyList<PrintLine>> LinesAsync(IReadOnlyList<DocumentLine> lines, CancellationToken ct)
    {
        // Products and units are batch-loaded exactly as in ReturnLinesAsync.
        var products = (await catalog.GetProductsAsync(current.TenantId,
            lines.Select(l => l.ProductId).Distinct().ToList(), ct)).ToDictionary(p => p.Id);
        var units = (await catalog.ListUnitsAsync(current.TenantId, ct)).ToDictionary(u => u.Id);
        // Unlike return lines, these keep the stored UnitPrice and PriceIncludesTax, and the
        // printed discount is the line discount plus the line's share of the document discount,
        // for example 2 + 1.5 = 3.5.
        return lines.Select(l => new PrintLine(
            l.LineNo, l.ProductCode, l.Description,
            l.UnitCode is null
                ? products.TryGetValue(l.ProductId, out var p) && units.TryGetValue(p.UnitId, out var u) ? u.NameAr : null
                : units.Values.FirstOrDefault(x => x.Code == l.UnitCode)?.NameAr ?? l.UnitCode,
            l.Quantity, l.UnitPrice, l.PriceIncludesTax, l.LineDiscount + l.DocumentDiscountShare,
            l.NetAmount, l.TaxRate, l.TaxAmount, l.TotalAmount)).ToList();
    }

    public static string? FormatAddress(NationalAddress a)
    {
        // Building number, postal code and additional number get an Arabic caption prefix only
        // when present; street, district and city are used as they are.
        var parts = new[]
        {
            a.BuildingNumber is null ? null : $"مبنى {a.BuildingNumber}",
            a.StreetName, a.District, a.City,
            a.PostalCode is null ? null : $"ر.ب {a.PostalCode}",
            a.AdditionalNumber is null ? null : $"إضافي {a.AdditionalNumber}",
        }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // Null and whitespace-only parts are dropped, and the rest are joined with an Arabic
        // comma; an address with no usable part returns null rather than an empty string.
        return parts.Count == 0 ? null : string.Join("، ", parts);
    }
}
