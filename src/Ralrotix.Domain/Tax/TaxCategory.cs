namespace Ralrotix.Domain.Tax;

/// <summary>
/// VAT treatment category. Stored values match the upstream
/// `TaxCategory` enum in `Ralrotix.Trading`.
/// </summary>
/// <remarks>
/// Re-numbering any member would break the data integrity of every tenant
/// schema currently in production; if a future category needs to be
/// inserted between two existing values, prefer adding a sibling enum
/// with its own stable numbering rather than shifting these.
/// </remarks>
public enum TaxCategory
{
    /// <summary>Subject to the standard rate (15% in ZA).</summary>
    Standard = 1,

    /// <summary>Zero-rated — taxable at 0% (e.g. exports, basic foodstuffs).</summary>
    ZeroRated = 2,

    /// <summary>Exempt — outside the scope of VAT.</summary>
    Exempt = 3,

    /// <summary>Outside the scope of VAT (e.g. wages, recoveries).</summary>
    OutOfScope = 4,
}
