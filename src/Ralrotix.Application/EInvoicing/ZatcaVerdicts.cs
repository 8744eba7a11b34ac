namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// Offline continuity reconciliation, derived from the device's own local
/// invoice number and hash versus what the server has recorded for the same
/// device.
/// </summary>
public enum ContinuityVerdict
{
    /// <summary>
    /// NoRecord is 0, the default; the members after it take 1 to 5 in order, so inserting one
    /// renumbers the rest.
    /// </summary>
    NoRecord = 0,

    /// <summary>Server already has exactly this document with this hash.</summary>
    Same,

    /// <summary>Device ledger is ahead — server has fewer records than the device.</summary>
    LocalAhead,

    /// <summary>Device ledger is behind — the server has recorded more than this device itself knows of.</summary>
    LocalBehind,

    /// <summary>Same device, same increment, different hash: a continuity gap
    /// that must be reconciled, never silently overwritten.</summary>
    Forked,

    /// <summary>Claimed device already has a recorded chain on a different
    /// machine.</summary>
    OtherDevice,
}
