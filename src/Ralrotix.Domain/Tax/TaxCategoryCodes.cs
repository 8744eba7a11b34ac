/*
 * Maps each of the four TaxCategory members to its one-letter code; any other value throws
 * ArgumentOutOfRangeException.
 */
namespace Ralrotix.Domain.Tax;

using Ralrotix.Domain.Common;

public static class TaxCategoryCodes
{
    /// <summary>رمز الفئة في UBL وZATCA.</summary>
    public static string ToCode(this TaxCategory c) => c switch
    {
        TaxCategory.Standard => "S",
        TaxCategory.ZeroRated => "Z",
        TaxCategory.Exempt => "E",
        TaxCategory.OutOfScope => "O",
        _ => throw new ArgumentOutOfRangeException(nameof(c))
    };
}
