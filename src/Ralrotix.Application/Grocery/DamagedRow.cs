/*
 * Immutable record of a dated product line with quantity, value and reference; equality compares
 * every field.
 */
using System;

namespace Ralrotix.Application.Grocery;

public sealed record DamagedRow(
    DateOnly Date,
    Guid ProductId,
    string Code,
    string Name,
    decimal Quantity,
    decimal Value,
    string Reference);
