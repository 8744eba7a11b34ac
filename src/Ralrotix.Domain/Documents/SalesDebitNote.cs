/*
 * Issues a sales debit note that raises amounts on an existing sales invoice. Create first
 * validates the type, the invoice state, the date, the settlement, duplicate lines and the
 * per-type line rules. It then builds one note line for each referenced original line and sums the
 * totals. For a quantity increase the net amount is derived pro rata from the original line. For
 * other types the requested increase is used as given, and a discount correction is capped by the
 * discount still uncorrected after earlier notes. After creation, SetLineCost, LinkJournal and
 * LinkCostJournal fill in cost and journal references, and each of them calls Touch.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Documents;

public sealed class SalesDebitNote : TenantEntity
{
    public string Number { get; private set; } = null!;
    /// <summary>
    /// This default is always overwritten by the type passed to Create.
    /// </summary>
    public DebitNoteType DebitType { get; private set; } = DebitNoteType.PriceDifference;
    public DateOnly IssueDate { get; private set; }
    public Guid OriginalInvoiceId { get; private set; }
    public string OriginalNumber { get; private set; } = null!;
    public Guid? PartyId { get; private set; }
    public string? PartyName { get; private set; }
    public string? PartyVatNumber { get; private set; }
    public Guid BranchId { get; private set; }
    /// <summary>
    /// Set only for quantity-increase notes; financial corrections carry no warehouse.
    /// </summary>
    public Guid? WarehouseId { get; private set; }
    public SettlementType Settlement { get; private set; }

    /// <summary>حالة الإشعار — تبدأ مرحَّلة.</summary>
    public DocumentStatus Status { get; private set; } = DocumentStatus.Posted;
    public decimal TotalNet { get; private set; }
    public decimal TotalTax { get; private set; }
    public decimal GrandTotal { get; private set; }
    public decimal TotalCost { get; private set; }
    public string Reason { get; private set; } = null!;
    public string? Notes { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public Guid? CostJournalEntryId { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    private readonly List<SalesDebitNoteLine> _lines = [];
    /// <summary>
    /// Builds a new sorted list on every read, so changes made to the returned list do not reach
    /// _lines.
    /// </summary>
    public IReadOnlyList<SalesDebitNoteLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();

    /// <summary>ضريبة: الإشعار المدين إما يُفصح عن سببه (المادة 53/4-ث) — وسم "فرق سعر".</summary>
    public string ZatcaReason =>
        Reason.StartsWith(DebitNoteTypes.Label(DebitType), StringComparison.Ordinal)
            ? Reason : DebitNoteTypes.Label(DebitType) + ": " + Reason;
    private SalesDebitNote() { }

    /// <param name="original">الفاتورة الأصلية (مرجع BillingReference ضريبياً).</param>
    /// <param name="lines">الزيادات المرجعة لأسطر الفاتورة الأصلية.</param>
    /// <param name="previous">إشعارات مدينة سابقة (غير ملغاة) على نفس الفاتورة وأنواعها:
    ///     لا يُسمح لمجموع التصحيحات على سطر بتجاوزه (تصحيح خصم <= الخصم الممنوح...).</param>
    public static SalesDebitNote Create(Guid tenantId, string number, DateOnly date, SalesInvoice original,
        IReadOnlyList<DebitNoteLineInput> lines, SettlementType settlement,
        string reason, string? notes, string key, Guid createdBy, DateTimeOffset now,
        DebitNoteType type = DebitNoteType.PriceDifference,
        IEnumerable<(DebitNoteType Type, SalesDebitNoteLine Line)>? previous = null)
    {
        if (!Enum.IsDefined(type))
            throw new DomainException("debit.type", "اختر نوع الإشعار المدين.");
        if (original.IsCancelled)
            throw new DomainException("debit.original_cancelled", "الفاتورة " + original.Number + " ملغاة ولا يصدر عليها إشعار.");
        // A note may share its date with the invoice but may not be dated earlier.
        if (date < original.IssueDate) throw new DomainException("debit.date", "تاريخ الإشعار لا يسبق تاريخ الفاتورة الأصلية.");
        // Mixed settlement is rejected, and so are undefined enum values, so the note has exactly
        // one settlement method.
        if (settlement == SettlementType.Mixed || !Enum.IsDefined(settlement))
            throw new DomainException("debit.settlement", "اختر طريقة سداد واحدة للإشعار.");
        // An invoice without a CustomerId (a walk-in sale) cannot be settled on account.
        if (settlement == SettlementType.Credit && original.CustomerId is null)
            throw new DomainException("debit.credit_walkin", "إشعار على فاتورة عميل نقدي يُحصّل نقداً أو عبر البنك، لا على الحساب.");
        // Duplicates are detected by original line number before any line is processed.
        if (lines.GroupBy(l => l.OriginalLineNo).Any(g => g.Count() > 1))
            throw new DomainException("debit.duplicate", "السطر الواحد يُذكر مرة واحدة في الإشعار.");

        var isQty = type == DebitNoteType.QuantityIncrease;
        if (isQty)
        {
            // A quantity increase needs at least one line, and every line needs a positive
            // quantity with at most 4 decimals.
            if (lines.Count == 0 || lines.Any(l => l.Quantity <= 0))
                throw new DomainException("debit.qty", "أدخل كمية إضافية موجبة لسطر واحد على الأقل.");
            if (lines.Any(l => !MoneyMath.HasAtMostScale(l.Quantity, 4)))
                throw new DomainException("document.qty_scale", "الكمية تقبل 4 منازل عشرية كحد أقصى.");
        }
        else
        {
            // Financial corrections need a positive NetIncrease on every line and a quantity of
            // exactly zero.
            if (lines.Count == 0 || lines.Any(l => l.NetIncrease <= 0))
                throw new DomainException("debit.lines", "أدخل مبلغ زيادة موجباً لسطر واحد على الأقل.");
            if (lines.Any(l => l.Quantity != 0))
                throw new DomainException("debit.qty_not_allowed",
                    "إشعار «" + DebitNoteTypes.Label(type) + "» تصحيح مالي لا يغيّر الكمية ولا يحرّك المخزون. " +
                    "لزيادة الكمية اختر «زيادة الكمية».");
        }
        // The tenant check runs only after all line validations, so a bad line reports its own
        // error first.
        if (tenantId == Guid.Empty) throw new DomainException("tenant.required", "معرّف المنشأة مطلوب.");

        // The note is built before its lines because each line receives note.Id.
        var note = new SalesDebitNote
        {
            TenantId = tenantId,
            Number = Guard.Required(number, "رقم المستند", 30),
            DebitType = type,
            IssueDate = date,
            OriginalInvoiceId = original.Id,
            OriginalNumber = original.Number,
            PartyId = original.CustomerId,
            PartyName = original.CustomerName,
            PartyVatNumber = original.CustomerVatNumber,
            BranchId = original.BranchId,
            WarehouseId = isQty ? original.WarehouseId : null,
            Settlement = settlement,
            Reason = Guard.Required(reason, "سبب الإشعار", 300),
            Notes = Guard.Optional(notes, "ملاحظات", 500),
            IdempotencyKey = Guard.Required(key, "مفتاح عدم التكرار", 100),
            CreatedBy = createdBy, CreatedAt = now
        };

        // الإشعارات السابقة (التي لم تُلغَ) — لقياس المتبقي من كل تصحيح على السطر.
        var prev = (previous ?? []).ToList();
        var typeLabel = isQty ? "كمية إضافية" : DebitNoteTypes.Label(type);
        // Note lines are renumbered 1, 2, 3… in order of original line number, so they do not keep
        // the invoice's line numbers.
        var no = 0;
        foreach (var l in lines.OrderBy(x => x.OriginalLineNo))
        {
            var orig = original.Lines.FirstOrDefault(x => x.LineNo == l.OriginalLineNo)
                       ?? throw new DomainException("debit.line", $"السطر {l.OriginalLineNo} غير موجود في الفاتورة {original.Number}.");
            decimal net;
            if (isQty)
            {
                // A pro-rata price needs a positive original quantity and net amount; a zero-value
                // line would otherwise divide by zero or yield nothing.
                if (orig.Quantity <= 0 || orig.NetAmount <= 0)
                    throw new DomainException("debit.qty_price", "«" + orig.Description + "»: لا يوجد سعر وحدة في الأصل تُحسب به الكمية الإضافية.");
                // Example: original net 100 for quantity 4, with an extra quantity of 1, gives 100
                // × 1 / 4 = 25. A very small extra quantity can round to 0, which the next check
                // rejects.
                net = MoneyMath.Round(orig.NetAmount * l.Quantity / orig.Quantity);
                if (net <= 0)
                    throw new DomainException("debit.qty_small", "«" + orig.Description + "»: قيمة الكمية الإضافية أقل من هللة.");
            }
            else
            {
                net = l.NetIncrease;
                if (type == DebitNoteType.DiscountCorrection)
                {
                    // The discount granted is the line's own discount plus its share of the
                    // document discount; done sums the NetAmount of earlier discount-correction
                    // lines that point to the same original line number.
                    var disc = orig.LineDiscount + orig.DocumentDiscountShare;
                    var done = prev.Where(p => p.Type == DebitNoteType.DiscountCorrection && p.Line.OriginalLineNo == orig.LineNo).Sum(p => p.Line.NetAmount);
                    if (disc <= 0)
                        throw new DomainException("debit.no_discount", "«" + orig.Description + "»: لم يُمنح خصم على هذا السطر في الفاتورة الأصلية.");
                    // Example: granted 50 and already corrected 20 leaves 30, so a request of 40
                    // throws, while a request of exactly 30 is allowed.
                    if (net > disc - done)
                        throw new DomainException("debit.discount_exceeds",
                            $"«{orig.Description}»: تصحيح الخصم لا يتجاوز الخصم الممنوح المتبقي {disc - done:N2} (الممنوح {disc:N2}، صُحّح منه {done:N2}).");
                }
            }
            // Financial corrections pass a quantity of 0 so that no quantity change is recorded.
            // The type label is stored on each line.
            note._lines.Add(new SalesDebitNoteLine(tenantId, note.Id, ++no, orig, isQty ? l.Quantity : 0m, net, l.Description, typeLabel));
        }
        // The totals are summed from the built lines. TotalCost stays zero here until SetLineCost
        // is called.
        note.TotalNet = note._lines.Sum(x => x.NetAmount);
        note.TotalTax = note._lines.Sum(x => x.TaxAmount);
        note.GrandTotal = note.TotalNet + note.TotalTax;
        return note;
    }

    public void SetLineCost(int lineNo, decimal cost)
    {
        // Single throws if no line or more than one line has this number. TotalCost is then
        // re-summed over all lines rather than adjusted incrementally.
        _lines.Single(l => l.LineNo == lineNo).SetCost(cost);
        TotalCost = _lines.Sum(l => l.CostAmount);
        Touch();
    }
    /// <summary>
    /// Each link overwrites any earlier id and calls Touch.
    /// </summary>
    public void LinkJournal(Guid id) { JournalEntryId = id; Touch(); }
    public void LinkCostJournal(Guid id) { CostJournalEntryId = id; Touch(); }
}
