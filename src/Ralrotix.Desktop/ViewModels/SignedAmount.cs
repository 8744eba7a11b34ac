/*
 * Parses typed amounts where parentheses or a leading or trailing minus mark a negative value.
 */
namespace Ralrotix.Desktop.ViewModels;

internal static class SignedAmount
{
    /// <summary>يدرك صيغتي المحاسبة: قوسان يدلان على سالب، أو إشارة قبل المقدار أو بعده.</summary>
    public static bool TrySigned(string? text, out decimal value)
    {
        value = 0m;
        var t = text?.Trim() ?? "";
        if (t.Length == 0) return false;

        var negative = false;
        // Each sign marker flips negative, so "(-5)" gives 5 and "12-" gives -12; a trailing minus
        // is checked only when there is no leading one.
        if (t.StartsWith('(') && t.EndsWith(')')) { negative = true; t = t[1..^1]; }
        if (t.Length > 0 && t[0] is '-' or '\u2212') { negative = !negative; t = t[1..]; }
        else if (t.Length > 0 && t[^1] is '-' or '\u2212') { negative = !negative; t = t[..^1]; }

        // A remainder that is empty or all whitespace fails, so "()" and "-" return false.
        if (!Amount.TryParse(t, out var v) || t.Trim().Length == 0) return false;
        value = negative ? -v : v;
        return true;
    }
}
