using System;

namespace Ralrotix.Application.Grocery;

/// <summary>
/// A supplier's balance position.
/// </summary>
public sealed record SupplierBalanceRow(
    Guid SupplierId,
    string Code,
    string Name,
    decimal Balance);
