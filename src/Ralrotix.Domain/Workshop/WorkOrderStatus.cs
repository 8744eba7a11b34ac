namespace Ralrotix.Domain.Workshop;

/// <summary>
/// Lifecycle of a workshop job card / work order. Stored values match the
/// upstream <c>WorkOrderStatus</c> enum in <c>Ralrotix.Trading</c> so DB rows
/// can flow through unchanged.
/// </summary>
/// <remarks>
/// Numbering is non-contiguous on purpose — upstream skipped <c>8</c> at
/// some point, so re-numbering would be a breaking schema change. Keep
/// the gaps.
/// </remarks>
public enum WorkOrderStatus
{
    /// <summary>New job card filed; no quote yet.</summary>
    Open = 1,

    /// <summary>Estimate prepared, awaiting customer approval.</summary>
    Quoted = 2,

    /// <summary>Customer approved the quote; ready to start work.</summary>
    Approved = 3,

    /// <summary>Assigned to a technician, work in progress.</summary>
    InProgress = 4,

    /// <summary>Technician marked the job done; pending invoice / closure.</summary>
    Completed = 5,

    /// <summary>Sales invoice posted for the work order.</summary>
    Invoiced = 6,

    /// <summary>Closed off (paid and dispatched).</summary>
    Closed = 7,

    /// <summary>Cancelled before completion.</summary>
    Cancelled = 9,
}
