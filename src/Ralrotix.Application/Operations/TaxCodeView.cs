/*
 * Describes a tax code with its category and rate as an immutable record.
 */
using Ralrotix.Domain.Tax;

namespace Ralrotix.Application.Operations;

public sealed record TaxCodeView(Guid Id, string Code, string NameAr, TaxCategory Category, decimal RatePercent);
