using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>گزارش هر کارت KPI — عنوان، مقدار، توضیح و رنگ (مثبت/منفی)</summary>
public sealed record KpiCard(string Title, string Value, string Hint, bool IsNegative = false);

/// <summary>سند اخیر برای نمایش در لیست داشبورد</summary>
public sealed record RecentEntry(Guid Id, string Number, string Date, string Description, string Amount, string Status);

/// <summary>یک کارت منو در گرید داشبورد</summary>
public sealed record HomeTile(string Title, string Subtitle, string Icon, string Color, RelayCommand Command);

/// <summary>بخشی گروه‌بندی‌شده از کارت‌های منو</summary>
public sealed record TileSection(string Title, IReadOnlyList<HomeTile> Tiles);
