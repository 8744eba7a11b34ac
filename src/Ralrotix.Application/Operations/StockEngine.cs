/*
 * Turns a prefix and a date into the next document number, and posts stock receipts and issues
 * against per-product, per-warehouse balances. DocumentNumbering first refuses sales-sequence
 * numbers while the current e-invoice device is held. It then resolves the fiscal period and year
 * for the date, and draws the next value from a sequence keyed by prefix and year name.
 * StockEngine keeps one StockBalance per (product, warehouse) for its whole lifetime. Every
 * receive or issue changes that shared balance and adds a StockMovement that records the balance
 * quantity after the change, so later reads and postings on the same engine see earlier ones.
 */
using System.Globalization;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.Operations;

/// <summary>ملخص تطبيق الجرد.</summary>
public sealed record StockCountResult(Guid Id, string Number, decimal Gain, decimal Loss, int ChangedLines, bool AlreadyExisted);

/// <summary>مُرقّم مستندات متسلسل عبر كل الكيانات (مبيعات/مشتريات/عروض/إرجاع).</summary>
public sealed class DocumentNumbering
{
    private readonly IFiscalRepository _fiscal;
    private readonly INumberSequenceRepository _sequences;
    /// <summary>
    /// Optional; when null the e-invoice hold check in NextAsync is skipped entirely.
    /// </summary>
    private readonly IDocumentRepository? _documents;

    public DocumentNumbering(IFiscalRepository fiscal, INumberSequenceRepository sequences, IDocumentRepository? documents = null)
    {
        _fiscal = fiscal;
        _sequences = sequences;
        _documents = documents;
    }

    /// <summary>الرقم التالي: PREFIX-YEAR-SEQ6، بتسلسل مستقل لكل بادئة وسنة مالية.
    /// أرقام فواتير المبيعات والمرتجعات لا تُصدر ما دام جهاز الفوترة الإلكترونية الحالي موقوفاً.</summary>
    public async Task<string> NextAsync(Guid tenantId, string prefix, DateOnly date, CancellationToken ct)
    {
        // التحقق أولاً من إيقاف جهاز الفوترة الإلكترونية
        if (_documents != null && EInvoiceContinuity.IsSalesSequence(prefix))
        {
            // Reached only for prefixes that EInvoiceContinuity treats as sales sequences; a
            // missing device does not block numbering.
            var device = await _documents.GetCurrentEInvoiceDeviceAsync(tenantId, ct);
            if (device is not null && device.IsHeld())
                throw new ConflictException("einvoice.hold",
                    "إصدار فواتير المبيعات والمرتجعات موقوف مؤقتاً بعد استعادة نسخة احتياطية حتى لا تتكرر أرقام أُبلغت للهيئة.\n" +
                    "افتح «الإدارة ← الفوترة الإلكترونية (الربط مع الهيئة)» واختر: متابعة على هذا الجهاز أو تسجيل جهاز فوترة جديد.");
        }
        // The period is resolved from the document date, not from today, so back-dated documents
        // number under their own fiscal year.
        var period = await _fiscal.GetPeriodForDateAsync(tenantId, date, ct)
            ?? throw new ValidationException("period.not_found", string.Create(CultureInfo.InvariantCulture, $"لا توجد سنة مالية تشمل التاريخ {date:yyyy-MM-dd}. أنشئ السنة المالية أولاً."));
        var year = await _fiscal.GetYearAsync(tenantId, period.FiscalYearId, ct)
            ?? throw new ValidationException("fiscal_year.not_found", "السنة المالية غير موجودة.");

        // The sequence key joins prefix and year name, so each prefix restarts in each fiscal
        // year: prefix INV, year named Y1, seventh call gives INV-Y1-000007.
        var n = await _sequences.NextAsync(tenantId, $"{prefix}-{year.Name}", ct);
        // D6 pads to at least six digits but does not cut longer values, so the millionth number
        // simply grows to seven digits.
        return string.Create(CultureInfo.InvariantCulture, $"{prefix}-{year.Name}-{n:D6}");
    }
}

/// <summary>
/// محرك المخزون: يتعامل مع رصيد الصنف لكل مخزن داخل معاملة واحدة، ويسجل الحركات.
/// </summary>
public sealed class StockEngine
{
    private readonly IInventoryRepository _inventory;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;
    /// <summary>
    /// Never evicted, so one engine instance must not outlive the unit of work whose balances it
    /// loaded.
    /// </summary>
    private readonly Dictionary<(Guid product, Guid warehouse), StockBalance> _cache = new();

    public StockEngine(IInventoryRepository inventory, ICurrentUser current, IClock clock)
    {
        _inventory = inventory;
        _current = current;
        _clock = clock;
    }

    private async Task<StockBalance> BalanceAsync(Guid productId, Guid warehouseId, CancellationToken ct)
    {
        // Returning the same instance lets several lines for one product and warehouse compound on
        // a single balance.
        if (_cache.TryGetValue((productId, warehouseId), out var cached)) return cached;
        var b = await _inventory.GetBalanceAsync(_current.TenantId, productId, warehouseId, ct);
        // A balance that does not exist yet is created empty and registered with the repository;
        // the cache then ensures it is added only once.
        if (b is null)
        {
            b = new StockBalance(_current.TenantId, productId, warehouseId);
            _inventory.Add(b);
        }
        _cache[(productId, warehouseId)] = b;
        return b;
    }

    /// <summary>إدخال (مشتريات/مردود مبيعات/تسوية +/إنتاج).</summary>
    public async Task<decimal> ReceiveAsync(Guid productId, Guid warehouseId, DateOnly date, decimal quantity, decimal value,
        StockMovementType type, string sourceType, Guid? sourceId, string? reference, CancellationToken ct)
    {
        var bal = await BalanceAsync(productId, warehouseId, ct);
        // The movement stores the incoming quantity with zero out, plus the quantity the balance
        // holds after this receipt.
        var cost = bal.ReceiveValue(quantity, value);
        _inventory.Add(new StockMovement(_current.TenantId, productId, warehouseId, date, type,
            quantity, 0, cost, bal.Quantity, sourceType, sourceId, reference, _current.UserId, _clock.UtcNow));
        // Hands back the cost value that ReceiveValue produced for this receipt.
        return cost;
    }

    /// <summary>إخراج (مبيعات/مردود مشتريات/تسوية -/استهلاك). يرجع تكلفة الوحدة المخرجة.</summary>
    public async Task<decimal> IssueAsync(Guid productId, string productLabel, Guid warehouseId, DateOnly date, decimal quantity,
        bool allowNegative, StockMovementType type, string sourceType, Guid? sourceId, string? reference, CancellationToken ct)
    {
        var bal = await BalanceAsync(productId, warehouseId, ct);
        // Issue decides whether stock may go below zero from allowNegative, and is given the
        // product label. bal.Quantity is read afterwards, so the movement holds the post-issue
        // quantity.
        var cost = bal.Issue(quantity, allowNegative, productLabel);
        _inventory.Add(new StockMovement(_current.TenantId, productId, warehouseId, date, type,
            0, quantity, cost, bal.Quantity, sourceType, sourceId, reference, _current.UserId, _clock.UtcNow));
        return cost;
    }

    /// <summary>إخراج بتكلفة صريحة (مرتجع مشتريات: تخرج بالتكلفة التي دخلت بها). يرجع تكلفة الوحدة المخرجة.</summary>
    public async Task<decimal> IssueValueAsync(Guid productId, string productLabel, Guid warehouseId, DateOnly date, decimal quantity,
        decimal value, bool allowNegative, StockMovementType type, string sourceType, Guid? sourceId, string? reference, CancellationToken ct)
    {
        var bal = await BalanceAsync(productId, warehouseId, ct);
        // Same as IssueAsync, but the balance is given the explicit value to take out instead of
        // working out the cost itself.
        var cost = bal.IssueValue(quantity, value, allowNegative, productLabel);
        _inventory.Add(new StockMovement(_current.TenantId, productId, warehouseId, date, type,
            0, quantity, cost, bal.Quantity, sourceType, sourceId, reference, _current.UserId, _clock.UtcNow));
        return cost;
    }

    /// <summary>متوسط التكلفة الحالي لعرض سطر المستند قبل الترحيل.</summary>
    public async Task<decimal> CurrentAverageAsync(Guid productId, Guid warehouseId, CancellationToken ct)
    {
        var bal = await BalanceAsync(productId, warehouseId, ct);
        // Read through the cache, so within one engine the average already includes any receipts
        // and issues posted earlier.
        return bal.AverageCost;
    }

    /// <summary>الرصيد الكمّيّ الحالي للصنف في المخزن (للجرد وعرض الأصناف).</summary>
    public async Task<decimal> CurrentQuantityAsync(Guid productId, Guid warehouseId, CancellationToken ct)
    {
        var bal = await BalanceAsync(productId, warehouseId, ct);
        return bal.Quantity;
    }
}
