namespace Ralrotix.Application.Grocery;

using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Inventory;

/// <summary>
/// One line of a grocery purchase. <see cref="ExpiryDate"/> and <see cref="BatchNo"/> ride on the stock movement
/// (<see cref="StockMovement.ExpiryDate"/>/<see cref="StockMovement.BatchNo"/>) for per-batch expiry tracking.
/// </summary>
/// <param name="ProductId">The purchased product.</param>
/// <param name="Quantity">Quantity of the product.</param>
/// <param name="UnitCost">Unit cost of the product.</param>
/// <param name="PackagingId">Optional packaging (e.g. "carton") the quantity is bought in.</param>
/// <param name="Discount">A flat line discount; defaults to zero.</param>
/// <param name="ExpiryDate">Optional expiry of this batch.</param>
/// <param name="BatchNo">Optional batch / lot reference recorded alongside the expiry.</param>
public sealed record GroceryPurchaseLine(
    Guid ProductId,
    decimal Quantity,
    decimal UnitCost,
    Guid? PackagingId = null,
    decimal Discount = 0m,
    DateOnly? ExpiryDate = null,
    string? BatchNo = null);

/// <summary>
/// A grocery supplier-invoice purchase; the grocery differentiator is per-batch expiry on the lines.
/// </summary>
/// <param name="Date">The document date.</param>
/// <param name="SupplierId">The supplier party the payable posts to.</param>
/// <param name="SupplierInvoiceNumber">The supplier's invoice reference for the payable.</param>
/// <param name="Settlement">How it settles, e.g. <see cref="SettlementType.OnCredit"/> or
/// <see cref="SettlementType.Cash"/>.</param>
/// <param name="WarehouseId">The warehouse the goods go into.</param>
/// <param name="Lines">The purchased lines.</param>
/// <param name="IdempotencyKey">Makes a settle safe to replay.</param>
/// <param name="DueDate">Optional payment due date for the on-credit payable.</param>
/// <param name="Notes">Optional free-text note.</param>
public sealed record GroceryPurchaseRequest(
    DateOnly Date,
    Guid SupplierId,
    string SupplierInvoiceNumber,
    SettlementType Settlement,
    Guid WarehouseId,
    IReadOnlyList<GroceryPurchaseLine> Lines,
    string IdempotencyKey,
    DateOnly? DueDate = null,
    string? Notes = null);
