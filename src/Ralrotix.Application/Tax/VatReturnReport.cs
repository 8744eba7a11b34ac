/*
 * Immutable VAT return for a date range, pairing ledger VAT totals with return totals and exposing
 * the net amount due and whether both totals agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrotix.Application.Tax
{
    public sealed record VatReturnReport(
        DateOnly From,
        DateOnly To,
        string TaxNumber,
        IReadOnlyList<VatBox> Boxes,
        IReadOnlyList<VatDetail> Details,
        decimal LedgerOutputVat,
        decimal LedgerInputVat,
        decimal ReturnOutputVat,
        decimal ReturnInputVat,
        IReadOnlyList<VatOtherEntry> OtherEntries,
        decimal OutOfScopeSales,
        decimal OutOfScopePurchases,
        IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// Single throws unless exactly one box is numbered 16.
        /// </summary>
        public decimal NetDue => Boxes.Single(b => b.Number == 16).Vat;

        /// <summary>
        /// Exact decimal equality with no rounding tolerance; output and input VAT must both match.
        /// </summary>
        public bool LedgerMatches =>
            this.LedgerOutputVat == this.ReturnOutputVat
            && this.LedgerInputVat == this.ReturnInputVat;
    }
}
