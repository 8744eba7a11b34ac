using System.Collections.Generic;

namespace Ralrotix.Application.Operations;

/// <summary>
/// One line of the pricing of a proposed document.
///
/// "Net" is the net PRICE of the line, a total with no VAT.
/// </summary>
public sealed record PreviewLine(string Description, decimal Quantity, decimal UnitPrice,
                                 decimal Net, decimal Tax, decimal Total,
                                 decimal? Available, string? Warning);

/// <summary>
/// What a document WILL do, computed without writing a line.
///
/// <see cref="DocumentKind"/> names the document as the user sees it; the
/// stock answer is the pair <see cref="EInvoiceType"/> / <see cref="MovesStock"/>.
/// </summary>
public sealed record DocumentPreview(string DocumentKind, string EInvoiceType, bool MovesStock,
                                     IReadOnlyList<PreviewLine> Lines,
                                     decimal TotalNet, decimal TotalTax, decimal GrandTotal,
                                     IReadOnlyList<string> Warnings, bool CanIssue);
