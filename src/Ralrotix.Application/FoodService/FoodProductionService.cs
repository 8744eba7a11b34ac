/*
 * Runs food-service stock and sales operations, each inside one unit-of-work transaction. A
 * production batch issues recipe ingredients and receives the finished product at their total
 * cost. A waste write-off issues stock and posts an inventory adjustment journal. A pre-order
 * takes a deposit, and on delivery it consumes made-to-order ingredients, raises a credit sales
 * invoice and collects the balance. Mutating methods check permissions first, then look up their
 * idempotency key, so a retry returns the earlier result flagged as existed. Pre-order payments
 * and refunds go through vouchers, and cash ones also log a shift cash movement when a shift id is
 * given.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.FoodService;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Grocery;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Pos;

namespace Ralrotix.Application.FoodService;

/// <summary>Production batches, waste, and pre-orders.</summary>
public sealed class FoodProductionService(
    IFoodServiceRepository fs,
    IGroceryRepository batches,
    ICatalogRepository catalog,
    ITenantRepository tenants,
    IDocumentRepository documents,
    IPartyRepository partyRepo,
    PartyService parties,
    SalesService sales,
    VoucherService vouchers,
    PosService pos,
    StockEngine stock,
    AutoPostingService posting,
    DocumentNumbering numbering,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock) {
  // ── Production (finished products) ────────────────────────────

  public const string ProductionSource = "fs_production";
  /// <summary>
  /// Used as the source tag on waste movements, and the replay check in WasteAsync looks movements
  /// up by this tag.
  /// </summary>
  public const string WasteSource = "fs_waste";
  /// <summary>
  /// Tags the ingredient consumption movements of delivered pre-orders and every pre-order audit
  /// entry (create, deliver, cancel).
  /// </summary>
  public const string PreOrderConsumptionSource = "fs_preorder";

  /// <summary>Manufacture M units: issue ingredients per M-specific recipe, receive finished product at computed cost.</summary>
  public Task<ProductionView> ProduceAsync(ProductionRequest r, CancellationToken ct = default) {
    // Checked before the transaction opens, so a caller without the permission never reaches the
    // idempotency lookup.
    current.Demand("fs.production");
    return uow.ExecuteInTransactionAsync(async t => {
      // A batch already saved under the same key is returned with existed = true, and no
      // ingredients are issued a second time.
      var existing = await fs.FindProductionByKeyAsync(current.TenantId, r.IdempotencyKey, t);
      if (existing is not null) return await ViewAsync(existing, true, t);
      var product = await catalog.GetProductAsync(current.TenantId, r.ProductId, t)
          ?? throw new NotFoundException("product.not_found", "الصنف غير موجود.");
      // The finished product must be a stock item because the receive step below adds stock for
      // it.
      if (!product.IsStock)
        throw new ValidationException("fs.production_stock", $"«{product.NameAr}» صنف خدمي؛ المنتج الجاهز يجب أن يكون صنفاً مخزنياً.");
      // Each recipe line's Quantity is per one finished unit; it is multiplied by r.Quantity
      // below, e.g. 0.2 kg flour × 50 units = 10 kg issued.
      var recipe = await fs.ListRecipeLinesAsync(current.TenantId, [product.Id], t);
      if (recipe.Count == 0)
        throw new ValidationException("fs.production_recipe", $"عرّف وصفة «{product.NameAr}» أولاً.");
      // The warehouse is matched by id among the tenant's warehouses; an id not found there fails
      // validation.
      var wh = (await tenants.ListWarehousesAsync(current.TenantId, t)).FirstOrDefault(w => w.Id == r.WarehouseId)
          ?? throw new ValidationException("stock.warehouse", "المستودع غير موجود.");
      var tenant = await tenants.GetAsync(current.TenantId, t)
          ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
      // The number comes from the "PRD" series for the production date and is drawn before the
      // issues so it can appear in the movement notes.
      var number = await numbering.NextAsync(current.TenantId, "PRD", r.Date, t);
      // The batch is created before stock moves so its Id can serve as the source id of every
      // movement; it joins the repository only after its cost is known.
      var batch = new FsProductionBatch(current.TenantId, number, product.Id, wh.Id, r.Date,
          r.Quantity, r.ExpiryDate, r.Notes, r.IdempotencyKey, current.UserId, clock.UtcNow);
      // Ingredient names are used only for movement labels; an ingredient missing from the catalog
      // gets a generic fallback label instead of failing.
      var names = (await catalog.GetProductsAsync(current.TenantId,
          [.. recipe.Select(x => x.IngredientId)], t)).ToDictionary(p => p.Id, p => p.NameAr);
      // 1) Issue ingredients per recipe × M.
      var ingredientCost = 0m;
      // Each issue returns the cost it took out of stock, and these are summed. Negative stock is
      // allowed only if the tenant setting permits it.
      foreach (var line in recipe) {
        ingredientCost += await stock.IssueAsync(line.IngredientId,
            names.GetValueOrDefault(line.IngredientId) ?? "مكوّن", wh.Id, r.Date,
            MoneyMath.RoundQuantity(line.Quantity * r.Quantity),
            tenant.AllowNegativeStock, StockMovementType.ProductionOut,
            ProductionSource, batch.Id, $"إنتاج {number} — {product.NameAr}", t);
      }
      // Rounded once after summing, not per line, so per-line rounding differences do not add up.
      ingredientCost = MoneyMath.Round(ingredientCost);
      // 2) Receive finished product at computed cost (unit = ingredients total / M).
      await stock.ReceiveAsync(product.Id, wh.Id, r.Date, r.Quantity, ingredientCost,
          StockMovementType.ProductionIn, ProductionSource, batch.Id, $"إنتاج {number}", t);
      // The batch records the same rounded total that was passed to the receive, e.g. 45.00 for 10
      // units means 4.50 per unit in stock.
      batch.SetCost(ingredientCost);
      fs.Add(batch);
      // 3) Track shelf life (FEFO) on the finished product.
      if (r.ExpiryDate is { } exp)
        batches.Add(new ExpiryBatch(current.TenantId, product.Id, wh.Id, number, exp, r.Quantity,
            ProductionSource, batch.Id, reference: number, current.UserId, clock.UtcNow));
      await audit.WriteAsync(current.TenantId, current.UserId, "fs.production",
          ProductionSource, batch.Id,
          new { number, product = product.Code, r.Quantity, cost = ingredientCost, warehouse = wh.Code }, t);
      // Nothing is persisted until this save, so a failure in any earlier step leaves no batch row
      // behind.
      await uow.SaveChangesAsync(t);
      return await ViewAsync(batch, false, t);
    }, ct);
  }

  /// <summary>
  /// Results are newest first by creation time, and each row costs one extra catalog lookup for the
  /// product name.
  /// </summary>
  public async Task<IReadOnlyList<ProductionView>> ListProductionAsync(DateOnly from, DateOnly to, CancellationToken ct = default) {
    current.DemandAny("fs.production", "inventory.view");
    var list = new List<ProductionView>();
    foreach (var b in (await fs.ListProductionAsync(current.TenantId, from, to, ct)).OrderByDescending(b => b.CreatedAt))
      list.Add(await ViewAsync(b, false, ct));
    return list;
  }

  /// <summary>
  /// If the product no longer resolves, the name is an empty string rather than an error.
  /// </summary>
  private async Task<ProductionView> ViewAsync(FsProductionBatch b, bool existed, CancellationToken t)
      => new(b.Id, b.Number, b.ProductId, (await catalog.GetProductAsync(current.TenantId, b.ProductId, t))?.NameAr ?? "",
          b.WarehouseId, b.Date, b.Quantity, b.Cost, b.ExpiryDate, b.Notes, existed);

  // ── Waste / Spoilage ─────────────────────────────────────────

  /// <summary>Write off finished product: issue stock and post Dr Expenses/Cr Inventory.</summary>
  public Task<DocumentPostResult> WasteAsync(WasteRequest r, CancellationToken ct = default) {
    // Permission and input checks run before the transaction: a blank reason or a zero or negative
    // quantity is rejected.
    current.DemandAny("fs.production", "inventory.adjust");
    if (string.IsNullOrWhiteSpace(r.Reason))
      throw new ValidationException("stock.reason", "سبب الهدر مطلوب.");
    if (r.Quantity <= 0)
      throw new ValidationException("stock.qty", "الكمية يجب أن تكون أكبر من صفر.");
    return uow.ExecuteInTransactionAsync(async t => {
      // Idempotency: same request never writes off twice — the movement itself is the record (journal on first run).
      var key = $"fs-waste:{r.IdempotencyKey}";
      // The id is derived from the key, so a retry gets the same id and can find the movements
      // written the first time.
      var resultId = DeterministicId(key);
      var done = await batches.ListMovementsBySourceAsync(current.TenantId, WasteSource, resultId, t);
      // On replay the cost is rebuilt from the stored movements, but the journal number is not
      // recovered and comes back empty.
      if (done.Count > 0) return new DocumentPostResult(resultId, "", done.Sum(m => m.CostAmount), true);
      var product = await catalog.GetProductAsync(current.TenantId, r.ProductId, t)
          ?? throw new ValidationException("stock.product", "الصنف غير موجود.");
      if (!product.IsStock) throw new ValidationException("stock.service", "الخدمات لا تُخزَّن.");
      var wh = (await tenants.ListWarehousesAsync(current.TenantId, t)).FirstOrDefault(w => w.Id == r.WarehouseId)
          ?? throw new ValidationException("stock.warehouse", "المستودع غير موجود.");
      var tenant = await tenants.GetAsync(current.TenantId, t)
          ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
      // The trimmed reason becomes the movement note and the journal description prefix.
      var note = $"هدر: {r.Reason.Trim()}";
      var cost = await stock.IssueAsync(product.Id, product.NameAr, wh.Id, r.Date, r.Quantity,
          tenant.AllowNegativeStock, StockMovementType.Damaged, WasteSource, resultId, note, t);
      var number = "";
      // A journal is posted only for a positive cost; a zero-cost issue still writes the movement
      // but leaves the number empty.
      if (cost > 0) {
        var posted = await posting.PostAsync(new AutoPostingRequest(JournalSource.Inventory, resultId,
            product.Code, r.Date, r.Date, $"{note} — {product.NameAr}",
            PostingRules.InventoryAdjustment(cost, increase: false, product.Code), key, wh.BranchId), t);
        number = posted.Number;
      }
      // Waste is audited against the product id, unlike production, which is audited against the
      // batch.
      await audit.WriteAsync(current.TenantId, current.UserId, "fs.waste", "product", product.Id,
          new { product = product.Code, r.Quantity, cost, r.Reason, warehouse = wh.Code }, t);
      await uow.SaveChangesAsync(t);
      return new DocumentPostResult(resultId, number, cost, false);
    }, ct);
  }

  /// <summary>Deterministic id from the idempotency key (lets same-key retries detect the original).</summary>
  private Guid DeterministicId(string key) {
    // SHA-256 over "tenantId|key" with the tenant id in N format, so the same key in two tenants
    // yields different ids.
    var h = SHA256.HashData(Encoding.UTF8.GetBytes($"{current.TenantId:N}|{key}"));
    // The first 16 of the 32 hash bytes form the Guid; the same tenant and key always produce the
    // same Guid.
    return new Guid(h.AsSpan(0, 16));
  }

  // ── Pre-orders ───────────────────────────────────────────────

  public Task<PreOrderView> CreatePreOrderAsync(PreOrderRequest r, CancellationToken ct = default) {
    current.Demand("fs.preorders");
    // Empty orders and negative deposits are rejected before any database work.
    if (r.Lines.Count == 0) throw new ValidationException("fs.preorder_lines", "أضف أصناف الطلب.");
    if (r.Deposit < 0) throw new ValidationException("fs.preorder_deposit", "العربون لا يكون سالباً.");
    return uow.ExecuteInTransactionAsync(async t => {
      // Idempotency under concurrent retries: same key returns the original document/deposit.
      var existing = await fs.FindPreOrderByKeyAsync(current.TenantId, r.IdempotencyKey, t);
      // Same key returns the stored order with existed = true; no second deposit voucher is
      // created.
      if (existing is not null) return View(existing, true);
      // A due time up to five minutes before now is still accepted; anything earlier is rejected.
      if (r.DueAt < clock.UtcNow.AddMinutes(-5)) throw new ValidationException("fs.preorder_due", "موعد التسليم في الماضي.");
      // The branch must have food-service settings with pre-orders switched on.
      var branch = await fs.GetBranchSettingsAsync(current.TenantId, r.BranchId, t)
          ?? throw new ValidationException("fs.branch_not_setup", "لم يُعدّ هذا الفرع بعد.");
      if (!branch.PreOrdersEnabled) throw new ValidationException("fs.preorders_disabled", "الطلبات المسبقة غير مفعّلة في هذا الفرع.");
      // Source warehouse: first active warehouse of the branch (default).
      var wh = (await tenants.ListWarehousesAsync(current.TenantId, t))
          .Where(w => w.BranchId == r.BranchId && w.IsActive)
          .OrderBy(w => w.Code, StringComparer.Ordinal).FirstOrDefault()
          ?? throw new ValidationException("fs.branch_warehouse", "لا يوجد مستودع نشط لهذا الفرع.");
      // Resolve lines and prices (server is source of truth).
      var products = (await catalog.GetProductsAsync(current.TenantId, [.. r.Lines.Select(l => l.ProductId)], t)).ToDictionary(p => p.Id);
      var lines = new List<PreOrderLineView>();
      // The index gives 1-based line numbers in the error messages.
      foreach (var (l, i) in r.Lines.Select((l, i) => (l, i))) {
        if (!products.TryGetValue(l.ProductId, out var p)) throw new ValidationException("document.product_not_found", $"السطر {i + 1}: الصنف غير موجود.");
        // Menu prices must be tax-inclusive, so every line amount and the total are gross figures.
        if (!p.PriceIncludesTax) throw new ValidationException("fs.price_gross", $"«{p.NameAr}»: أسعار المنيو شاملة الضريبة.");
        if (l.Quantity <= 0) throw new ValidationException("fs.qty", $"السطر {i + 1}: الكمية أكبر من صفر.");
        // A client price is optional and defaults to the catalog sale price. Any different
        // proposed price requires the price override permission.
        var price = l.UnitPrice ?? p.SalePrice;
        if (price < 0) throw new ValidationException("fs.price", $"السطر {i + 1}: السعر لا يكون سالباً.");
        if (l.UnitPrice is { } proposed && proposed != p.SalePrice) current.Demand("pos.price_override");
        // Rounded per line, e.g. 3 × 12.50 = 37.50; the total is the sum of these rounded amounts.
        var amount = MoneyMath.Round(l.Quantity * price);
        lines.Add(new PreOrderLineView(p.Id, p.NameAr, l.Quantity, price, amount, l.Notes));
      }
      var total = MoneyMath.Round(lines.Sum(l => l.Amount));
      // The deposit may equal the total but not exceed it.
      if (r.Deposit > total)
        throw new ValidationException("fs.preorder_deposit", $"العربون أكبر من الإجمالي ({total:N2}).");
      // Without a customer id, a customer is matched by phone or created, so every pre-order has a
      // customer for its vouchers and invoice.
      var customerId = r.CustomerId ?? await EnsureCustomerAsync(r.CustomerName, r.Phone, t);
      // Numbered by today's date, not the due date.
      var number = await numbering.NextAsync(current.TenantId, "PRE", clock.Today, t);
      // The resolved lines, with prices, are stored as a JSON snapshot; delivery invoices from
      // this snapshot, not from current catalog prices.
      var pre = new FsPreOrder(current.TenantId, number, r.BranchId, wh.Id, customerId, r.CustomerName, r.Phone,
          r.DueAt, r.Specs, JsonSerializer.Serialize(lines, Json), total, r.IdempotencyKey, current.UserId, clock.UtcNow);
      fs.Add(pre);
      if (r.Deposit > 0)
        await ReceiveAsync(pre, r.Deposit, r.DepositByCard, $"عربون الطلب المسبق {number}", $"{r.IdempotencyKey}:deposit", r.ShiftId, t);
      await audit.WriteAsync(current.TenantId, current.UserId, "fs.preorder", PreOrderConsumptionSource, pre.Id,
          new { number, r.CustomerName, total = pre.Total, deposit = r.Deposit, r.DueAt }, t);
      await uow.SaveChangesAsync(t);
      return View(pre, false);
    }, ct);
  }

  public Task<PreOrderView> AddPaymentAsync(Guid preOrderId, decimal amount, bool byCard, string idempotencyKey, Guid? shiftId = null, CancellationToken ct = default) {
    current.Demand("fs.preorders");
    return uow.ExecuteInTransactionAsync(async t => {
      var pre = await PreOrderAsync(preOrderId, t);
      // Idempotency here rests on the voucher key: an existing voucher under this key returns the
      // order unchanged with existed = true.
      if (await documents.FindVoucherByKeyAsync(current.TenantId, idempotencyKey, t) is not null)
        return View(pre, true); // idempotent
      await ReceiveAsync(pre, amount, byCard, $"دفعة على الطلب المسبق {pre.Number}", idempotencyKey, shiftId, t);
      await uow.SaveChangesAsync(t);
      return View(pre, false);
    }, ct);
  }

  public Task<PreOrderView> MarkReadyAsync(Guid preOrderId, CancellationToken ct = default) {
    current.DemandAny("fs.preorders", "fs.production", "fs.kitchen");
    return uow.ExecuteInTransactionAsync(async t => {
      var pre = await PreOrderAsync(preOrderId, t);
      // The allowed status transitions are enforced by the entity's MarkReady, not here.
      pre.MarkReady();
      await uow.SaveChangesAsync(t);
      return View(pre, false);
    }, ct);
  }

  public Task<DeliverPreOrderResult> DeliverAsync(DeliverPreOrderRequest r, CancellationToken ct = default) {
    // Delivery needs both pre-order and selling permission because it posts a sales invoice.
    current.DemandAll("fs.preorders", "pos.sell");
    return uow.ExecuteInTransactionAsync(async t => {
      // Idempotency under concurrent retries: return the captured invoice without re-consuming/re-charging.
      var invoice0 = await documents.FindSalesByKeyAsync(current.TenantId, r.IdempotencyKey, t);
      // On replay the existing invoice is reported with the deposit capped at its grand total and
      // a remaining of 0; nothing is consumed or charged again.
      if (invoice0 is not null) {
        var pre0 = await PreOrderAsync(r.PreOrderId, t);
        return new DeliverPreOrderResult(invoice0.Id, invoice0.Number, invoice0.GrandTotal,
            Math.Min(pre0.Paid, invoice0.GrandTotal), 0, true);
      }
      var pre = await PreOrderAsync(r.PreOrderId, t);
      var lines = JsonSerializer.Deserialize<List<PreOrderLineView>>(pre.LinesJson, Json) ?? [];
      // Consume the recipe ingredients of items whose menu item is fifo-prepared.
      decimal depositBefore = pre.Paid;
      var items = (await fs.ListMenuItemsAsync(current.TenantId, t)).ToDictionary(i => i.ProductId);
      // Only lines whose menu item is MadeToOrder consume ingredients now; products with no menu
      // item or another prep mode are skipped.
      var made = lines.Where(l => items.TryGetValue(l.ProductId, out var sellable) && sellable.PrepMode == PrepMode.MadeToOrder).ToList();
      if (made.Count > 0) {
        var tenant = await tenants.GetAsync(current.TenantId, t) ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // Recipes are loaded once for the distinct products and then filtered per line.
        var recipesAll = await fs.ListRecipeLinesAsync(current.TenantId, [.. made.Select(q => q.ProductId).Distinct()], t);
        var recipes = recipesAll.ToList();
        var names = (await catalog.GetProductsAsync(current.TenantId, [.. recipes.Select(x => x.IngredientId).Distinct()], t)).ToDictionary(p => p.Id, p => p.NameAr);
        decimal recipeCost = 0;
        foreach (var m in made)
          foreach (var line in recipes.Where(x => x.ProductId == m.ProductId))
            recipeCost += await stock.IssueAsync(line.IngredientId, names.GetValueOrDefault(line.IngredientId) ?? "مكوّن",
                pre.WarehouseId, clock.Today, MoneyMath.RoundQuantity(line.Quantity * m.Quantity), tenant.AllowNegativeStock,
                StockMovementType.Consumption, PreOrderConsumptionSource, pre.Id, $"{pre.Number} · {m.Name}", t);
        // A cost-of-sales journal is posted only for a positive rounded cost, keyed per pre-order
        // so it can be posted only once per order.
        if (MoneyMath.Round(recipeCost) > 0)
          await posting.PostAsync(new AutoPostingRequest(JournalSource.Inventory, pre.Id, pre.Number,
              clock.Today, clock.Today, $"مكونات الطلب المسبق {pre.Number}",
              PostingRules.CostOfSales(recipeCost, pre.Number), $"fs-preorder-consume:{pre.Id}", pre.BranchId), t);
      }
      // The invoice is simplified and on credit to the order's customer, priced from the snapshot.
      // A line note is appended in parentheses to the item name as the description.
      var invoice = await sales.PostCoreAsync(new SalesInvoiceRequest(
          SalesInvoiceKind.Simplified, clock.Today, pre.CustomerId, SettlementType.Credit,
          pre.WarehouseId,
          [.. lines.Select(l => new DocumentLineRequest(l.ProductId, l.Quantity, l.UnitPrice, default, Description: l.Notes is { Length: > 0 } n ? $"{l.Name} ({n})" : null))],
          r.IdempotencyKey, Notes: $"الطلب المسبق {pre.Number}", PosShiftId: r.ShiftId), replacesId: null, t);
      // Remaining after deposit from the actual total (deposit may exceed pre.Total by ≤0.05 tolerance).
      if (depositBefore > invoice.GrandTotal + 0.05m)
        throw new ValidationException("fs.preorder_overpaid", $"المدفوع ({depositBefore:N2}) أكبر من الفاتورة ({invoice.GrandTotal:N2}); راجع أسعار الطلب.");
      // E.g. invoice 120.00 and deposit 50.00 give 70.00 to collect; a deposit of 120.03 gives 0
      // and no receipt.
      var remaining = Math.Max(0m, MoneyMath.Round(invoice.GrandTotal - depositBefore));
      if (remaining > 0)
        await ReceiveAsync(pre, remaining, r.PayByCard, $"تحصيل المتبقي — الطلب المسبق {pre.Number} · فاتورة {invoice.Number}", $"{r.IdempotencyKey}:balance", r.ShiftId, t, invoice.Number, allowAbovePlan: true);
      pre.Deliver(invoice.Id, invoice.Number);
      await audit.WriteAsync(current.TenantId, current.UserId, "fs.preorder_deliver", PreOrderConsumptionSource, pre.Id,
          new { pre.Number, invoice = invoice.Number, total = invoice.GrandTotal, deposit = depositBefore, remaining }, t);
      await uow.SaveChangesAsync(t);
      // The deposit reported is capped at the invoice total, matching the replay branch.
      return new DeliverPreOrderResult(invoice.Id, invoice.Number, invoice.GrandTotal, Math.Min(depositBefore, invoice.GrandTotal), remaining, false);
    }, ct);
  }

  public Task<PreOrderView> CancelPreOrderAsync(Guid preOrderId, string reason, bool refund, bool refundByCard, string idempotencyKey, Guid? shiftId = null, CancellationToken ct = default) {
    // Cancelling needs both pre-order and void permission; refunds also check treasury permission
    // below.
    current.DemandAll("fs.preorders", "fs.void");
    return uow.ExecuteInTransactionAsync(async t => {
      var pre = await PreOrderAsync(preOrderId, t);
      // Cancelling twice is a no-op that returns the order with existed = true.
      if (pre.Status == PreOrderStatus.Cancelled) return View(pre, true);
      // Read before Cancel so the refund uses the amount held at cancellation.
      var paid = pre.Paid;
      pre.Cancel(reason);
      if (refund && paid > 0) {
        // Payment permission is demanded only when a refund is actually made.
        current.Demand("treasury.payment");
        await vouchers.CreateAndPostAsync(new VoucherRequest(VoucherDirection.Payment, clock.Today,
            refundByCard ? SettlementType.Card : SettlementType.Cash, VoucherTarget.Customer, pre.CustomerId, null,
            Amount: paid, Description: $"رد عربون الطلب المسبق {pre.Number} — {reason.Trim()}", idempotencyKey, Reference: pre.Number), t);
        // Only a cash refund with a shift id records money leaving the shift drawer.
        if (!refundByCard && shiftId is { } shift)
          await pos.AddCashMovementAsync(shift, CashMovementDirection.Out, paid, $"رد عربون {pre.Number}", t);
      }
      await audit.WriteAsync(current.TenantId, current.UserId, "fs.preorder_cancel", PreOrderConsumptionSource, pre.Id,
          new { pre.Number, reason, refunded = refund ? paid : 0 }, t);
      await uow.SaveChangesAsync(t);
      return View(pre, false);
    }, ct);
  }

  public async Task<IReadOnlyList<PreOrderView>> ListPreOrdersAsync(DateOnly from, DateOnly to, CancellationToken ct = default) {
    current.DemandAny("fs.preorders", "fs.production", "fs.kitchen");
    var list = await fs.ListPreOrdersAsync(current.TenantId, from, to, ct);
    // Sorted by due time, earliest first.
    return list.OrderBy(p => p.DueAt).Select(p => View(p, false)).ToList();
  }

  private async Task ReceiveAsync(FsPreOrder pre, decimal amount, bool byCard, string description, string key, Guid? shiftId, CancellationToken t, string? reference = null, bool allowAbovePlan = false) {
    // Zero or negative amounts are rejected for deposits, payments and balance collections.
    if (amount <= 0) throw new ValidationException("fs.payment_amount", "المبلغ أكبر من صفر.");
    current.Demand("treasury.receipt");
    await vouchers.CreateAndPostAsync(new VoucherRequest(VoucherDirection.Receipt, clock.Today,
        byCard ? SettlementType.Card : SettlementType.Cash, VoucherTarget.Customer, pre.CustomerId, null,
        Amount: amount, Description: description, key, Reference: reference ?? pre.Number), t);
    // E.g. total 100, paid 40, amount 70 with allowAbovePlan: the voucher is for 70 but Paid rises
    // by only 60. Without the flag the full amount is added.
    if (allowAbovePlan && MoneyMath.Round(pre.Paid + amount) > pre.Total) pre.AddPayment(Math.Max(0, pre.Total - pre.Paid));
    else pre.AddPayment(amount);
    // Card payments and calls without a shift record no shift cash movement.
    if (!byCard && shiftId is { } shift)
      await pos.AddCashMovementAsync(shift, CashMovementDirection.In, amount, description, t);
  }

  /// <summary>Match customer by phone (normalized digits) or create a new customer from name/phone.</summary>
  private async Task<Guid> EnsureCustomerAsync(string name, string? phone, CancellationToken t) {
    if (!string.IsNullOrWhiteSpace(phone)) {
      // Phones are compared by digits only, so spaces, dashes and a leading plus do not matter.
      var digits = new string(phone.Where(char.IsDigit).ToArray());
      var match = (await partyRepo.ListCustomersAsync(current.TenantId, t))
          .FirstOrDefault(p => p.Phone is not null && new string(p.Phone.Where(char.IsDigit).ToArray()) == digits && digits.Length >= 9);
      if (match is not null) return match.Id;
    }
    // A new customer gets a suggested code, the trimmed name and the phone exactly as entered.
    var code = await parties.SuggestCodeAsync(PartyKind.Customer, t);
    var saved = await parties.SaveAsync(PartyKind.Customer, null, new PartyInput(
        Code: code, NameAr: name.Trim(), NameEn: null, VatNumber: null, CommercialRegistration: null, Phone: phone,
        Email: null, Address: new AddressInput(null, null, null, null, null, null), PaymentTermsDays: 0,
        Notes: "طلب مسبق"), t);
    return saved;
  }

  private async Task<FsPreOrder> PreOrderAsync(Guid id, CancellationToken t)
      => await fs.GetPreOrderAsync(current.TenantId, id, t) ?? throw new NotFoundException("fs.preorder_not_found", "الطلب المسبق غير موجود.");

  private static PreOrderView View(FsPreOrder p, bool existed)
      => new(p.Id, p.Number, p.BranchId, p.CustomerId, p.CustomerName, p.Phone, p.DueAt, p.Specs,
          JsonSerializer.Deserialize<List<PreOrderLineView>>(p.LinesJson, Json) ?? [],
          p.Total, p.Paid, p.Remaining, p.Status, p.InvoiceNumber, p.CreatedAt, existed);

  /// <summary>
  /// Web defaults give camelCase names and case-insensitive reads, matching the serialize calls so
  /// the line snapshot round-trips.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
