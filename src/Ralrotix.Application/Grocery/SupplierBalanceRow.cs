using System;

namespace Ralrotix.Application.Grocery;

/// <summary>
/// Posição do saldo de um fornecedor.
/// </summary>
public sealed record SupplierBalanceRow(
    Guid SupplierId,
    string Code,
    string Name,
    decimal Balance);
