using System.Globalization;

namespace Ralrotix.Application.Data;

/// <summary>نتيجة نقل قاعدة البيانات: عدد الصفوف المنقولة لكل جدول، ومجموعا المدين والدائن في القيود بعد النقل.</summary>
public sealed record TransferReport(IReadOnlyList<(string Table, long Rows)> Tables, decimal Debit, decimal Credit)
{
    /// <summary>
    /// Invariant culture fixes the separators: 1234567 rows print as 1,234,567, and a debit prints
    /// as 1,234.50.
    /// </summary>
    public string Summary => string.Create(CultureInfo.InvariantCulture,
        $"نُقل {Tables.Sum(t => t.Rows):N0} سجلاً في {Tables.Count} جدولاً؛ مجموع المدين {Debit:N2} والدائن {Credit:N2}.");
}
