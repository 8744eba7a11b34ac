namespace Ralrotix.Application.Grocery;

using Ralrotix.Domain.Accounting.Posting;

/// <summary>One line of a till/cart sale.</summary>
/// <param name="ProductId">The sold product.</param>
/// <param name="Quantity">Quantity sold.</param>
/// <param name="PackagingId">Optional packaging the quantity is sold in.</param>
/// <param name="UnitPrice">Optional unit price.</param>
/// <param name="Discount">A flat line discount; defaults to zero.</param>
public sealed record CartLine(
    Guid ProductId,
    decimal Quantity,
    Guid? PackagingId = null,
    decimal? UnitPrice = null,
    decimal Discount = 0m);
