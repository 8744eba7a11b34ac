
namespace Ralrotix.Application.Operations;

/// <summary>
/// Arabic-aware product search. Diacritics, tatweel and Arabic
/// normalization on both sides (شوكولاتة = شوكولاته = شكولاته,
/// ٥٠١٠٥٠ = 501050, شاي بالنعناع = شاي بالنعناع). Multi-token queries are
/// order-insensitive: every token must match somewhere in the product
/// (محارم 100*200 finds محارم خشن 100*200؛ wet tissue 100 finds Wet Tissue 100 SHEETS).
/// A token may match the product code.
/// </summary>
public static class ProductSearch
{
    /// <summary>
    /// Returns "" for null, empty or whitespace input. Arabic-Indic digits become ASCII, so '٥'
    /// becomes '5'.
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var raw in text.Trim().ToLowerInvariant())
        {
            char c = raw switch
            {
                >= '٠' and <= '٩' => (char)('0' + (raw - '٠')),
                'أ' or 'إ' or 'آ' or 'ٱ' => 'ا',
                'ة' => 'ه',
                'ى' => 'ي',
                'ؤ' => 'و',
                'ئ' => 'ي',
                _ => raw,
            };
            // Harakat and tatweel are removed after the letter mapping, so a marked letter still
            // normalizes.
            if (c is >= '\u064B' and <= '\u0652' or '\u0640')
                continue; // harakat + tatweel
            sb.Append(char.IsWhiteSpace(c) ? ' ' : c);
        }
        // Runs of whitespace collapse to single spaces, so "شاي  بالنعناع" and "شاي بالنعناع"
        // compare equal.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Splits "5*2" (or "5×2") into quantity 5 and the product query "2" — the
    /// cashier's "حبة*كمية" / "كرتونة*كمية" convention. A non-numeric prefix
    /// ("محارم*2") leaves the input untouched; no multiplier means quantity 1.
    /// </summary>
    public static (decimal Quantity, string Query) SplitQuantity(string input)
    {
        var text = (input ?? "").Trim();
        // Only the first '*' or '×' is considered. A leading '*' (at == 0) never splits.
        var at = text.IndexOfAny(['*', '×']);
        // Example: "٢٫٥*شاي" gives (2.5, "شاي"). A sign is not allowed and q must be positive, so
        // "-2*x" and "0*x" are returned unchanged with quantity 1.
        if (at > 0
            && decimal.TryParse(Normalize(text[..at]).Replace('٫', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var q)
            && q > 0)
            return (q, text[(at + 1)..].Trim());
        return (1m, text);
    }

    public static IReadOnlyList<ProductView> Search(
        IEnumerable<ProductView> products, string query, int max = 50)
    {
        var q = Normalize(query);
        // An empty query returns no products rather than all of them.
        if (q.Length == 0)
            return [];
        var words = q.Split(' ');

        return products
            .Select(p => (Product: p, Rank: Rank(p, q, words)))
            .Where(x => x.Rank < int.MaxValue)
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.Product.NameAr, StringComparer.CurrentCulture)
            .Take(max)
            .Select(x => x.Product)
            .ToList();
    }

    public static ProductView? ExactCode(IEnumerable<ProductView> products, string query)
    {
        // The query is only trimmed, not normalized. A barcode must match exactly, while the code
        // is compared ignoring case.
        var t = query.Trim();
        return t.Length == 0
            ? null
            : products.FirstOrDefault(p =>
                p.Barcodes.Contains(t) || string.Equals(p.Code, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rank 0 is an exact code or barcode match, 1 is a code prefix, 2 is a name prefix, 3 is a
    /// name word starting with the first token, and 4 is any other full match. int.MaxValue means
    /// excluded.
    /// </summary>
    private static int Rank(ProductView p, string q, string[] words)
    {
        var code = p.Code.ToLowerInvariant();
        if (code == q || p.Barcodes.Any(b => b.Equals(q, StringComparison.OrdinalIgnoreCase)))
            return 0;

        var name = Normalize(p.NameAr) + " " + Normalize(p.NameEn);
        // Every token must be found in the name, the code or a barcode. A single missing token
        // excludes the product.
        if (!words.All(w =>
                name.Contains(w, StringComparison.Ordinal)
                || code.Contains(w, StringComparison.Ordinal)
                || p.Barcodes.Any(b => b.Contains(w, StringComparison.OrdinalIgnoreCase))))
            return int.MaxValue;

        if (code.StartsWith(q, StringComparison.Ordinal))
            return 1;
        if (name.StartsWith(q, StringComparison.Ordinal))
            return 2;
        if (name.Split(' ').Any(part => part.StartsWith(words[0], StringComparison.Ordinal)))
            return 3;
        return 4;
    }
}
