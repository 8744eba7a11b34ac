using System;
using System.Collections.Generic;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Operations;

/// <summary>
/// What a user types to register an additional sale: which invoice to modify,
/// how, and which lines.
///
/// This is the REQUEST, with no price and no tax.
/// </summary>
public sealed record AdditionalSaleRequest(Guid OriginalInvoiceId, DateOnly IssueDate,
                                           SettlementType Settlement,
                                           IReadOnlyList<AdditionalSaleLine> Lines,
                                           string IdempotencyKey, string? Notes = null);
