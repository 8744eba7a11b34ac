namespace Ralrotix.Domain.Workstations;

/// <summary>
/// Lifecycle of a workstation record. Stored values match the upstream
/// <c>WorkstationStatus</c> enum in <c>Ralrotix.Trading</c>.
/// </summary>
public enum WorkstationStatus
{
    /// <summary>Claimed by the browser, awaits admin approval before login is allowed.</summary>
    Pending = 1,

    /// <summary>Approved — login and data ops are accepted from this device.</summary>
    Active = 2,

    /// <summary>Blocked by admin — login refused for this device until unblocked.</summary>
    Blocked = 3,
}
