using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>An account choice as the UI shows it: "code — name".</summary>
/// <param name="Id">The account id.</param>
/// <param name="Code">The account code, as typed by users.</param>
/// <param name="Display">The full "code — name" text shown in lists and autocomplete.</param>
public sealed record AccountOption(Guid Id, string Code, string Display);

/// <summary>Decimal parsing that copes with Arabic-Indic digits and Arabic separators.</summary>
public static class Amount
{
    /// <summary>Parses an amount that may use Arabic-Indic digits or Arabic separators,
    /// allowing at most two decimal places.</summary>
    /// <param name="text">The user's raw input.</param>
    /// <param name="value">Receives the parsed amount when the method returns <see langword="true" />.</param>
    /// <returns><see langword="true" /> when the text is a non-negative amount with at most two decimals.</returns>
    public static bool TryParse(string? text, out decimal value) => TryParseAny(text, out value, 2);

    /// <summary>Parses an amount, tolerating Arabic-Indic digits and separators —
    /// <c>٨٫٣٤</c> and <c>1,234.50</c> both parse. Requires a non-negative
    /// value with at most <paramref name="maxScale"/> decimal places.</summary>
    /// <param name="text">The user's raw input.</param>
    /// <param name="value">Receives the parsed amount when the method returns <see langword="true" />.</param>
    /// <param name="maxScale">The most decimal places the parsed value may have; defaults to <c>4</c>.</param>
    /// <returns><see langword="true" /> when the text is a non-negative amount within the decimal-place limit.</returns>
    public static bool TryParseAny(string? text, out decimal value, int maxScale = 4)
    {
        value = 0m;
        // Blank input succeeds with zero, so an untouched debit or credit cell never sets
        // HasError.
        if (string.IsNullOrWhiteSpace(text)) return true; // empty genuinely means "no amount"
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            switch (ch)
            {
                // Arabic-Indic digits map by offset from '٠', so '٣' becomes '3'; the line below
                // does the same for the Extended Arabic-Indic range.
                case >= '٠' and <= '٩': sb.Append((char)('0' + (ch - '٠'))); break;
                case >= '۰' and <= '۹': sb.Append((char)('0' + (ch - '۰'))); break;
                case '.' or '٫': sb.Append('.'); break;
                // Grouping marks and plain spaces are dropped wherever they sit, so "1,2,3" and "1
                // 23" both parse as 123.
                case ',' or '٬' or ' ': break; // grouping, dropped
                // A sign, tab or exponent stays in the text, and because only AllowDecimalPoint is
                // permitted, negative or scientific input fails.
                default: sb.Append(ch); break; // anything else is kept and fails the parse
            }
        }
        // The rounding test enforces maxScale: with 2 places, "8.345" rounds to 8.34, differs from
        // the parsed value, and is rejected, while "8.340" equals 8.34 and passes.
        return decimal.TryParse(sb.ToString(), System.Globalization.NumberStyles.AllowDecimalPoint,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               && value >= 0m && decimal.Round(value, maxScale) == value;
    }

    /// <summary>The amount the user typed, or zero when the text is empty or malformed.</summary>
    public static decimal ValueOrZero(string? text) => TryParse(text, out var v) ? v : 0m;
}

/// <summary>One debit-or-credit line in the manual journal entry form.</summary>
public sealed class JournalLineRow : Ralrotix.Desktop.Infrastructure.ObservableObject
{
    private Guid? _accountId;
    public Guid? AccountId { get => _accountId; set => Set(ref _accountId, value); }

    private string _debit = "";
    public string DebitText { get => _debit; set { if (Set(ref _debit, value)) OnPropertyChanged(nameof(HasError)); } }

    private string _credit = "";
    public string CreditText { get => _credit; set { if (Set(ref _credit, value)) OnPropertyChanged(nameof(HasError)); } }

    private string _description = "";
    public string Description { get => _description; set => Set(ref _description, value); }

    public decimal Debit => Amount.ValueOrZero(DebitText);
    public decimal Credit => Amount.ValueOrZero(CreditText);
    /// <summary>
    /// DebitText and CreditText raise this property from their setters when the text changes.
    /// </summary>
    public bool HasError => !Amount.TryParse(DebitText, out _) || !Amount.TryParse(CreditText, out _);
    /// <summary>
    /// Malformed amounts read as zero through ValueOrZero, so a row with no account and only bad
    /// amounts still counts as empty. Description is not considered.
    /// </summary>
    public bool IsEmpty => AccountId is null && Debit == 0m && Credit == 0m;
}

/// <summary>Loads the reference data the screens need.</summary>
internal static class Lookups
{
    public static async Task<List<AccountOption>> PostableAccountsAsync(bool includeInactive = false)
    {
        var all = await AppHost.Run((AccountService s) => s.ListAsync());
        return all.Where(a => a.IsPostable && (includeInactive || a.IsActive))
            .Select(a => new AccountOption(a.Id, a.Code, $"{a.Code} — {a.NameAr}"))
            .ToList();
    }

    /// <summary>The start of the fiscal year covering today, else of the latest year already started,
    /// else of the earliest year, otherwise the first of the current year.</summary>
    public static async Task<DateOnly> FiscalYearStartAsync()
    {
        // Forms pre-fill this; viewers without accounts.view just see the current year.
        if (!AppHost.Session.Can("accounts.view"))
            return new DateOnly(DateOnly.FromDateTime(DateTime.Today).Year, 1, 1);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var years = await AppHost.Run((FiscalService s) => s.ListAsync());
        // The fallbacks run in order: the year covering today, then the latest year already
        // started, then the earliest year.
        var current = years.FirstOrDefault(y => y.StartDate <= today && y.EndDate >= today)
                   ?? years.Where(y => y.StartDate <= today).OrderByDescending(y => y.StartDate).FirstOrDefault()
                   ?? years.OrderBy(y => y.StartDate).FirstOrDefault();
        // When there are no fiscal years, this falls back to 1 January of the current year.
        return current?.StartDate ?? new DateOnly(today.Year, 1, 1);
    }

    /// <summary>Open for postings?</summary>
    public static bool IsOpen(Ralrotix.Domain.Fiscal.FiscalStatus s) => s == Ralrotix.Domain.Fiscal.FiscalStatus.Open;
}

/// <summary>A statement choice for the export screen.</summary>
/// <param name="Kind">Which statement the option generates.</param>
/// <param name="Name">The Arabic label shown to the user.</param>
public sealed record StatementKindOption(StatementKind Kind, string Name);
