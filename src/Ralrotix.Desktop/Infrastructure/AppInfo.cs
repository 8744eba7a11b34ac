using System.Windows;
using Ralrotix.Application.Common;
using Ralrotix.Application.Licensing;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>اسم البرنامج في العناوين.</summary>
public static class AppInfo
{
    public static string AppName => RalrotixProducts.Name(RalrotixProducts.Accounting);
}

/// <summary>النسخة (المنتج) المبنية: العنوان، وبادئات نسخ المنتجات الأخرى في مجلد مشترك.</summary>
public static class ProductEdition
{
    /// <summary>
    /// A blank or whitespace tenant name yields only the program name. Otherwise the title reads
    /// "{tenant} — {program name}".
    /// </summary>
    public static string Title(string tenantName) =>
        string.IsNullOrWhiteSpace(tenantName) ? AppInfo.AppName : $"{tenantName} — {AppInfo.AppName}";

    /// <summary>نسخ منتجات ميجال الأخرى في مجلد النسخ الإضافي: لا تُحذف عند التقليم.</summary>
    public static IEnumerable<string> OtherBackupPrefixes { get; } =
        new[] { RalrotixProducts.Workshop, RalrotixProducts.Grocery, RalrotixProducts.FoodService }.Select(p => $"ralrotix-{p}-").ToArray();
}

/// <summary>الوضع الفاتح والداكن: يبدّل قاموس Themes/Light.xaml أو Dark.xaml في موارد التطبيق.</summary>
public static class ThemeManager
{
    public static string Current { get; private set; } = "light";

    public static void Apply(string? theme)
    {
        // Any value other than "dark", including null, falls back to light. Current therefore only
        // ever holds "light" or "dark".
        Current = theme == "dark" ? "dark" : "light";
        var dictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;
        var source = new Uri($"/Ralrotix.Desktop;component/Themes/{(Current == "dark" ? "Dark" : "Light")}.xaml", UriKind.Relative);
        // The theme dictionary is found by "/Themes/" in its Source. It is replaced in place,
        // keeping its position; on first apply it goes first, so later merged dictionaries take
        // precedence over it.
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("/Themes/") == true);
        if (current is not null) dictionaries[dictionaries.IndexOf(current)] = new ResourceDictionary { Source = source };
        else dictionaries.Insert(0, new ResourceDictionary { Source = source });
    }

    /// <summary>يبدّل الوضع ويرجع اسمه الجديد (يُحفظ في الإعدادات).</summary>
    public static string Toggle()
    {
        // The caller persists the returned name; this method does not save settings.
        Apply(Current == "dark" ? "light" : "dark");
        return Current;
    }
}

/// <summary>فترة جاهزة في قوائم التاريخ.</summary>
public sealed record PeriodOption(PeriodKind Kind, string Name)
{
    /// <summary>
    /// Lists without an item template display ToString, so this is the text shown for the option.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>الفترات الجاهزة وحدودها. Min/Max حدّان بلا تاريخ (حقل فارغ).</summary>
public static class DatePeriods
{
    public static readonly DateOnly Min = DateOnly.MinValue;
    public static readonly DateOnly Max = DateOnly.MaxValue;

    /// <summary>العنصر الأول «مخصص» دائماً.</summary>
    public static IReadOnlyList<PeriodOption> Options { get; } =
    [
        new(PeriodKind.Custom, "مخصص"), new(PeriodKind.All, "الكل"), new(PeriodKind.Today, "اليوم"),
        new(PeriodKind.Yesterday, "أمس"), new(PeriodKind.ThisWeek, "هذا الأسبوع"), new(PeriodKind.LastWeek, "الأسبوع الماضي"),
        new(PeriodKind.ThisMonth, "هذا الشهر"), new(PeriodKind.LastMonth, "الشهر الماضي"),
        new(PeriodKind.MonthBeforeLast, "الشهر قبل الماضي"), new(PeriodKind.ThisYear, "هذه السنة"),
        new(PeriodKind.LastYear, "السنة الماضية"), new(PeriodKind.UpToToday, "حتى اليوم"),
    ];

    /// <summary>حدود الفترة؛ null للمخصص. الأسبوع يبدأ الأحد.</summary>
    public static (DateOnly From, DateOnly To)? Range(PeriodKind kind, DateOnly today)
    {
        // DayOfWeek counts from Sunday as 0, so a Wednesday (3) steps back 3 days to Sunday.
        var week = today.AddDays(-(int)today.DayOfWeek);
        var month = new DateOnly(today.Year, today.Month, 1);
        // Month ends are computed as the day before the next month's 1st, which handles 28 to 31
        // day months and leap years. Custom reaches the default arm and yields null.
        return kind switch
        {
            PeriodKind.All => (Min, Max),
            PeriodKind.Today => (today, today),
            PeriodKind.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            PeriodKind.ThisWeek => (week, week.AddDays(6)),
            PeriodKind.LastWeek => (week.AddDays(-7), week.AddDays(-1)),
            PeriodKind.ThisMonth => (month, month.AddMonths(1).AddDays(-1)),
            PeriodKind.LastMonth => (month.AddMonths(-1), month.AddDays(-1)),
            PeriodKind.MonthBeforeLast => (month.AddMonths(-2), month.AddMonths(-1).AddDays(-1)),
            PeriodKind.ThisYear => (new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31)),
            PeriodKind.LastYear => (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
            PeriodKind.UpToToday => (Min, today),
            _ => null,
        };
    }
}
