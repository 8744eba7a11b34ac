namespace Ralrotix.Application.Operations;

/// <summary>One spreadsheet column as the importer understands it. <see cref="Aliases"/> is the
/// Arabic/English spellings people actually use, so a header like "الرمز" still lands in code.</summary>
public sealed record ImportColumn(string Key, string Header, bool Required, string Example, params string[] Aliases);

/// <summary>A single parsed row, already resolved against what is in the database.</summary>
public sealed record ImportRow(int RowNumber, string? Code, string? Name,
    ImportAction Action, string? Message, IReadOnlyDictionary<string, string?> Values)
{
    /// <summary>
    /// Error and any action not listed here all show the error label.
    /// </summary>
    public string Status => Action switch
    {
        ImportAction.Create => "جديد",
        ImportAction.Update => "تحديث",
        ImportAction.Skip => "موجود — تخطٍّ",
        _ => "خطأ",
    };
}

public sealed record ImportPreview(
    ImportKind Kind,
    bool UpdateExisting,
    IReadOnlyList<ImportRow> Rows,
    IReadOnlyList<string> RecognizedColumns,
    IReadOnlyList<string> IgnoredColumns)
{
    /// <summary>
    /// These counts are recomputed from Rows on every read, one full pass each, with nothing
    /// cached.
    /// </summary>
    public int Creates => Rows.Count(r => r.Action == ImportAction.Create);
    public int Updates => Rows.Count(r => r.Action == ImportAction.Update);
    public int Skips => Rows.Count(r => r.Action == ImportAction.Skip);
    public int Errors => Rows.Count(r => r.Action == ImportAction.Error);
}

public sealed record ImportResult(int Created, int Updated, int Skipped, IReadOnlyList<string> Errors);
