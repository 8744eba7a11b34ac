/*
 * Turns customer or supplier aging rows into display strings and a one-line totals summary for a
 * chosen as-of date. IsCustomers and IsSuppliers both read and write the single _kind field.
 * Switching kind raises change notifications and reloads at once, while a new AsOf waits for
 * RefreshCommand. LoadAsync fetches rows from PartyService, replaces Rows wholesale, then builds
 * Summary from that same list.
 */
using System.Collections.ObjectModel;

using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed record AgingRowView(AgingRow Data)
{
    public string Code => Data.Code;
    public string Name => Data.Name;
    /// <summary>
    /// Zero terms shows a fixed word instead of a count, so 30 shows "30" followed by the day word.
    /// </summary>
    public string Terms => Data.PaymentTermsDays == 0 ? "فوري" : $"{Data.PaymentTermsDays} يوم";
    public string Current => M(Data.Buckets.Current);
    public string D60 => M(Data.Buckets.Days31To60);
    public string D90 => M(Data.Buckets.Days61To90);
    public string D120 => M(Data.Buckets.Days91To120);
    public string Over => M(Data.Buckets.Over120);
    public string Advance => M(Data.Advance);
    public string Balance => Display.Money(Data.Balance);
    public string Overdue => M(Data.Overdue);
    /// <summary>
    /// True only when Overdue is above zero, so a zero or negative figure gives false.
    /// </summary>
    public bool HasOverdue => Data.Overdue > 0;
    public string Oldest => Data.OldestDate is { } d ? Display.Date(d) : "—";

    /// <summary>
    /// Bucket, advance and overdue columns show a dash for zero, while Balance calls Display.Money
    /// directly, so a zero balance still shows a figure.
    /// </summary>
    private static string M(decimal v) => v == 0 ? "—" : Display.Money(v);
}

// Receivables and payables by how late they are. The two reports share every line, only the party
// kind differs.
public sealed class AgingViewModel : PageViewModel
{
    private PartyKind _kind = PartyKind.Customer;
    private DateTime? _asOf = DateTime.Today;
    private string _summary = "";

    public AgingViewModel(INavigator navigator) : base(navigator) => RefreshCommand = new AsyncCommand(LoadAsync);

    public override string Title => "أعمار الديون";

    public ObservableCollection<AgingRowView> Rows { get; } = [];

    public AsyncCommand RefreshCommand { get; }
    public DateTime? AsOf { get => _asOf; set => Set(ref _asOf, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public string PartyHeader => _kind == PartyKind.Customer ? "العميل" : "المورد";

    public bool IsCustomers
    {
        get => _kind == PartyKind.Customer;
        // A false assignment is ignored, so the pair acts like radio buttons: only the option
        // being switched on changes _kind, and picking the current kind again neither notifies nor
        // reloads.
        set { if (value && _kind != PartyKind.Customer) { _kind = PartyKind.Customer; Changed(); } }
    }

    public bool IsSuppliers
    {
        get => _kind == PartyKind.Supplier;
        set { if (value && _kind != PartyKind.Supplier) { _kind = PartyKind.Supplier; Changed(); } }
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(IsCustomers));
        OnPropertyChanged(nameof(IsSuppliers));
        OnPropertyChanged(nameof(PartyHeader));
        // The reload task is discarded, so this setter returns before the data arrives.
        _ = LoadAsync();
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var asOf = Display.ToDateOnly(AsOf);
        var kind = _kind;   // capture: the next line awaits, and the handler above mutates the field under it
        var rows = await AppHost.Run<PartyService, IReadOnlyList<AgingRow>>(s => s.GetAgingAsync(kind, asOf));
        // Clearing only after the await keeps the old rows on screen until the new list is in
        // hand.
        Rows.Clear();
        foreach (var r in rows) Rows.Add(new AgingRowView(r));

        // Each total sums one bucket across all rows, e.g. rows with Current 100 and 50 give a
        // 0–30 total of 150; an empty list skips the totals and shows the no-balances text.
        var buckets = rows.Select(r => r.Buckets).ToList();
        Summary = rows.Count == 0 ? "لا توجد أرصدة مفتوحة." :
            $"{rows.Count} {(kind == PartyKind.Customer ? "عميل" : "مورد")} · " +
            $"الرصيد {Display.Money(rows.Sum(r => r.Balance))} · " +
            $"0–30: {Display.Money(buckets.Sum(x => x.Current))} · 31–60: {Display.Money(buckets.Sum(x => x.Days31To60))} · " +
            $"61–90: {Display.Money(buckets.Sum(x => x.Days61To90))} · 91–120: {Display.Money(buckets.Sum(x => x.Days91To120))} · " +
            $"أكثر من 120: {Display.Money(buckets.Sum(x => x.Over120))} · " +
            $"متأخر عن مدة السداد: {Display.Money(rows.Sum(r => r.Overdue))}";
    });
}

public sealed record DirectionOption(Ralrotix.Domain.Documents.VoucherDirection Direction, string Name);
public sealed record TargetOption(Ralrotix.Domain.Documents.VoucherTarget Target, string Name);
