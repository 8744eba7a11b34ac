/*
 * Wraps import rows for display, mapping action values to error and skip flags and blank codes to
 * a placeholder.
 */
using Ralrotix.Application.Operations;

namespace Ralrotix.Desktop.ViewModels;

public sealed record ImportKindOption(ImportKind Kind, string Name, string Permission);
public sealed record ImportRowView(ImportRow Data)
{
    public int Row => Data.RowNumber;
    /// <summary>
    /// An empty code is shown as an automatic-code label.
    /// </summary>
    public string Code => Data.Code.Length > 0 ? Data.Code : "(تلقائي)";
    public string Name => Data.Name;
    public string Status => Data.Status;
    public string Message => Data.Message ?? "";
    public bool IsError => Data.Action == ImportAction.Error;
    public bool IsSkip => Data.Action == ImportAction.Skip;
}
