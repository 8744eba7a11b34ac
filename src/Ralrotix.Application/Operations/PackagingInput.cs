/*
 * Groups the values for one packaging entry; IsActive defaults to true when omitted.
 */
namespace Ralrotix.Application.Operations;

public sealed record PackagingInput(
    Guid UnitId, decimal Factor, string Barcode, decimal SalePrice, bool IsActive = true);
