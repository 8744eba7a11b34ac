/*
 * Stock movement types numbered 1 to 15, pairing inward and outward kinds such as
 * TransferIn/TransferOut and CancelIn/CancelOut.
 */
namespace Ralrotix.Domain.Inventory;

public enum StockMovementType
{
    Opening = 1,
    PurchaseReceipt = 2,
    SaleIssue = 3,
    AdjustmentIn = 4,
    AdjustmentOut = 5,
    SaleReturnIn = 6,
    PurchaseReturnOut = 7,
    TransferIn = 8,
    TransferOut = 9,
    Damaged = 10,
    CancelIn = 11,
    CancelOut = 12,
    Consumption = 13,
    ProductionOut = 14,
    ProductionIn = 15
}
