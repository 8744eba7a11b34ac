using System.Globalization;
using System.Text.Json;

namespace Ralrotix.Application.Data;

/// <summary>
/// نقل البيانات بين قواعد مختلفة: من الأداة المكتبية (SQLite) إلى الخادم (PostgreSQL).
///
/// يحدد ترتيب إدراج الجداول وحجم الدفعات، ويحوّل القيم بحسب نوع العمود في
/// PostgreSQL لا بحسب شكلها.
/// </summary>
public static class DataTransfer
{
    /// <summary>
    /// جداول لا تُنقل بين القاعدتين.
    /// </summary>
    public static readonly IReadOnlySet<string> Excluded =
        new HashSet<string>(StringComparer.Ordinal) { "schema_migrations", "db_instance" };

    /// <summary>
    /// ترتيب إدراج الجداول بحيث يسبق كل جدول مرجعي الجداول التي تشير إليه.
    ///
    /// <para>
    /// في كل جولة تُضاف الجداول التي أُدرجت كل مراجعها، بالترتيب الأبجدي. إن لم
    /// يبقَ جدول جاهز فهناك حلقة في المفاتيح الأجنبية.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> InsertOrder(
        IEnumerable<string> tables, IEnumerable<(string Child, string Parent)> foreignKeys)
    {
        // The sorted set drops duplicate names and fixes ordinal order; with no tables the loop
        // never runs and the result is empty.
        var all = new SortedSet<string>(tables, StringComparer.Ordinal);
        // Every table gets an entry, even with no parents, so the lookup in the readiness check
        // never misses.
        var parents = all.ToDictionary(t => t, _ => new HashSet<string>(StringComparer.Ordinal),
            StringComparer.Ordinal);
        // Repeated keys between the same pair count once.
        foreach (var (child, parent) in foreignKeys)
        {
            // المرجع الذاتي والجداول غير المنقولة لا تُعدّ تبعية.
            if (child != parent && all.Contains(child) && all.Contains(parent)) parents[child].Add(parent);
        }

        var order = new List<string>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        // Each round adds at least one table or throws, so the loop always ends.
        while (order.Count < all.Count)
        {
            // Readiness is taken once per round, so a table unlocked by this round's inserts waits
            // for the next round. With tables a, b, c where b references a, round one gives a, c
            // and round two gives b, so the order is a, c, b.
            var ready = all.Where(t => !done.Contains(t) && parents[t].All(done.Contains)).ToList();
            // Every remaining table still waits on another remaining table, so no order exists;
            // the message lists all of them.
            if (ready.Count == 0)
                throw new InvalidOperationException(
                    "حلقة في المفاتيح الأجنبية بين: " + string.Join("، ", all.Where(t => !done.Contains(t))));
            foreach (var t in ready) { order.Add(t); done.Add(t); }
        }
        return order;
    }

    /// <summary>
    /// عدد الصفوف في الدفعة الواحدة: 60000 مقسومة على عدد الأعمدة، بين 1 و500.
    /// </summary>
    public static int RowsPerBatch(int columns) => Math.Clamp(60_000 / Math.Max(1, columns), 1, 500);

    /// <summary>
    /// يحوّل قيمة مقروءة من SQLite إلى النوع المناسب لعمود PostgreSQL.
    /// </summary>
    public static object ToPostgres(string pgType, object? value)
    {
        // Null and DBNull both map to DBNull.Value before the switch, so no branch and no call to
        // Bad sees a null.
        if (value is null || value is DBNull) return DBNull.Value;
        // Invariant culture keeps number and date parsing independent of the machine's culture
        // settings.
        var ci = CultureInfo.InvariantCulture;
        // Dispatch is on the exact type name; any other spelling throws NotSupportedException.
        return pgType switch
        {
            "uuid" => value switch
            {
                Guid g => g,
                string s => Guid.Parse(s),
                byte[] b when b.Length == 16 => new Guid(b),
                _ => throw Bad(pgType, value),
            },
            "boolean" => value switch
            {
                bool b => b,
                long n => n != 0,
                int n => n != 0,
                string s => s is "1" or "true" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
                _ => throw Bad(pgType, value),
            },
            "integer" => Convert.ToInt32(value, ci),
            "bigint" => Convert.ToInt64(value, ci),
            "smallint" => Convert.ToInt16(value, ci),
            "numeric" => value switch
            {
                decimal m => m,
                string s => decimal.Parse(s, NumberStyles.Float, ci),
                double d => (decimal)d,
                long n => n,
                _ => Convert.ToDecimal(value, ci),
            },
            "timestamp with time zone" => value switch
            {
                DateTimeOffset o => o.ToUniversalTime(),
                DateTime d => new DateTimeOffset(d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime()),
                string s => DateTimeOffset.Parse(s, ci, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
                _ => throw Bad(pgType, value),
            },
            "date" => value switch
            {
                DateOnly d => d,
                DateTime d => DateOnly.FromDateTime(d),
                string s => DateOnly.ParseExact(s.Length > 10 ? s[..10] : s, "yyyy-MM-dd", ci),
                _ => throw Bad(pgType, value),
            },
            "bytea" => value as byte[] ?? throw Bad(pgType, value),
            "text" or "character varying" or "character" => value as string ?? Convert.ToString(value, ci)!,
            _ => throw new NotSupportedException("نوع عمود غير مدعوم في النقل: " + pgType),
        };
    }

    /// <summary>يحوّل قيمة مقروءة من PostgreSQL إلى الشكل المخزَّن في SQLite.</summary>
    public static object ToSqlite(string pgType, object? value)
    {
        // Same null rule as ToPostgres.
        if (value is null || value is DBNull) return DBNull.Value;
        var ci = CultureInfo.InvariantCulture;
        // Guids are written in upper-case hyphenated form, so one Guid always yields the same
        // text.
        return pgType switch
        {
            "uuid" => value switch
            {
                Guid g => g.ToString("D").ToUpperInvariant(),
                string s => Guid.Parse(s).ToString("D").ToUpperInvariant(),
                _ => throw Bad(pgType, value),
            },
            "boolean" => value switch
            {
                bool b => (long)(b ? 1 : 0),
                _ => throw Bad(pgType, value),
            },
            "integer" or "bigint" or "smallint" => Convert.ToInt64(value, ci),
            "numeric" => Convert.ToDecimal(value, ci).ToString(ci),
            // قيمة DateTime بلا نوع تُعدّ UTC، وغيرها يُحوَّل إلى UTC.
            "timestamp with time zone" => value switch
            {
                DateTimeOffset o => o.ToString(SqliteTimestampFormat, ci),
                DateTime d => new DateTimeOffset(d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime()).ToString(SqliteTimestampFormat, ci),
                _ => throw Bad(pgType, value),
            },
            "date" => value switch
            {
                DateOnly d => d.ToString("yyyy-MM-dd", ci),
                DateTime d => d.ToString("yyyy-MM-dd", ci),
                _ => throw Bad(pgType, value),
            },
            "bytea" => value as byte[] ?? throw Bad(pgType, value),
            // عمود character يُملأ بالمسافات؛ تُزال المسافات الزائدة في النهاية.
            "character" => ((value as string) ?? Convert.ToString(value, ci)!).TrimEnd(' '),
            "text" or "character varying" => value as string ?? Convert.ToString(value, ci)!,
            _ => throw new NotSupportedException("نوع عمود غير مدعوم في النقل: " + pgType),
        };
    }

    /// <summary>
    /// خطأ قيمة لا تناسب نوع العمود.
    /// </summary>
    private static FormatException Bad(string type, object value) =>
        new("قيمة غير متوقعة لعمود من نوع " + type + ": " + value.GetType().Name);
    /// <summary>صيغة الطابع الزمني المخزَّن في SQLite.</summary>
    private const string SqliteTimestampFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz";
}
