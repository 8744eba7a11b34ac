/*
 * Wraps asset and depreciation-schedule data in read-only display records for the asset grids.
 * Each property formats one wrapped field as text, through Display or an invariant yyyy/MM string,
 * and the records hold nothing else. FundingOption pairs a funding choice with its label.
 */
using System.Globalization;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Assets;

namespace Ralrotix.Desktop.ViewModels;

public sealed record AssetRow(AssetView Data)
{
    public string Number => Data.Number;
    public string Name => Data.Name;
    public string Category => Data.Category ?? "";
    public string Acquired => Display.Date(Data.AcquisitionDate);
    public string Cost => Display.Money(Data.Cost);
    public string Accumulated => Display.Money(Data.Accumulated);
    public string BookValue => Display.Money(Data.BookValue);
    public string Monthly => Display.Money(Data.MonthlyAmount);
    /// <summary>
    /// Shows a dash while the asset has no depreciated-through month.
    /// </summary>
    public string Through => Data.DepreciatedThrough is { } d ? d.ToString("yyyy/MM", CultureInfo.InvariantCulture) : "—";
    /// <summary>
    /// Any status other than Active or FullyDepreciated falls to the last arm. That arm labels the
    /// asset sold when disposal proceeds are above zero and scrapped otherwise, followed by the
    /// disposal date.
    /// </summary>
    public string Status => Data.Status switch
    {
        AssetStatus.Active => "نشط",
        AssetStatus.FullyDepreciated => "مهلك بالكامل",
        _ => Data.DisposalProceeds is > 0
            ? $"مباع {Display.Date(Data.DisposedOn!.Value)}"
            : $"مستبعد {Display.Date(Data.DisposedOn!.Value)}",
    };
    /// <summary>
    /// Only the Disposed status counts here. The view model uses it to leave rows out of totals and
    /// to block a second disposal.
    /// </summary>
    public bool IsDisposed => Data.Status == AssetStatus.Disposed;
}

/// <summary>صف في جدول الإهلاك مع العلامة المرحّل.</summary>
public sealed record ScheduleLine(ScheduleRow Data)
{
    public string Month => Data.MonthEnd.ToString("yyyy/MM", CultureInfo.InvariantCulture);
    public string Amount => Display.Money(Data.Amount);
    public string Accumulated => Display.Money(Data.Accumulated);
    public string BookValue => Display.Money(Data.BookValue);
    public string Posted => Data.Posted ? "✓" : "";
}

/// <summary>خيار ربط الأصل بمصدر تمويل.</summary>
public sealed record FundingOption(AssetFunding Funding, string Name);
