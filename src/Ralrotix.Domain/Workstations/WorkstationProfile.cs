namespace Ralrotix.Domain.Workstations;

/// <summary>
/// Functional profile assigned to a workstation. Drives which UI shell
/// loads on the device and which permissions are considered ambient on
/// that workstation. Stored values match the upstream
/// <c>WorkstationProfile</c> enum in <c>Ralrotix.Trading</c>.
/// </summary>
public enum WorkstationProfile
{
    /// <summary>Full back-office workstation — every menu item available.</summary>
    Full = 1,

    /// <summary>Point-of-sale counter mode — sells, captures, rings up; minimal admin.</summary>
    PointOfSale = 2,

    /// <summary>Read-only dashboard / status board — for displays, not active use.</summary>
    ReadOnly = 3,
}
