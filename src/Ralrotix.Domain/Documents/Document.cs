/*
 * Defines the posted invoice documents and payment vouchers of the domain model. InvoiceDocument
 * holds the shared header, totals, journal links, cancellation state and replacement links.
 * SalesInvoice and PurchaseInvoice add party data and lines through static Create factories, which
 * validate the input, get totals from Compute, copy them with ApplyTotals and build one line per
 * input. Documents start in Posted status; after that, calls only link journal entries, set costs
 * or payment splits, or move the document to Cancelled and link a replacement or correction.
 * Voucher is a separate posted entity that checks its amount, tax and target in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Documents;

/// <summary>
/// رأس مستند الفواتير: لا يُنشأ إلا مرحَّلاً (القاعدة العامة: لا مسودات محاسبية)،
/// ولا يُعدَّل ولا يُحذف بعد الترحيل؛ الإلغاء عكس قيده فقط.
/// </summary>
public abstract class InvoiceDocument : TenantEntity
{
    public string Number { get; private set; } = null!;
    public DateOnly IssueDate { get; private set; }

    public Guid BranchId { get; private set; }
    public Guid WarehouseId { get; private set; }

    public SettlementType Settlement { get; private set; }

    public decimal TotalGross { get; private set; }
    public decimal TotalLineDiscount { get; private set; }
    public decimal DocumentDiscount { get; private set; }
    public decimal TotalNet { get; private set; }
    public decimal TotalTax { get; private set; }
    public decimal GrandTotal { get; private set; }

    public string? Notes { get; private set; }

    public Guid? JournalEntryId { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;

    /// <summary>حالة المستند. المستند يُنشأ مرحَّلاً دائماً.</summary>
    public DocumentStatus Status { get; private set; } = DocumentStatus.Posted;
    /// <summary>
    /// True only after MarkCancelled has run; the guards on cancelling, replacing and correcting
    /// all read this flag.
    /// </summary>
    public bool IsCancelled => Status == DocumentStatus.Cancelled;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? CancelledAt { get; private set; }
    public Guid? CancelledBy { get; private set; }
    public string? CancelReason { get; private set; }

    /// <summary>التعديل = إلغاء + إعادة: الأصل يُربط ببديله والبديل بأصله.</summary>
    public Guid? ReplacedById { get; private set; }
    /// <summary>
    /// Set on the new document by MarkReplaces and points back to the original; ReplacedById on the
    /// original is filled by LinkReplacement or LinkCorrection.
    /// </summary>
    public Guid? ReplacesId { get; private set; }

    /// <summary>
    /// Leaves every property at its default and runs none of the checks in the constructor below.
    /// </summary>
    protected InvoiceDocument() { }

    protected InvoiceDocument(
        Guid tenantId,
        string number,
        DateOnly issueDate,
        Guid branchId,
        Guid warehouseId,
        SettlementType settlement,
        string? notes,
        string idempotencyKey,
        Guid createdBy,
        DateTimeOffset now)
        : base(tenantId)
    {
        // Enum.IsDefined rejects a SettlementType value cast from an integer outside the declared
        // members.
        if (!Enum.IsDefined(settlement))
            throw new DomainException("document.settlement", "طريقة السداد غير صالحة.");

        // Number and IdempotencyKey are required, with length caps of 30 and 100; Notes may be
        // absent but is capped at 500.
        Number = Guard.Required(number, "رقم المستند", 30);
        IssueDate = issueDate;
        BranchId = branchId;
        WarehouseId = warehouseId;
        Settlement = settlement;
        Notes = Guard.Optional(notes, "ملاحظات", 500);
        IdempotencyKey = Guard.Required(idempotencyKey, "مفتاح عدم التكرار", 100);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    /// <summary>
    /// Numbers the lines "1", "2", and so on by position and passes them with the document discount
    /// to InvoiceTaxCalculator; callers read the per-line results back by the same index i, so they
    /// pair result i with input i.
    /// </summary>
    protected static InvoiceTotals Compute(
        IReadOnlyList<DocumentLineInput> lines,
        decimal documentDiscount)
    {
        // An empty line list is rejected before any calculation, so no document is built without
        // lines.
        if (lines.Count == 0)
            throw new DomainException("document.no_lines", "المستند يجب أن يحتوي على سطر واحد على الأقل.");

        // A quantity may have at most four decimal places: 1.2345 passes and 1.23456 throws
        // document.qty_scale.
        if (lines.Any(l => !MoneyMath.HasAtMostScale(l.Quantity, 4)))
            throw new DomainException("document.qty_scale", "الكمية تقبل 4 منازل عشرية كحد أقصى.");

        return InvoiceTaxCalculator.Calculate(
            lines.Select((l, i) => new InvoiceLineInput(
                (i + 1).ToString(CultureInfo.InvariantCulture),
                l.Quantity,
                l.UnitPrice,
                l.LineDiscount,
                l.TaxCategory,
                l.TaxRate,
                l.PriceIncludesTax)).ToList(),
            documentDiscount);
    }

    /// <summary>
    /// Copies the six header totals from the calculator result; this is the only method here that
    /// sets them.
    /// </summary>
    protected void ApplyTotals(InvoiceTotals t)
    {
        TotalGross = t.TotalGross;
        TotalLineDiscount = t.TotalLineDiscount;
        DocumentDiscount = t.DocumentDiscount;
        TotalNet = t.TotalNet;
        TotalTax = t.TotalTax;
        GrandTotal = t.GrandTotal;
    }

    /// <summary>
    /// Stores the id of the posted journal entry and calls Touch; a second call replaces the stored
    /// id.
    /// </summary>
    public void LinkJournal(Guid journalEntryId)
    {
        JournalEntryId = journalEntryId;
        Touch();
    }

    /// <summary>تعديل ترويسة المستند فقط (التاريخ والبيان) دون المساس بقيد أو مخزون أو حالة.</summary>
    protected void ReviseHeader(DateOnly issueDate, string? notes)
    {
        // Only the date and notes change; totals, lines, status and journal links keep their
        // values.
        IssueDate = issueDate;
        Notes = Guard.Optional(notes, "ملاحظات", 500);
        Touch();
    }

    /// <summary>إلغاء المستند — يُستدعى بعد عكس قيده.</summary>
    public virtual void MarkCancelled(string reason, Guid userId, DateTimeOffset now)
    {
        // A second cancellation throws instead of overwriting the reason, time and user.
        if (IsCancelled)
            throw new DomainException("document.already_cancelled", $"المستند {Number} ملغى مسبقاً.");

        // The reason is checked before any field changes, so a blank reason or one over 300
        // characters leaves the document Posted.
        CancelReason = Guard.Required(reason, "سبب التعديل/الإلغاء", 300);
        Status = DocumentStatus.Cancelled;
        CancelledAt = now;
        CancelledBy = userId;
        Touch();
    }

    public void LinkReplacement(Guid replacementId)
    {
        // A replacement can only be linked after cancellation, which matches the
        // cancel-then-reissue flow of an edit.
        if (!IsCancelled)
            throw new DomainException("document.replace_state", "لا يُربط بديل إلا لمستند ملغى.");

        ReplacedById = replacementId;
        Touch();
    }

    public void MarkReplaces(Guid originalId)
    {
        ReplacesId = originalId;
        Touch();
    }

    /// <summary>
    /// Only updates the modification stamp through Touch; no document field changes.
    /// </summary>
    public void MarkAdjusted() => Touch();

    /// <summary>
    /// Links the original to a new document while the original stays active, unlike
    /// LinkReplacement, which needs a cancelled original.
    /// </summary>
    public void LinkCorrection(Guid replacementId)
    {
        if (IsCancelled)
            throw new DomainException("document.correct_state", "المستند ملغى.");

        // ReplacedById can be set only once through this path; a second correction throws
        // document.already_corrected.
        if (ReplacedById is not null)
            throw new DomainException("document.already_corrected", $"المستند {Number} صُحِّح مسبقاً.");

        ReplacedById = replacementId;
        Touch();
    }
}

public sealed class SalesInvoice : InvoiceDocument
{
    public SalesInvoiceKind Kind { get; private set; }
    public DateOnly? DueDate { get; private set; }

    public Guid? CustomerId { get; private set; }
    public string? CustomerName { get; private set; }
    public string? CustomerVatNumber { get; private set; }

    /// <summary>
    /// Sum of the lines' CostAmount values; SetLineCost recomputes it each time a line's cost is
    /// set.
    /// </summary>
    public decimal TotalCost { get; private set; }
    public Guid? CostJournalEntryId { get; private set; }

    public Guid? QuotationId { get; private set; }

    public Guid? SalesOrderId { get; private set; }

    public Guid? PosShiftId { get; private set; }

    public decimal? PaidCash { get; private set; }
    public decimal? PaidCard { get; private set; }

    private readonly List<SalesInvoiceLine> _lines = new();
    /// <summary>
    /// Returns a fresh list sorted by LineNo on every read, so callers cannot change _lines through
    /// it.
    /// </summary>
    public IReadOnlyList<SalesInvoiceLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();

    private SalesInvoice() { }

    private SalesInvoice(
        Guid tenantId, string number, DateOnly issueDate,
        Guid branchId, Guid warehouseId, SettlementType settlement,
        string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, issueDate, branchId, warehouseId, settlement, notes, key, createdBy, now)
    { }

    /// <summary>
    /// Validates kind, customer and due date, computes the totals, then builds the invoice and its
    /// lines; the totals are returned as well so the caller gets the per-line results.
    /// </summary>
    public static (SalesInvoice Invoice, InvoiceTotals Totals) Create(
        Guid tenantId,
        string number,
        SalesInvoiceKind kind,
        DateOnly issueDate,
        DateOnly? dueDate,
        Guid? customerId,
        string? customerName,
        string? customerVatNumber,
        Guid branchId,
        Guid warehouseId,
        SettlementType settlement,
        IReadOnlyList<DocumentLineInput> lines,
        decimal documentDiscount,
        string? notes,
        string idempotencyKey,
        Guid createdBy,
        DateTimeOffset now)
    {
        if (!Enum.IsDefined(kind))
            throw new DomainException("sales.kind", "نوع الفاتورة غير صالح.");

        // A Standard invoice needs a CustomerId, and so does a Credit settlement; other
        // combinations may leave it null.
        if (kind == SalesInvoiceKind.Standard && customerId is null)
            throw new DomainException("sales.standard_customer", "الفاتورة الضريبية القياسية تتطلب تحديد العميل.");

        if (settlement == SettlementType.Credit && customerId is null)
            throw new DomainException("sales.credit_customer", "البيع الآجل يتطلب تحديد العميل.");

        // The due date may equal the issue date; only an earlier date throws.
        if (dueDate is { } d && d < issueDate)
            throw new DomainException("sales.due_date", "تاريخ الاستحقاق يسبق تاريخ الفاتورة.");

        // Totals are computed before the invoice object exists, so a line or scale error throws
        // before anything is built.
        var totals = Compute(lines, documentDiscount);

        var inv = new SalesInvoice(tenantId, number, issueDate, branchId, warehouseId, settlement, notes, idempotencyKey, createdBy, now)
        {
            Kind = kind,
            DueDate = dueDate,
            CustomerId = customerId,
            CustomerName = Guard.Required(customerName, "اسم العميل", 200),
            CustomerVatNumber = customerVatNumber
        };
        inv.ApplyTotals(totals);

        // Lines are numbered from 1 in input order, and each is paired with totals.Lines[i] at the
        // same index.
        for (int i = 0; i < lines.Count; i++)
            inv._lines.Add(new SalesInvoiceLine(tenantId, inv.Id, i + 1, lines[i], totals.Lines[i]));

        return (inv, totals);
    }

    /// <summary>يضبط تكلفة السطر. مجموع التكاليف يجمَّع هنا لتغذية قيد التكلفة.</summary>
    public void SetLineCost(int lineNo, decimal cost)
    {
        // Single throws when no line has this lineNo, and also when more than one does.
        var line = _lines.Single(l => l.LineNo == lineNo);
        line.SetCost(cost);
        // TotalCost is summed again over all lines instead of being adjusted, so setting the same
        // line twice does not count its cost twice.
        TotalCost = _lines.Sum(l => l.CostAmount);
    }

    public void LinkCostJournal(Guid journalEntryId)
    {
        CostJournalEntryId = journalEntryId;
        Touch();
    }

    public void LinkQuotation(Guid quotationId)
    {
        QuotationId = quotationId;
        Touch();
    }

    public void LinkSalesOrder(Guid orderId)
    {
        SalesOrderId = orderId;
        Touch();
    }


    public void AttachPosShift(Guid shiftId)
    {
        PosShiftId = shiftId;
        Touch();
    }

    /// <summary>تقسيم الإجمالي على طرق الدفع — الدفع المختلط يُقسَّم بين النقد والشبكة.</summary>
    public (decimal Cash, decimal Card, decimal Bank, decimal Credit) PaymentSplit => Settlement switch
    {
        SettlementType.Cash => (GrandTotal, 0m, 0m, 0m),
        SettlementType.Card => (0m, GrandTotal, 0m, 0m),
        SettlementType.Bank => (0m, 0m, GrandTotal, 0m),
        SettlementType.Credit => (0m, 0m, 0m, GrandTotal),
        SettlementType.Mixed => (PaidCash ?? 0m, PaidCard ?? 0m, 0m, 0m),
        _ => (0m, 0m, 0m, 0m)
    };

    /// <summary>تقسيم الدفع المختلط وحده — الجزءان يساوي مجموعهما الإجمالي تماماً.</summary>
    public void SetMixedPayment(decimal card)
    {
        // Only Mixed-settlement invoices accept a split; PaymentSplit reads PaidCash and PaidCard
        // only for Mixed and reports zero for both until this method has run.
        if (Settlement != SettlementType.Mixed)
            throw new DomainException("settlement.mixed", "الفاتورة ليست بدفع مختلط.");

        // The card amount is rounded first and must then lie strictly between zero and GrandTotal.
        // With GrandTotal 100 and card 30, PaidCard becomes 30 and PaidCash 70; a card amount of 0
        // or 100 throws.
        card = MoneyMath.Round(card);
        if (card <= 0m || card >= GrandTotal)
            throw new DomainException("settlement.mixed_split", "مبلغ الشبكة في الدفع المختلط يجب أن يكون أكبر من صفر وأقل من الإجمالي.");

        PaidCard = card;
        // Cash is taken as the remainder, so the two parts add up to GrandTotal exactly.
        PaidCash = GrandTotal - card;
        Touch();
    }
}

public sealed class PurchaseInvoice : InvoiceDocument
{
    /// <summary>علامة الإلغاء تُلحق برقم فاتورة المورد عند الإلغاء كي يمكن إعادة استخدام الرقم نفسه.</summary>
    public const string CancelledMarker = "[ملغاة]";

    public Guid SupplierId { get; private set; }
    public string SupplierName { get; private set; } = null!;

    public string SupplierInvoiceNumber { get; private set; } = null!;
    public DateOnly? DueDate { get; private set; }

    public Guid? PurchaseOrderId { get; private set; }

    private readonly List<PurchaseInvoiceLine> _lines = new();
    public IReadOnlyList<PurchaseInvoiceLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();

    public void LinkPurchaseOrder(Guid orderId)
    {
        PurchaseOrderId = orderId;
        Touch();
    }

    private PurchaseInvoice() { }

    private PurchaseInvoice(
        Guid tenantId, string number, DateOnly issueDate,
        Guid branchId, Guid warehouseId, SettlementType settlement,
        string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, issueDate, branchId, warehouseId, settlement, notes, key, createdBy, now)
    { }

    public static (PurchaseInvoice Invoice, InvoiceTotals Totals) Create(
        Guid tenantId,
        string number,
        DateOnly issueDate,
        DateOnly? dueDate,
        Guid supplierId,
        string supplierName,
        string supplierInvoiceNumber,
        Guid branchId,
        Guid warehouseId,
        SettlementType settlement,
        IReadOnlyList<DocumentLineInput> lines,
        decimal documentDiscount,
        string? notes,
        string idempotencyKey,
        Guid createdBy,
        DateTimeOffset now)
    {
        // Any line with IsStock false rejects the whole invoice; as the message says, services and
        // expenses go through a payment voucher instead.
        if (lines.Any(l => !l.IsStock))
            throw new DomainException("purchase.service_line",
                "فاتورة المشتريات للأصناف المخزنية. سجّل الخدمات والمصروفات بسند صرف على حساب المصروف.");

        var totals = Compute(lines, documentDiscount);

        // SupplierName and SupplierInvoiceNumber are required, with caps of 200 and 50 characters.
        var inv = new PurchaseInvoice(tenantId, number, issueDate, branchId, warehouseId, settlement, notes, idempotencyKey, createdBy, now)
        {
            SupplierId = supplierId,
            SupplierName = Guard.Required(supplierName, "اسم المورد", 200),
            SupplierInvoiceNumber = Guard.Required(supplierInvoiceNumber, "رقم فاتورة المورد", 50),
            DueDate = dueDate
        };
        inv.ApplyTotals(totals);

        for (int i = 0; i < lines.Count; i++)
        {
            var l = new PurchaseInvoiceLine(tenantId, inv.Id, i + 1, lines[i], totals.Lines[i]);
            // Each purchase line's cost is set to the NetAmount of its calculator result at the
            // same index.
            l.SetCost(totals.Lines[i].NetAmount);
            inv._lines.Add(l);
        }

        return (inv, totals);
    }

    public override void MarkCancelled(string reason, Guid userId, DateTimeOffset now)
    {
        // Base cancellation runs first, so an invoice that is already cancelled throws before the
        // supplier number changes.
        base.MarkCancelled(reason, userId, now);
        // Appends CancelledMarker and the document Number to the supplier number. For supplier
        // number INV-7 and Number PI-12, the stored value becomes "INV-7", a space, the marker, a
        // space and "PI-12", which frees INV-7 for a new invoice.
        SupplierInvoiceNumber = $"{SupplierInvoiceNumber} {CancelledMarker} {Number}";
    }

    public string OriginalSupplierInvoiceNumber
    {
        get
        {
            // Searches for a space followed by CancelledMarker using an ordinal match; in the
            // example above the match is at index 5, and the getter returns INV-7. For an active
            // invoice, or when the marker is missing or at index 0, the stored number is returned
            // unchanged.
            var markerAt = SupplierInvoiceNumber.IndexOf(" " + CancelledMarker, StringComparison.Ordinal);
            return IsCancelled && markerAt > 0 ? SupplierInvoiceNumber[..markerAt] : SupplierInvoiceNumber;
        }
    }
}

/// <summary>سند الصرف / القبض.</summary>
public sealed class Voucher : TenantEntity
{
    public string Number { get; private set; } = null!;
    public VoucherDirection Direction { get; private set; }
    public DateOnly Date { get; private set; }

    /// <summary>
    /// May be any SettlementType except Credit, which the constructor rejects.
    /// </summary>
    public SettlementType Method { get; private set; }

    public VoucherTarget Target { get; private set; }
    public Guid? PartyId { get; private set; }
    public string? PartyName { get; private set; }
    public Guid? AccountId { get; private set; }

    public decimal Amount { get; private set; }

    public DocumentStatus Status { get; private set; } = DocumentStatus.Posted;

    /// <summary>مكوّن ضريبة المدخلات ضمن <see cref="Amount"/> — يُسمح به في سندات الصرف على حساب فقط.</summary>
    public decimal VatAmount { get; private set; }

    /// <summary>الصافي — المبلغ ناقص الضريبة.</summary>
    public decimal NetAmount => Amount - VatAmount;

    public string Description { get; private set; } = null!;
    public string? Reference { get; private set; }

    public Guid? JournalEntryId { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private Voucher() { }

    public Voucher(
        Guid tenantId, string number, VoucherDirection direction, DateOnly date,
        SettlementType method,
        VoucherTarget target, Guid? partyId, string? partyName, Guid? accountId,
        decimal amount, decimal vatAmount, string description, string? reference,
        string idempotencyKey, Guid createdBy, DateTimeOffset now)
        : base(tenantId)
    {
        // السند حركة مقبوضات/مدفوعات فعلية — لا يكون آجلاً
        if (method == SettlementType.Credit)
            throw new DomainException("voucher.method", "السند يكون نقداً أو عبر البنك.");

        // Amount must be positive with at most two decimals: 10.5 passes, while 0 and 10.555
        // throw.
        if (amount <= 0m || !MoneyMath.HasAtMostScale(amount, 2))
            throw new DomainException("voucher.amount", "المبلغ يجب أن يكون أكبر من صفر وبمنزلتين عشريتين كحد أقصى.");

        // VAT must be zero or more and strictly below Amount, so NetAmount stays above zero; an
        // amount of 115 with VAT 15 gives NetAmount 100.
        if (vatAmount < 0m || vatAmount >= amount || !MoneyMath.HasAtMostScale(vatAmount, 2))
            throw new DomainException("voucher.vat", "مبلغ الضريبة غير صالح.");

        // Non-zero VAT is allowed only on a Payment whose target is an Account; receipts and
        // vouchers for a customer or supplier must carry zero VAT.
        if (vatAmount > 0m && (direction != VoucherDirection.Payment || target != VoucherTarget.Account))
            throw new DomainException("voucher.vat_target", "ضريبة المدخلات تُسجَّل في سندات الصرف على حساب مصروف فقط.");

        // Customer and Supplier targets need a PartyId, and an Account target needs an AccountId;
        // any other combination is stored as given.
        if (target is VoucherTarget.Customer or VoucherTarget.Supplier && partyId is null)
            throw new DomainException("voucher.party", "حدد العميل أو المورد.");

        if (target == VoucherTarget.Account && accountId is null)
            throw new DomainException("voucher.account", "حدد الحساب المقابل.");

        // Number, Description and IdempotencyKey are required, with caps of 30, 300 and 100;
        // PartyName and Reference are optional.
        Number = Guard.Required(number, "رقم السند", 30);
        Direction = direction;
        Date = date;
        Method = method;
        Target = target;
        PartyId = partyId;
        PartyName = Guard.Optional(partyName, "الاسم", 200);
        AccountId = accountId;
        Amount = amount;
        VatAmount = vatAmount;
        Description = Guard.Required(description, "البيان", 300);
        Reference = Guard.Optional(reference, "المرجع", 100);
        IdempotencyKey = Guard.Required(idempotencyKey, "مفتاح عدم التكرار", 100);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    /// <summary>
    /// Stores the id of the posted journal entry; a later call replaces it.
    /// </summary>
    public void LinkJournal(Guid journalEntryId)
    {
        JournalEntryId = journalEntryId;
        Touch();
    }
}
