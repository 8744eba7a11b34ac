/*
 * Wraps a JournalSummary as a display row, formatting dates, status, source and total; a missing
 * number shows as a dash and a missing reference as empty text.
 */
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Accounting;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>صف من القيود.</summary>
public sealed record JournalRow(JournalSummary Data)
{
    public string Number => Data.Number ?? "—";
    public string PostingDate => Display.Date(Data.PostingDate);
    public string DocumentDate => Display.Date(Data.DocumentDate);
    public string Status => Display.Of(Data.Status);
    public string Source => Display.Of(Data.Source);
    public string Description => Data.Description;
    public string Reference => Data.Reference ?? "";
    public string Total => Display.Money(Data.TotalDebit);

    /// <summary>
    /// A status other than Draft or Posted leaves both flags false.
    /// </summary>
    public bool IsDraft => Data.Status == JournalStatus.Draft;
    public bool IsPosted => Data.Status == JournalStatus.Posted;
}
