namespace Ralrotix.Application.Licensing;

/// <summary>
/// The single boundary between "what the license allows" and "what the code
/// does" — every posting path calls <see cref="DemandCanPost"/> before any
/// state changes.
/// </summary>
public interface ILicenseGate
{
    /// <summary>Throws if the current license state does not permit a new
    /// posting/report/submission.</summary>
    void DemandCanPost();
}

/// <summary>
/// The license states the application can run in.
/// </summary>
public enum LicenseMode
{
    /// <summary>No license service registered, or running in development —
    /// nothing blocked.</summary>
    Developer = 0,

    /// <summary>No valid license installed — blocks posting/submission.</summary>
    Unlicensed = 1,

    /// <summary>Past its expiry but still within its grace window.</summary>
    Warning = 3,

    /// <summary>Past its grace window — data becomes read-only.</summary>
    ReadOnly = 4,

    /// <summary>Within its valid term.</summary>
    Active = 2,
}
