/*
 * Moves a workshop job through its statuses. Open starts it, and saving a quotation makes it
 * Quoted. Customer approval makes it Approved, or InProgress if parts were already issued. Issuing
 * parts makes it InProgress, then Complete makes it Completed. Invoicing makes it Invoiced or
 * Closed, and payments close it. Cancel is the exit before invoicing. Approval is a snapshot keyed
 * by the quotation fingerprint, and saving a quote with another fingerprint clears it and resets
 * to Quoted. Part moves form a ledger whose net per product limits returns and blocks
 * cancellation.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Workshop;

/// <summary>
/// أمر شغل ورشة. الدورة: مفتوح ← عرض سعر ← موافقة العميل ← صرف قطع ← تنفيذ ← فاتورة ← إقفال.
/// </summary>
public sealed class WorkOrder : TenantEntity
{
    public string Number { get; private set; } = default!;
    public Guid VehicleId { get; private set; }
    /// <summary>منسوخ من مالك السيارة عند الفتح.</summary>
    public Guid CustomerId { get; private set; }
    public WorkOrderStatus Status { get; private set; }
    public DateTimeOffset ReceivedAt { get; private set; }
    public DateOnly ReceivedDate { get; private set; }
    public int? OdometerIn { get; private set; }
    public string Complaint { get; private set; } = default!;
    public string? Diagnosis { get; private set; }
    public string? Technician { get; private set; }
    public DateOnly? PromisedDate { get; private set; }
    public string? Notes { get; private set; }

    /// <summary>مرجع عرض السعر الحالي المرتبط بهذا الأمر.</summary>
    public Guid? QuotationId { get; private set; }
    public string? QuotationNumber { get; private set; }

    // ── لقطة موافقة العميل المثبتة على الأمر ──
    public DateTimeOffset? ApprovedAt { get; private set; }
    public string? ApprovedByName { get; private set; }
    public ApprovalMethod? ApprovalMethod { get; private set; }
    public string? ApprovalNote { get; private set; }
    public decimal? ApprovedTotal { get; private set; }
    /// <summary>بصمة العرض المعتمد؛ حفظ عرض ببصمة مختلفة يُسقط الموافقة.</summary>
    public string? ApprovedFingerprint { get; private set; }
    public Guid? ApprovalRecordedBy { get; private set; }

    // ── الفوترة والإقفال ──
    public DateTimeOffset? CompletedAt { get; private set; }
    public Guid? InvoiceId { get; private set; }
    public string? InvoiceNumber { get; private set; }
    public decimal InvoiceTotal { get; private set; }
    public decimal PaidAmount { get; private set; }
    /// <summary>
    /// The value is clamped at zero. With an invoice of 100 and 120 paid, it gives 0 rather than
    /// -20.
    /// </summary>
    public decimal Outstanding => Math.Max(0m, InvoiceTotal - PaidAmount);

    public DateTimeOffset? CancelledAt { get; private set; }
    public string? CancelReason { get; private set; }

    /// <summary>
    /// This depends only on the fingerprint, not on Status. ClearApproval sets it back to false.
    /// </summary>
    public bool IsApproved => ApprovedFingerprint is not null;

    public bool IsFinal =>
        Status is WorkOrderStatus.Invoiced or WorkOrderStatus.Closed or WorkOrderStatus.Cancelled;

    /// <summary>دفتر القطع المصروفة (حركات تحويل داخلي).</summary>
    public IReadOnlyList<WorkOrderPartMove> PartMoves =>
        _partMoves.OrderBy(m => m.CreatedAt).ToList();
    /// <summary>
    /// Only AddPartMove appends to this list. PartMoves builds a new list sorted by CreatedAt on
    /// each read, and OrderBy keeps equal times in insertion order.
    /// </summary>
    private readonly List<WorkOrderPartMove> _partMoves = new();

    public string IdempotencyKey { get; private set; } = default!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private WorkOrder() { }
    private WorkOrder(Guid tenantId) : base(tenantId) { }

    public static WorkOrder Open(Guid tenantId, string number, Vehicle vehicle,
        DateTimeOffset receivedAt, DateOnly receivedDate, int? odometer, string complaint,
        string? technician, DateOnly? promised, string? notes, string key, Guid userId, DateTimeOffset now)
    {
        if (!vehicle.IsActive) throw new DomainException("workorder.vehicle_inactive", "السيارة موقوفة.");
        // A promised date equal to the received date is allowed, and one a day earlier throws.
        if (promised is { } p && p < receivedDate)
            throw new DomainException("workorder.promised", "موعد التسليم يسبق تاريخ الاستقبال.");
        // CustomerId is copied from the vehicle at opening, so a later change of owner does not
        // move the order.
        var wo = new WorkOrder(tenantId)
        {
            Number = Guard.Required(number, "رقم أمر الشغل", 40),
            VehicleId = vehicle.Id,
            CustomerId = vehicle.CustomerId,
            Status = WorkOrderStatus.Open,
            ReceivedAt = receivedAt,
            ReceivedDate = receivedDate,
            OdometerIn = odometer,
            Complaint = Guard.Required(complaint, "شكوى العميل / المطلوب", 1000),
            Technician = Guard.Optional(technician, "الفني", 100),
            PromisedDate = promised,
            Notes = Guard.Optional(notes, "ملاحظات", 1000),
            IdempotencyKey = Guard.Required(key, "مفتاح العملية", 100),
            CreatedBy = userId,
            CreatedAt = now,
        };
        // قراءة العداد عند الزيارة تبقى مرجعاً للمركبة
        if (odometer is { } km) vehicle.RecordOdometer(km);
        return wo;
    }

    public void UpdateDetails(string complaint, string? diagnosis, string? technician,
        DateOnly? promised, string? notes)
    {
        // UpdateDetails never changes Status, so editing details after approval keeps the
        // approval.
        EnsureNotFinal();
        if (promised is { } p && p < ReceivedDate)
            throw new DomainException("workorder.promised", "موعد التسليم يسبق تاريخ الاستقبال.");
        Complaint = Guard.Required(complaint, "شكوى العميل / المطلوب", 1000);
        Diagnosis = Guard.Optional(diagnosis, "التشخيص", 2000);
        Technician = Guard.Optional(technician, "الفني", 100);
        PromisedDate = promised;
        Notes = Guard.Optional(notes, "ملاحظات", 1000);
        Touch();
    }

    /// <summary>بعد حفظ عرض سعر للأمر. إن تغير العرض تسقط أي موافقة سابقة.</summary>
    public void QuoteSaved(Guid quotationId, string quotationNumber, string fingerprint)
    {
        EnsureNotFinal();
        // An order binds to one quotation. The first call binds it, a different id throws, and the
        // same id may be saved again.
        if (QuotationId is { } existing && existing != quotationId)
            throw new DomainException("workorder.quotation", "لأمر الشغل عرض سعر آخر.");
        QuotationId = quotationId;
        QuotationNumber = quotationNumber;
        // If the fingerprint matches, the approval and the current status stay, for example
        // InProgress. Otherwise the approval is cleared and the status drops to Quoted, even with
        // parts already issued. For example, approved with "A" and saved with "B" means positive
        // issues are refused until Approve runs again.
        if (ApprovedFingerprint is not null && ApprovedFingerprint == fingerprint)
        {
            Touch(); // إعادة حفظ مطابقة: الموافقة باقية
            return;
        }
        ClearApproval();
        Status = WorkOrderStatus.Quoted;
        Touch();
    }

    /// <summary>موافقة العميل المسجلة يدوياً.</summary>
    public void Approve(string approvedByName, ApprovalMethod method, string? note,
        decimal total, string fingerprint, Guid userId, DateTimeOffset now)
    {
        // Approve is accepted only from Quoted. An Open order gets the "quote first" message, and
        // every other status gets the other message.
        if (Status != WorkOrderStatus.Quoted)
            throw new DomainException("workorder.approve_state",
                Status == WorkOrderStatus.Open
                    ? "أعدّ عرض السعر أولاً ثم سجّل موافقة العميل."
                    : "عرض السعر الحالي معتمد مسبقاً أو أن أمر الشغل مغلق.");
        // This rejects values cast from numbers outside the named members, such as
        // (ApprovalMethod)99.
        if (!Enum.IsDefined(typeof(ApprovalMethod), method))
            throw new DomainException("workorder.approval_method", "طريقة الموافقة غير صالحة.");
        ApprovedByName = Guard.Required(approvedByName, "اسم من وافق", 120);
        ApprovalMethod = method;
        ApprovalNote = Guard.Optional(note, "ملاحظة الموافقة", 500);
        // The total and fingerprint are stored as passed. Nothing here compares them with the
        // quotation.
        ApprovedTotal = total;
        ApprovedFingerprint = fingerprint;
        ApprovalRecordedBy = userId;
        ApprovedAt = now;
        // القطع المصروفة سابقاً تحتفظ بحالتها العملية
        Status = _partMoves.Count > 0 ? WorkOrderStatus.InProgress : WorkOrderStatus.Approved;
        Touch();
    }

    /// <summary>قطعة مصروفة/مرتجعة بعد اكتمال تحويل داخلي. الموجب يستهلك الموافقة.</summary>
    public void AddPartMove(Guid productId, decimal quantity, Guid transferId,
        string transferNumber, DateOnly date, DateTimeOffset now)
    {
        EnsureNotFinal();
        if (quantity == 0m) throw new DomainException("workorder.qty", "الكمية يجب ألا تكون صفراً.");
        // Returns need no approval, so parts can come back after a requote has cleared the
        // approval.
        if (quantity > 0 && !IsApproved)
            throw new DomainException("workorder.not_approved", "لا تُصرف قطع قبل موافقة العميل على عرض السعر.");
        // The check is per product. With 5 issued, a return of -3 leaves a net of 2 and passes,
        // but -6 would make it -1 and throws.
        if (quantity < 0 && IssuedQuantity(productId) + quantity < 0m)
            throw new DomainException("workorder.return_qty", "كمية الإرجاع أكبر من المصروف لهذا الأمر.");
        _partMoves.Add(new WorkOrderPartMove(TenantId, Id, productId, quantity, transferId, transferNumber, date, now));
        // Issuing after Complete reopens the order to InProgress. Returns never change the status.
        if (quantity > 0 && Status is WorkOrderStatus.Approved or WorkOrderStatus.Completed)
            Status = WorkOrderStatus.InProgress;
        Touch();
    }

    /// <summary>صافي ما صُرف من صنف على هذا الأمر (صرف موجب + إرجاع سالب).</summary>
    public decimal IssuedQuantity(Guid productId) =>
        _partMoves.Where(m => m.ProductId == productId).Sum(m => m.Quantity);

    /// <summary>
    /// Products whose moves cancel out still appear here, with a value of 0.
    /// </summary>
    public IReadOnlyDictionary<Guid, decimal> IssuedByProduct() =>
        _partMoves.GroupBy(m => m.ProductId).ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));

    /// <summary>إنهاء العمل (ما سبق الفاتورة). يُقبل بعد موافقة العميل وقبل الفوترة.</summary>
    public void Complete(DateTimeOffset now)
    {
        // Calling this twice fails the second time, because Completed is not an accepted starting
        // status.
        if (Status is not (WorkOrderStatus.Approved or WorkOrderStatus.InProgress))
            throw new DomainException("workorder.complete_state", "يُنهى العمل بعد موافقة العميل وقبل الفوترة.");
        Status = WorkOrderStatus.Completed;
        CompletedAt = now;
        Touch();
    }

    public void Invoiced(Guid invoiceId, string invoiceNumber, decimal total, bool paidInFull, DateTimeOffset now)
    {
        // Invoicing happens once, because the first call leaves the order Invoiced or Closed, and
        // both are rejected here. Complete may be skipped, and ??= keeps an earlier CompletedAt.
        if (Status is not (WorkOrderStatus.Approved or WorkOrderStatus.InProgress or WorkOrderStatus.Completed))
            throw new DomainException("workorder.invoice_state", "تصدر الفاتورة بعد موافقة العميل، ومرة واحدة فقط.");
        InvoiceId = invoiceId;
        InvoiceNumber = invoiceNumber;
        InvoiceTotal = total;
        CompletedAt ??= now;
        // Paid in full closes the order at once with PaidAmount equal to the total. Otherwise it
        // stays Invoiced with nothing paid.
        PaidAmount = paidInFull ? total : 0m;
        Status = paidInFull ? WorkOrderStatus.Closed : WorkOrderStatus.Invoiced;
        Touch();
    }

    /// <summary>مبلغ من مستند سداد أو تسوية. الزائد يُمنع: إشعار الدائن يُصدَر من المبيعات.</summary>
    public void PaymentReceived(decimal amount)
    {
        if (Status != WorkOrderStatus.Invoiced)
            throw new DomainException("workorder.payment_state", "لا يوجد مبلغ مستحق على أمر الشغل.");
        if (amount <= 0m) throw new DomainException("workorder.payment_amount", "المبلغ يجب أن يكون أكبر من صفر.");
        // For example, with an invoice of 1000 and 400 paid, Outstanding is 600. A payment of 700
        // throws, while 600 closes the order.
        if (amount > Outstanding)
            throw new DomainException("workorder.overpay", $"المبلغ أكبر من المتبقي ({Outstanding:N2}).");
        PaidAmount += amount;
        if (PaidAmount >= InvoiceTotal) Status = WorkOrderStatus.Closed;
        Touch();
    }

    public void Cancel(string reason, DateTimeOffset now)
    {
        // A Completed order can still be cancelled. Only Invoiced and Closed are blocked here.
        if (Status is WorkOrderStatus.Invoiced or WorkOrderStatus.Closed)
            throw new DomainException("workorder.cancel_invoiced",
                "أمر الشغل مفوتر: صحّح الفاتورة بإشعار دائن أو مرتجع من شاشة المبيعات.");
        if (Status == WorkOrderStatus.Cancelled)
            throw new DomainException("workorder.cancelled", "أمر الشغل ملغى مسبقاً.");
        // Every product's net must be zero. 4 issued and 4 returned passes, but 4 issued and 3
        // returned throws.
        if (IssuedByProduct().Any(kv => kv.Value != 0m))
            throw new DomainException("workorder.cancel_parts", "أرجع القطع المصروفة إلى المستودع قبل إلغاء أمر الشغل.");
        CancelReason = Guard.Required(reason, "سبب الإلغاء", 300);
        CancelledAt = now;
        Status = WorkOrderStatus.Cancelled;
        Touch();
    }

    /// <summary>
    /// Status is left alone here, so the caller must set it.
    /// </summary>
    private void ClearApproval()
    {
        ApprovedAt = null; ApprovedByName = null; ApprovalMethod = null; ApprovalNote = null;
        ApprovedTotal = null; ApprovedFingerprint = null; ApprovalRecordedBy = null;
    }

    private void EnsureNotFinal()
    {
        // This guards UpdateDetails, QuoteSaved and AddPartMove. Approve, Complete, Invoiced,
        // PaymentReceived and Cancel check the status themselves.
        if (IsFinal) throw new DomainException("workorder.final",
            Status == WorkOrderStatus.Cancelled
                ? "أمر الشغل ملغى."
                : "أمر الشغل مفوتر ولا يُعدّل. التصحيح بإشعار دائن/مدين أو مرتجع من شاشة المبيعات.");
    }
}
