/*
 * Runs grocery cashier and back-office work on top of the shared sales, purchase, returns, POS and
 * stock-document services, adding only its own records: expiry batches, held carts, damage stock
 * movements and their inventory-adjustment journal entries. Each public operation first checks the
 * current user's permissions, validates the request, then hands posting to the owning service's
 * core method inside _uow.ExecuteInTransactionAsync. Posting operations first look up an earlier
 * result by idempotency key and return it with the replay flag set instead of posting again.
 * Writes end with SaveChangesAsync on the same transaction, and any audit entry is queued before
 * that save. Read operations join repository lists into views, and the alerts reuse the batch
 * listing.
 */
using System.Runtime.CompilerServices;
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
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Grocery;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Pos;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Grocery;

/// <summary>
/// بقالة الشارع — التقاطع السلوكي فوق المحرك.
///
/// مبدأ التصميم: هذي الشاشات لا تنطق بقيد ولا تحسب كلفة؛ تنادي ما البقالة
/// تملكه فعلاً — البيع الموحّد <see cref="SalesService"/>، الشراء
/// <see cref="PurchaseService"/>، الإرجاع <see cref="ReturnsService"/>،
/// الورديات <see cref="PosService"/>، الجرد <see cref="StockDocumentsService"/>،
/// والمحرك المحاسبي.
///
/// المواعيد من الساعة المحقونة: يوم العمل <see cref="IClock.Today"/> والطابع <see cref="IClock.UtcNow"/>.
/// الصلاحيات تُفرض في الخدمة لا بواجهة العرض.
/// </summary>
public sealed class GroceryService
{
    /// <summary>
    /// Repository calls in this class pass _current.TenantId explicitly, so the tenant scope comes
    /// from the current user and not from the repository.
    /// </summary>
    private readonly ICatalogRepository _catalog;
    private readonly IInventoryRepository _inventory;
    private readonly IDocumentRepository _documents;
    private readonly IGroceryRepository _grocery;
    private readonly ITenantRepository _tenants;
    /// <summary>
    /// The owning services whose core posting methods are called with this class's transaction
    /// handle, so their journal and cost work commits or rolls back with the grocery records added
    /// here.
    /// </summary>
    private readonly SalesService _sales;
    private readonly PurchaseService _purchases;
    private readonly ReturnsService _returns;
    private readonly PosService _pos;
    private readonly StockDocumentsService _stockDocs;
    /// <summary>
    /// _stock issues damaged quantities out of a warehouse, and _posting raises the matching
    /// inventory-adjustment journal entry for their cost.
    /// </summary>
    private readonly StockEngine _stock;
    private readonly AutoPostingService _posting;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    /// <summary>
    /// مصدر دفعة الصلاحية الناشئة عن فاتورة شراء.
    /// </summary>
    public const string BatchSourcePurchase = "purchase_invoice";

    /// <summary>
    /// مصدر حركة التلف الخارجة من مرتجع مبيعات (الكمية التالفة من المرتجع).
    /// </summary>
    public const string DamageSourceReturn = "sales_return_damage";

    /// <summary>
    /// مصدر حركة الإتلاف المباشر من شاشة البقالة.
    /// </summary>
    public const string DamageSourceWriteOff = "grocery_write_off";

    public GroceryService(
        ICatalogRepository catalog,
        IInventoryRepository inventory,
        IDocumentRepository documents,
        IGroceryRepository grocery,
        ITenantRepository tenants,
        SalesService sales,
        PurchaseService purchases,
        ReturnsService returns,
        PosService pos,
        StockDocumentsService stockDocs,
        StockEngine stock,
        AutoPostingService posting,
        IUnitOfWork uow,
        AuditService audit,
        ICurrentUser current,
        IClock clock)
    {
        _catalog = catalog;
        _inventory = inventory;
        _documents = documents;
        _grocery = grocery;
        _tenants = tenants;
        _sales = sales;
        _purchases = purchases;
        _returns = returns;
        _pos = pos;
        _stockDocs = stockDocs;
        _stock = stock;
        _posting = posting;
        _uow = uow;
        _audit = audit;
        _current = current;
        _clock = clock;
    }

    /// <summary>
    /// Web defaults are used both to serialize held-cart lines and to read them back in View, so
    /// the stored JSON round-trips under the same naming rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ──────────────────── إعداد الصنف ────────────────────

    public async Task<IReadOnlyList<GroceryItemSettingsView>> ListItemSettingsAsync(CancellationToken ct = default)
    {
        // Any one of the three permissions is enough to read settings.
        _current.DemandAny("inventory.view", "products.manage", "purchases.view");
        // Only products that already have a saved settings row appear; products never configured
        // produce no entry.
        var settings = await _grocery.ListProductSettingsAsync(_current.TenantId, ct);
        return settings.Select(s => new GroceryItemSettingsView(s.ProductId, s.TracksExpiry, s.ExpiryAlertDays)).ToList();
    }

    public async Task SaveItemSettingsAsync(Guid productId, GroceryItemSettingsInput input, CancellationToken ct = default)
    {
        // Upserts one product's expiry settings; the row is created on first save.
        _current.Demand("products.manage");
        var product = await _catalog.GetProductAsync(_current.TenantId, productId, ct)
            ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
        // Turning expiry tracking on is limited to stock items, while turning it off is allowed
        // for any product.
        if (input.TracksExpiry && !product.IsStock)
            throw new ValidationException("grocery.expiry_service", "تتبع الصلاحية للأصناف المخزنية فقط.");
        var row = await _grocery.GetProductSettingsAsync(_current.TenantId, productId, ct);
        if (row is null)
        {
            // A new row is registered with Add so that the SaveChangesAsync below inserts it along
            // with the update.
            row = new GroceryProductSettings(_current.TenantId, productId);
            _grocery.Add(row);
        }
        row.Update(input.TracksExpiry, input.ExpiryAlertDays);

        // The audit entry is queued before the save so the settings change and its audit record
        // are persisted together.
        await _audit.WriteAsync(
            _current.TenantId, _current.UserId, "grocery.item_settings", "product", productId,
            new { product.Code, input.TracksExpiry, input.ExpiryAlertDays }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    // ──────────────────── الاستلام ────────────────────

    /// <summary>
    /// استلام بضاعة من مورد: فاتورة شراء كاملة ثم — في المعاملة ذاتها —
    /// دفعات صلاحية لأصنافها المخزنية التي حُدّد لها تاريخ انتهاء.
    /// يتطلب <c>purchases.create</c> و<c>purchases.post</c> معاً.
    /// </summary>
    public Task<DocumentPostResult> ReceivePurchaseAsync(GroceryPurchaseRequest r, CancellationToken ct = default)
    {
        // Both permissions are demanded because one call both creates and posts the purchase
        // invoice.
        _current.DemandAll("purchases.create", "purchases.post");
        // The invoice and its expiry batches share one transaction, so a failure anywhere leaves
        // neither behind.
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // مفتاح مُسوَّى يرجع أصل النتيجة بلا أثر، فلا تُكتب دفعات
            // الصلاحية مضاعفةً.
            var existing = await _documents.FindPurchaseByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            // A replayed key returns the stored invoice with the replay flag true and skips batch
            // creation, so batches are never added twice.
            if (existing is not null)
                return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, true);

            // الصنف المتتبع للصلاحية يستلزم تاريخ انتهاء، ولا يسبق تاريخ
            // الانتهاء تاريخ الاستلام.
            var settings = (await _grocery.ListProductSettingsAsync(_current.TenantId, t))
                .ToDictionary(s => s.ProductId);
            // Lines are numbered from 1 so the validation messages match what the user sees.
            foreach (var (l, i) in r.Lines.Select((l, i) => (l, i + 1)))
            {
                if (settings.TryGetValue(l.ProductId, out var s) && s.TracksExpiry && l.ExpiryDate is null)
                    throw new ValidationException("grocery.expiry_required", $"السطر {i}: الصنف يتتبع الصلاحية؛ أدخل تاريخ الانتهاء.");
                // Only an expiry date earlier than the receipt date is rejected; an expiry on the
                // receipt date itself is accepted.
                if (l.ExpiryDate is { } exp && exp < r.Date)
                    throw new ValidationException("grocery.expired_receipt", $"السطر {i}: تاريخ الانتهاء {exp:yyyy-MM-dd} قبل تاريخ الاستلام.");
            }

            // ترتيب الأسطر لا يتغيّر بين الطلب والفاتورة، فيُربط كل سطر
            // من الطلب بسطر الفاتورة المقابل له بالترتيب.
            var invoice = await _purchases.PostCoreAsync(new PurchaseInvoiceRequest(
                r.Date, r.SupplierId, r.SupplierInvoiceNumber, r.Settlement, r.WarehouseId,
                r.Lines.Select(l => new DocumentLineRequest(l.ProductId, l.Quantity, l.UnitCost, l.Discount, null, l.PackagingId)).ToList(),
                r.IdempotencyKey, 0m, r.Notes, r.DueDate), replacesId: null, t);

            // Request lines are paired by position with invoice lines sorted by LineNo; Zip stops
            // at the shorter sequence, so the pairing depends on the posted invoice keeping the
            // request's line order.
            foreach (var (l, line) in r.Lines.Zip(invoice.Lines.OrderBy(x => x.LineNo)))
            {
                // Lines with no expiry date, and non-stock lines, get no batch.
                if (l.ExpiryDate is not { } exp || !line.IsStock)
                    continue;
                // The batch holds the line's base quantity (after any packaging factor), so batch
                // quantities and warehouse balances are in the same unit when ListBatchesAsync
                // allocates one over the other.
                _grocery.Add(new ExpiryBatch(
                    _current.TenantId, line.ProductId, invoice.WarehouseId, l.BatchNo, exp,
                    line.BaseQuantity, BatchSourcePurchase, invoice.Id, invoice.Number,
                    _current.UserId, _clock.UtcNow));
            }
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(invoice.Id, invoice.Number, invoice.GrandTotal, false);
        }, ct);
    }

    // ──────────────────── أسعار السلة ────────────────────

    /// <summary>
    /// السعر المعتاد من الصنف أو من وحدة التعبئة؛ السعر المُرسَل يُقبل إن
    /// وُجد، وأي اختلاف عن السعر المعتاد يتطلب <c>pos.price_override</c>.
    /// </summary>
    private async Task<List<DocumentLineRequest>> PriceLinesAsync(IReadOnlyList<CartLine> cart, CancellationToken t)
    {
        // Products and packagings are fetched once for the distinct ids rather than per line.
        var ids = cart.Select(l => l.ProductId).Distinct().ToList();
        var products = (await _catalog.GetProductsAsync(_current.TenantId, ids, t)).ToDictionary(p => p.Id);
        var packagingRows = await _catalog.ListPackagingsAsync(_current.TenantId, ids, t);
        var packaging = packagingRows.ToDictionary(p => p.Id);
        var priced = new List<DocumentLineRequest>();
        var overridden = false;
        foreach (var (l, i) in cart.Select((l, i) => (l, i + 1)))
        {
            if (!products.TryGetValue(l.ProductId, out var product))
                throw new ValidationException("document.product_not_found", $"السطر {i}: الصنف غير موجود.");
            decimal regular;
            if (l.PackagingId is { } pid)
            {
                // The packaging must exist and belong to the line's own product, otherwise the
                // line is rejected.
                if (!packaging.TryGetValue(pid, out var pkg) || pkg.ProductId != product.Id)
                    throw new ValidationException("document.packaging", $"السطر {i}: وحدة التعبئة غير معرّفة للصنف «{product.NameAr}».");
                regular = pkg.SalePrice;
            }
            else regular = product.SalePrice;
            // A missing unit price falls back to the regular price; a sent price equal to the
            // regular price does not count as an override.
            var price = l.UnitPrice ?? regular;
            // Example: regular 5.00 and sent 4.50 sets the flag; one flag covers every line, so
            // the permission is demanded only once.
            if (price != regular)
                overridden = true;
            // Line discounts pass through unchanged; their permission is checked in SellAsync, not
            // here.
            priced.Add(new DocumentLineRequest(product.Id, l.Quantity, price, l.Discount, null, l.PackagingId));
        }
        // The override permission is checked after every line is priced, so a missing product or
        // packaging is reported before a permission failure.
        if (overridden)
            _current.Demand("pos.price_override");
        return priced;
    }

    // ──────────────────── معلّقة الكاشير ────────────────────

    /// <summary>
    /// تعليق السلة الحالية لخدمة زبون آخر. التعليق لا يمر بالمحرك المحاسبي
    /// ولا يُرقَّم بالترقيم المتسلسل؛ يُسمّى بالعنوان المُرسَل أو «سلة n».
    /// </summary>
    public async Task<HeldCartView> HoldAsync(string? label, IReadOnlyList<CartLine> lines, decimal total, CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        // An empty cart cannot be held.
        if (lines.Count == 0)
            throw new ValidationException("grocery.hold_empty", "السلة فارغة.");
        // The current user's held carts are counted only to number the default label, e.g. with 2
        // already held the new one gets number 3; after a resume the count drops, so default
        // labels can repeat.
        var existing = await _grocery.ListHeldCartsAsync(_current.TenantId, _current.UserId, ct);
        var cart = new HeldCart(
            _current.TenantId, _current.UserId,
            string.IsNullOrWhiteSpace(label) ? $"سلة {existing.Count + 1}" : label.Trim(),
            JsonSerializer.Serialize(lines, Json),
            MoneyMath.Round(total), _clock.UtcNow);
        _grocery.Add(cart);
        await _uow.SaveChangesAsync(ct);
        return View(cart);
    }

    public async Task<IReadOnlyList<HeldCartView>> ListHeldAsync(CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        // Only the current user's carts are listed, oldest first.
        var carts = await _grocery.ListHeldCartsAsync(_current.TenantId, _current.UserId, ct);
        return carts.OrderBy(c => c.CreatedAt).Select(View).ToList();
    }

    public async Task<HeldCartView> ResumeAsync(Guid id, CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        // A resumed cart is deleted, so a second resume of the same id lands on not-found.
        var cart = await _grocery.GetHeldCartAsync(_current.TenantId, id, ct)
            ?? throw new NotFoundException("grocery.held_not_found", "السلة المعلّقة غير موجودة (ربما استُؤنفت).");
        // The lookup is scoped by tenant only, so ownership is checked here against the current
        // user.
        if (cart.UserId != _current.UserId)
            throw new ConflictException("grocery.held_owner", "السلة معلّقة لكاشير آخر.");
        // The view is built before Remove so the returned lines are read from the cart before it
        // is deleted; a cart can therefore be resumed once.
        var view = View(cart);
        _grocery.Remove(cart);
        await _uow.SaveChangesAsync(ct);
        return view;
    }

    /// <summary>
    /// A JSON value that deserializes to null yields an empty line list instead of null.
    /// </summary>
    private static HeldCartView View(HeldCart c) => new(
        c.Id, c.Label, c.Total, c.CreatedAt,
        JsonSerializer.Deserialize<List<CartLine>>(c.LinesJson, Json) ?? []);

    // ──────────────────── البيع ────────────────────

    /// <summary>
    /// بيع من شاشة الكاشير؛ طرق الدفع: نقداً، مدى، آجل، أو مقسّم.
    /// يمر بممر <see cref="SalesService.PostCoreAsync"/> الموحّد (القيد
    /// والكلفة)؛ الخصم يتطلب <c>pos.discount</c>.
    /// </summary>
    /// <remarks>
    /// مفتاح idempotency مُسوَّى يعيد نتيجة الفاتورة الأصلية بلا أثر جديد.
    /// </remarks>
    public Task<GrocerySaleResult> SellAsync(GrocerySaleRequest r, CancellationToken ct = default)
    {
        _current.Demand("pos.sell");
        // All request-shape checks run before the transaction is opened.
        if (r.Lines.Count == 0)
            throw new ValidationException("document.no_lines", "السلة فارغة.");
        // Negative discounts are rejected before any discount permission is checked.
        if (r.DocumentDiscount < 0 || r.Lines.Any(l => l.Discount < 0))
            throw new ValidationException("document.negative", "لا يُقبل خصم سالب.");
        // Only a positive discount, on the document or on any line, needs pos.discount; zero
        // discounts need no extra permission.
        if (r.DocumentDiscount > 0 || r.Lines.Any(l => l.Discount > 0))
            _current.Demand("pos.discount");
        // Only Cash, Credit, Card and Mixed are accepted; any other settlement type, such as Bank,
        // is rejected here.
        if (r.Payment.Method is not (SettlementType.Cash or SettlementType.Credit or SettlementType.Card or SettlementType.Mixed))
            throw new ValidationException("grocery.payment", "طريقة الدفع: نقداً أو مدى أو مختلط.");
        // الآجل يستلزم عميلاً مسجّلاً (لا زائراً اسمياً): دَين بلا عميل
        // لا يمكن تحصيله لاحقاً.
        if (r.Payment.Method == SettlementType.Credit && r.CustomerId is null)
            throw new ValidationException("grocery.credit_customer", "البيع الآجل يتطلب اختيار عميل مسجّل.");

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // A replay returns the stored cash and card split; change due is returned as 0 because
            // the earlier tendered amount is not kept.
            var existingSale = await _documents.FindSalesByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            if (existingSale is not null)
            {
                var (existingCash, existingCard, _, _) = existingSale.PaymentSplit;
                return new GrocerySaleResult(existingSale.Id, existingSale.Number, existingSale.GrandTotal, existingCash, existingCard, 0m, true);
            }

            // The shift supplies the warehouse the sale is issued from and the shift link on the
            // invoice.
            var shift = await _documents.GetShiftAsync(_current.TenantId, r.ShiftId, t)
                ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");

            var priced = await PriceLinesAsync(r.Lines, t);

            // TaxInvoice selects Standard, otherwise Simplified; the date is always the clock's
            // business day, a card reference goes into the notes, a walk-in name is kept only when
            // no customer is chosen, and a card amount is passed only for Mixed payment.
            var request = new SalesInvoiceRequest(
                r.TaxInvoice ? SalesInvoiceKind.Standard : SalesInvoiceKind.Simplified,
                _clock.Today, r.CustomerId, r.Payment.Method, shift.WarehouseId, priced,
                r.IdempotencyKey, r.DocumentDiscount,
                Notes: r.Payment.CardReference is { Length: > 0 } cr ? $"مرجع عملية مدى: {cr.Trim()}" : null,
                WalkInCustomerName: r.CustomerId is null ? r.WalkInCustomerName : null,
                PosShiftId: shift.Id,
                MixedCardAmount: r.Payment.Method == SettlementType.Mixed ? r.Payment.CardAmount : null);

            // This check runs after pricing but before PostCoreAsync, so a tax invoice without a
            // customer fails before anything is posted.
            if (r.TaxInvoice && r.CustomerId is null)
                throw new ValidationException("grocery.tax_invoice_customer", "الفاتورة الضريبية تتطلب عميلاً مسجّلاً برقمه الضريبي.");

            var invoice = await _sales.PostCoreAsync(request, replacesId: null, t);
            // The cash and card portions come from the posted invoice, not from the request.
            var (cashPortion, cardPortion, _, _) = invoice.PaymentSplit;
            var changeDue = 0m;
            // When no cash tendered amount is given (0 or less) no tendered check is made and
            // change due stays 0.
            if (r.Payment.CashTendered > 0)
            {
                // المبلغ المستلم أقل من الحصة النقدية يُرفض؛ والزائد يُردّ
                // للزبون باقياً.
                if (r.Payment.CashTendered < cashPortion)
                    throw new ValidationException("grocery.tendered", $"المبلغ النقدي المستلم ({r.Payment.CashTendered:N2}) أقل من المطلوب نقداً ({cashPortion:N2}).");
                changeDue = MoneyMath.Round(r.Payment.CashTendered - cashPortion);
            }
            await _uow.SaveChangesAsync(t);
            return new GrocerySaleResult(invoice.Id, invoice.Number, invoice.GrandTotal, cashPortion, cardPortion, changeDue, false);
        }, ct);
    }

    // ──────────────────── الإرجاع ────────────────────

    public async Task<InvoiceForReturn> FindInvoiceForReturnAsync(string number, CancellationToken ct = default)
    {
        _current.DemandAny("pos.refund", "sales.return");
        // The number is trimmed and upper-cased with the invariant culture; a null number becomes
        // empty and is rejected below.
        var n = (number ?? "").Trim().ToUpperInvariant();
        if (n.Length == 0)
            throw new ValidationException("return.number", "اكتب رقم الفاتورة.");
        var invoice = await _documents.FindSalesByNumberAsync(_current.TenantId, n, ct)
            ?? throw new NotFoundException("sales.not_found", $"لا توجد فاتورة مبيعات برقم «{number.Trim()}».");
        // The returns service builds the view of the invoice used for choosing return lines.
        return await _returns.SalesViewAsync(invoice, ct);
    }

    /// <summary>
    /// إرجاع من الكاشير: يختار ما يُعاد والكمية التالفة منه، وطريقة الرد.
    /// التالف يخرج من المخزون بكلفته ويُقيَّد له قيد تسوية مخزون مستقل.
    /// مفتاحه idempotency ويتطلب <c>pos.refund</c> أو <c>sales.return</c>.
    /// </summary>
    /// <remarks>
    /// المرتجع نفسه يمر بممر الإرجاع الموحّد؛ وحركات التالف وقيده وسجل
    /// التدقيق تُضاف هنا في المعاملة ذاتها.
    /// </remarks>
    public Task<GroceryReturnResult> ReturnAsync(GroceryReturnRequest r, CancellationToken ct = default)
    {
        _current.DemandAny("pos.refund", "sales.return");
        // Every check here runs before the transaction is opened.
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new ValidationException("return.reason", "اكتب سبب المرتجع.");
        foreach (var l in r.Lines)
        {
            // For each line the damaged quantity must lie between 0 and the returned quantity, so
            // a zero-quantity line can carry no damage.
            if (l.DamagedQuantity < 0)
                throw new ValidationException("return.damaged", "الكمية التالفة لا تكون سالبة.");
            if (l.DamagedQuantity > l.Quantity)
                throw new ValidationException("return.damaged_exceeds", "الكمية التالفة لا تزيد على كمية المرتجع.");
        }

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // المفتاح المُسوَّى يُرجع النتيجة الأصلية، والتالف منها يُجمع من
            // حركات التلف المرتبطة بالمرتجع.
            var existing = await _documents.FindSalesReturnByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            if (existing is not null)
            {
                var movements = await _grocery.ListMovementsBySourceAsync(
                    _current.TenantId, DamageSourceReturn, existing.Id, t);
                return new GroceryReturnResult(
                    existing.Id, existing.Number, existing.GrandTotal, existing.Settlement,
                    movements.Sum(m => m.QuantityOut), movements.Sum(m => m.CostAmount), true);
            }

            var original = await _documents.GetSalesAsync(_current.TenantId, r.InvoiceId, t)
                ?? throw new NotFoundException("sales.not_found", "الفاتورة الأصلية غير موجودة.");
            // A cancelled invoice cannot take a return.
            if (original.IsCancelled)
                throw new ConflictException("sales.cancelled", $"الفاتورة {original.Number} ملغاة.");

            // بلا طريقة رد محددة يُرَدّ على طريقة الفاتورة، والمختلطة تُرَدّ نقداً.
            var refund = r.RefundMethod ?? (original.Settlement == SettlementType.Mixed
                ? SettlementType.Cash : original.Settlement);
            if (refund == SettlementType.Mixed)
                throw new ValidationException("return.refund_mixed", "اختر طريقة رد واحدة: نقداً أو مدى.");
            // الخصم من الذمة لإشعارات من عميل حقيقي فقط (لا لزائر).
            if (refund == SettlementType.Credit && original.CustomerId is null)
                throw new ValidationException("return.refund_credit", "الخصم من الرصيد للعملاء المسجّلين فقط.");

            // لا يسبق تاريخ المرتجع تاريخ فاتورته.
            var date = r.Date ?? _clock.Today;
            if (date < original.IssueDate) date = original.IssueDate;

            // الأسطر ذات الكمية الصفرية لا تُرسَل للممر.
            var doc = await _returns.PostSalesReturnCoreAsync(new ReturnRequest(
                original.Id, date, refund,
                r.Lines.Where(o => o.Quantity > 0).Select(p => new ReturnLineRequest(p.OriginalLineNo, p.Quantity)).ToList(),
                r.IdempotencyKey, r.Reason.Trim()), t);

            decimal damagedQty = 0m, damagedValue = 0m;
            // The tenant record is needed for its AllowNegativeStock setting when issuing damaged
            // stock.
            var tenant = await _tenants.GetAsync(_current.TenantId, t)
                ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            foreach (var l in r.Lines.Where(s => s.DamagedQuantity > 0))
            {
                // Each damaged line has a positive quantity, so it was sent to the returns service
                // and is looked up in the posted return by original line number; First throws if
                // no posted line matches.
                var line = doc.Lines.First(x => x.OriginalLineNo == l.OriginalLineNo);
                if (!line.IsStock)
                    continue;   // الخدمة لا تُخزَّن فلا تُتلَف
                // Damaged quantity is converted to base units with the line's unit factor, e.g. 2
                // boxes of 12 give 24.
                var baseQty = MoneyMath.RoundQuantity(l.DamagedQuantity * line.UnitFactor);
                // التالف كله يأخذ كلفة السطر كاملة، وبعضه بنسبته منها.
                var value = l.DamagedQuantity == line.Quantity
                    ? line.CostAmount
                    : MoneyMath.Round(line.CostAmount * l.DamagedQuantity / line.Quantity);
                // Damaged stock is issued at the computed value on the return's date, with the
                // return's id as source, which is how the replay path finds these movements.
                await _stock.IssueValueAsync(
                    line.ProductId, line.Description, doc.WarehouseId, doc.IssueDate, baseQty, value,
                    tenant.AllowNegativeStock, StockMovementType.Damaged,
                    DamageSourceReturn, doc.Id, $"تالف من المرتجع {doc.Number}", t);
                damagedQty += baseQty;
                damagedValue += value;
            }
            // One journal entry covers the total damaged value of the return; with zero value no
            // entry is posted. Its key is derived from the return id.
            if (damagedValue > 0)
            {
                await _posting.PostAsync(new AutoPostingRequest(
                    JournalSource.Inventory, doc.Id, doc.Number, doc.IssueDate, doc.IssueDate,
                    $"تالف من المرتجع {doc.Number} — فاتورة {original.Number}",
                    PostingRules.InventoryAdjustment(damagedValue, false, $"تالف {doc.Number}"),
                    $"return-damage:{doc.Id}", doc.BranchId,
                    null), t);
            }

            // The audit entry records the chosen refund method and the damage totals alongside the
            // return.
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "grocery.return", "sales_return", doc.Id,
                new { doc.Number, Invoice = original.Number, doc.GrandTotal, Settlement = refund.ToString(), DamagedQty = damagedQty, DamagedValue = damagedValue }, t);
            await _uow.SaveChangesAsync(t);
            return new GroceryReturnResult(doc.Id, doc.Number, doc.GrandTotal, refund, damagedQty, damagedValue, false);
        }, ct);
    }

    // ──────────────────── الوردية ────────────────────

    public Task<ShiftView> OpenShiftAsync(Guid warehouseId, decimal openingFloat, CancellationToken ct = default)
        => _pos.OpenAsync(warehouseId, openingFloat, ct);

    public Task<CashMovementView> CashInAsync(Guid shiftId, decimal amount, string reason, CancellationToken ct = default)
        => _pos.AddCashMovementAsync(shiftId, CashMovementDirection.In, amount, reason, ct);

    public Task<CashMovementView> CashOutAsync(Guid shiftId, decimal amount, string reason, CancellationToken ct = default)
        => _pos.AddCashMovementAsync(shiftId, CashMovementDirection.Out, amount, reason, ct);

    /// <summary>إعادة طبع ملخص وردية مفتوحة (قبل الإقفال) أو مغلقة.</summary>
    public async Task<ShiftCloseSummary> ShiftSummaryAsync(Guid shiftId, CancellationToken ct = default)
    {
        // Builds the same summary as closing, without closing the shift.
        var view = await _pos.GetAsync(shiftId, ct);
        return await SummaryAsync(view, ct);
    }

    public async Task<ShiftCloseSummary> CloseShiftAsync(Guid shiftId, decimal countedCash, string? notes, CancellationToken ct = default)
    {
        // The shift is closed first, and the summary is built from the view that the close
        // returns.
        var view = await _pos.CloseAsync(shiftId, countedCash, notes, ct);
        return await SummaryAsync(view, ct);
    }

    private async Task<ShiftCloseSummary> SummaryAsync(ShiftView v, CancellationToken ct)
    {
        // مرتجعات الوردية غير الملغاة تُعرض بجانب مبيعات كل طريقة دفع.
        var returns = await _documents.ListSalesReturnsByShiftAsync(_current.TenantId, v.Id, ct);
        var returnsOfShift = returns.Where(x => x.Status != DocumentStatus.Cancelled).ToList();
        // Sums the shift's returns for one settlement type; it is called per payment line.
        decimal Ret(SettlementType s) => returnsOfShift.Where(x => x.Settlement == s).Sum(x => x.GrandTotal);
        var totals = v.Totals;
        // Cash and card lines are always shown, even when both amounts are zero.
        var payments = new List<PaymentSummaryLine>
        {
            new("نقداً", totals.CashSales, Ret(SettlementType.Cash)),
            new("مدى / بطاقة", totals.CardSales, Ret(SettlementType.Card))
        };
        // التحويل البنكي والآجل يظهران فقط إن وُجدت لهما حركة.
        if (totals.BankSales > 0 || Ret(SettlementType.Bank) > 0)
            payments.Add(new("تحويل بنكي", totals.BankSales, Ret(SettlementType.Bank)));
        if (totals.CreditSales > 0 || Ret(SettlementType.Credit) > 0)
            payments.Add(new("آجل", totals.CreditSales, Ret(SettlementType.Credit)));
        // The shift's cash in and cash out movements are included in the summary.
        var movements = await _pos.ListCashMovementsAsync(v.Id, ct);
        return new ShiftCloseSummary(v, payments, movements);
    }

    // ──────────────────── الجرد والإتلاف ────────────────────

    /// <summary>
    /// جرد المستودع من شاشة البقالة: يمر بالجرد العام، لكن بسبب إجباري
    /// يُلحَق بالملاحظات.
    /// </summary>
    public Task<StockCountResult> CountAsync(StockCountRequest r, string reason, CancellationToken ct = default)
    {
        _current.Demand("inventory.adjust");
        // A non-blank reason is required on top of the general count rules.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ValidationException("grocery.count_reason", "سبب الجرد/التسوية مطلوب.");
        // The reason is placed first and any existing notes follow it, both trimmed.
        var notes = string.IsNullOrWhiteSpace(r.Notes) ? $"السبب: {reason.Trim()}" : $"السبب: {reason.Trim()} — {r.Notes.Trim()}";
        // The with-expression copies the request with only Notes replaced before it is passed to
        // the general stock count.
        return _stockDocs.CountAsync(r with { Notes = notes }, ct);
    }

    /// <summary>
    /// إتلاف مباشر من شاشة البقالة: يخفض رصيد الصنف في المستودع ويقيّد
    /// تسوية مخزون بكلفته، تحت معرّف ثابت يُشتق من مفتاح idempotency.
    /// </summary>
    public Task<DocumentPostResult> WriteOffAsync(WriteOffRequest r, CancellationToken ct = default)
    {
        _current.Demand("inventory.adjust");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new ValidationException("stock.reason", "سبب الإتلاف مطلوب.");
        // Zero or negative quantities are rejected before the transaction.
        if (r.Quantity <= 0)
            throw new ValidationException("stock.qty", "الكمية يجب أن تكون أكبر من صفر.");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // تكرار الطلب يجد حركة الإتلاف السابقة بمعرّف مصدرها فيعيد
            // نتيجتها بلا أثر جديد.
            var sourceKey = $"grocery-write-off:{r.IdempotencyKey}";
            var sourceId = DeterministicId(sourceKey);
            var earlier = await _grocery.ListMovementsBySourceAsync(
                _current.TenantId, DamageSourceWriteOff, sourceId, t);
            // A replay returns the summed cost with an empty number; the journal entry number is
            // not looked up again.
            if (earlier.Count > 0)
                return new DocumentPostResult(
                    sourceId, "",
                    earlier.Sum(m => m.CostAmount), true);
            var product = await _catalog.GetProductAsync(_current.TenantId, r.ProductId, t)
                ?? throw new ValidationException("stock.product", "الصنف غير موجود.");
            if (!product.IsStock)
                throw new ValidationException("stock.service", "الخدمات لا تُخزَّن.");
            // The warehouse must belong to the tenant's warehouse list; its branch is used for the
            // journal entry.
            var warehouse = (await _tenants.ListWarehousesAsync(_current.TenantId, t))
                .FirstOrDefault(w => w.Id == r.WarehouseId)
                ?? throw new ValidationException("stock.warehouse", "المستودع غير موجود.");
            // الكمية تُحوَّل إلى وحدة الأساس بعامل وحدة التعبئة إن وُجدت.
            var factor = 1m;
            // Without a packaging the factor stays 1 and the quantity is already in base units.
            if (r.PackagingId is { } pid)
            {
                var pkg = (await _catalog.ListPackagingsAsync(_current.TenantId, [product.Id], t))
                    .FirstOrDefault(x => x.Id == pid)
                    ?? throw new ValidationException("document.packaging", "وحدة التعبئة غير معرّفة للصنف.");
                factor = pkg.Factor;
            }
            // Example: 3 packs with factor 6 issue 18 base units.
            var baseQty = MoneyMath.RoundQuantity(r.Quantity * factor);
            var tenant = await _tenants.GetAsync(_current.TenantId, t)
                ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            var note = $"إتلاف: {r.Reason.Trim()}";
            // IssueAsync returns the cost of the issued quantity, which becomes the write-off's
            // value; the movement uses the request date and the derived source id.
            var cost = await _stock.IssueAsync(
                product.Id, product.NameAr, warehouse.Id, r.Date, baseQty,
                tenant.AllowNegativeStock, StockMovementType.Damaged,
                DamageSourceWriteOff, sourceId, note, t);
            var docNumber = "";
            // When the issued cost is 0 no journal entry is posted and the returned number stays
            // empty.
            if (cost > 0)
            {
                // The entry is keyed by the same source key used for the movement id, and its
                // reference is the product code.
                var adjustment = await _posting.PostAsync(new AutoPostingRequest(
                    JournalSource.Inventory, sourceId, product.Code, r.Date, r.Date,
                    $"{note} — {product.NameAr}",
                    PostingRules.InventoryAdjustment(cost, false, product.Code),
                    sourceKey, warehouse.BranchId,
                    null), t);
                docNumber = adjustment.Number;
            }
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "grocery.write_off", "product", product.Id,
                new { product.Code, Quantity = baseQty, Cost = cost, r.Reason, Warehouse = warehouse.Code }, t);
            await _uow.SaveChangesAsync(t);
            // The derived source id is returned as the document id, matching what a replay
            // returns.
            return new DocumentPostResult(sourceId, docNumber, cost, false);
        }, ct);
    }

    /// <summary>
    /// معرّف ثابت يُشتق من مفتاح العملية ضمن المنشأة (أول ١٦ بايت من
    /// SHA-256)، فيتكرر المعرّف نفسه مع تكرار المفتاح.
    /// </summary>
    private Guid DeterministicId(string key)
    {
        // The tenant id is hashed in with the key, so the same key in two tenants gives different
        // ids; the first 16 of the 32 hash bytes form the Guid.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{_current.TenantId:N}|{key}"));
        return new Guid(bytes.AsSpan(0, 16));
    }

    // ──────────────────── الدُفَع ────────────────────

    /// <summary>
    /// دفعات الصلاحية بمتبقيها بعد توزيع رصيد الصنف في المستودع عليها،
    /// مرتبة بتاريخ الانتهاء ثم باسم الصنف.
    /// </summary>
    public async Task<IReadOnlyList<BatchView>> ListBatchesAsync(
        Guid? productId = null, bool includeEmpty = false, CancellationToken ct = default)
    {
        _current.Demand("inventory.view");
        var batches = await _grocery.ListBatchesAsync(_current.TenantId, productId, ct);
        // With no batches the balance and catalog lookups are skipped.
        if (batches.Count == 0) return [];
        // الرصيد الفعلي لكل صنف في كل مستودع يوزَّع على دفعاته.
        var balances = (await _inventory.ListBalancesAsync(_current.TenantId, null, ct))
            .ToDictionary(b => (b.ProductId, b.WarehouseId), b => b.Quantity);
        var products = (await _catalog.GetProductsAsync(
            _current.TenantId, batches.Select(b => b.ProductId).Distinct().ToList(), ct))
            .ToDictionary(p => p.Id);
        var warehouses = (await _tenants.ListWarehousesAsync(_current.TenantId, ct))
            .ToDictionary(w => w.Id);
        var today = _clock.Today;
        var output = new List<BatchView>();

        // Allocation runs per product and warehouse, since a balance belongs to one such pair.
        foreach (var group in batches.GroupBy(b => (b.ProductId, b.WarehouseId)))
        {
            // A pair with no balance row counts as 0 on hand.
            var onHand = balances.GetValueOrDefault(group.Key);
            // Allocate spreads the on-hand quantity over the group's batches; the result is keyed
            // by batch id for lookup below.
            var remainingById = ExpiryAllocation.Allocate(onHand, group).Allocation
                .ToDictionary(r => r.Batch.Id, r => r.Remaining);
            foreach (var batch in group)
            {
                var remaining = remainingById.GetValueOrDefault(batch.Id);
                // Batches with nothing remaining are hidden unless includeEmpty is set.
                if (remaining <= 0 && !includeEmpty) continue;
                // A missing product or warehouse yields empty code and name text instead of
                // failing.
                var product = products.GetValueOrDefault(batch.ProductId);
                output.Add(new BatchView(
                    batch.Id, batch.ProductId, product?.Code ?? "", product?.NameAr ?? "",
                    batch.WarehouseId, warehouses.GetValueOrDefault(batch.WarehouseId)?.NameAr ?? "",
                    batch.BatchNo, batch.ExpiryDate, batch.Quantity, remaining,
                    batch.ExpiryDate.DayNumber - today.DayNumber));
            }
        }
        // Batches are sorted by expiry date, then by product name using the current culture.
        return output.OrderBy(b => b.ExpiryDate).ThenBy(b => b.ProductName, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// تنبيهات البقالة: دفعات قاربت الانتهاء بعتبة الصنف (٣٠ يوماً افتراضاً)،
    /// وأصناف بلغ رصيدها حد إعادة الطلب. عرض فقط لا يمنع أي عملية.
    /// </summary>
    public async Task<GroceryAlerts> AlertsAsync(CancellationToken ct = default)
    {
        _current.Demand("inventory.view");
        var settings = (await _grocery.ListProductSettingsAsync(_current.TenantId, ct))
            .ToDictionary(s => s.ProductId);
        // Only batches with stock remaining are considered; each product's own alert threshold
        // applies, else 30 days, and already-expired batches (negative days) are always included.
        var expiring = (await ListBatchesAsync(null, false, ct))
            .Where(b => b.DaysLeft <= (settings.TryGetValue(b.ProductId, out var s) ? s.ExpiryAlertDays : 30))
            .ToList();

        var balances = await _inventory.ListBalancesAsync(_current.TenantId, null, ct);
        // On-hand quantity for low stock is summed across all warehouses.
        var onHand = balances.GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        // Active stock products with a reorder level qualify when total on hand is at or below it;
        // a product with no balance counts as 0. Results are sorted by code with ordinal
        // comparison.
        var low = (await _catalog.ListProductsAsync(_current.TenantId, ct))
            .Where(p => p.IsActive && p.IsStock && p.ReorderLevel is { } r && onHand.GetValueOrDefault(p.Id) <= r)
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new LowStockView(p.Id, p.Code, p.NameAr, onHand.GetValueOrDefault(p.Id), p.ReorderLevel!.Value))
            .ToList();
        return new GroceryAlerts(expiring, low);
    }

    /// <summary>
    /// حالة الفاتورة الإلكترونية لفاتورة مبيعات بنص يُعرض في واجهة الكاشير.
    /// </summary>
    public async Task<string> EInvoiceStatusAsync(Guid invoiceId, CancellationToken ct = default)
    {
        _current.DemandAny("pos.sell", "sales.view");
        // Looks up the e-invoice record for this sales invoice.
        var doc = await _documents.GetEInvoiceAsync(_current.TenantId, EInvoiceKind.SalesInvoice, invoiceId, ct);
        if (doc is null)
        {
            // Without a record, the text depends only on whether the tenant's current e-invoice
            // device is active.
            var device = await _documents.GetCurrentEInvoiceDeviceAsync(_current.TenantId, ct);
            return device is not null && device.Status == EInvoiceDeviceStatus.Active
                ? "قيد التجهيز للإرسال" : "الربط مع الهيئة غير مفعّل";
        }
        // Any status not listed falls back to the enum name.
        return doc.Status switch
        {
            EInvoiceStatus.Pending => "بانتظار الإرسال للهيئة",
            EInvoiceStatus.Reported => "مُبلَّغ للهيئة",
            EInvoiceStatus.Cleared => "مُعتمد من الهيئة",
            EInvoiceStatus.AcceptedWithWarnings => "مقبول مع ملاحظات",
            EInvoiceStatus.Rejected => "مرفوض — راجع سجل الفواتير الإلكترونية",
            _ => doc.Status.ToString()
        };
    }
}
