/*
 * Records one device registered under a tenant, identified by a machine hash. Approve sets the
 * status to Active together with a profile, and Block sets it to Blocked. Seen records the latest
 * time, user and version without calling Touch, unlike the other mutators.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Workstations;

/// <summary>جهاز يعمل عليه البرنامج لدى المنشأة، يُعرف ببصمة الجهاز.</summary>
public sealed class Workstation : TenantEntity
{
    public string MachineHash { get; private set; } = "";
    public string Name { get; private set; } = "";
    public WorkstationStatus Status { get; private set; }
    /// <summary>
    /// Stays Full until Approve assigns a profile.
    /// </summary>
    public WorkstationProfile Profile { get; private set; } = WorkstationProfile.Full;
    public DateTimeOffset RegisteredAt { get; private set; }
    public DateTimeOffset? LastSeenAt { get; private set; }
    public string? LastUserName { get; private set; }
    public string? AppVersion { get; private set; }

    private Workstation() { }

    public Workstation(Guid tenantId, string machineHash, string name, WorkstationStatus status, DateTimeOffset now)
        : base(tenantId)
    {
        // The hash may be up to 128 characters and the name up to 100; Guard requires both.
        MachineHash = Guard.Required(machineHash, "بصمة الجهاز", 128);
        Name = Guard.Required(name, "اسم الجهاز", 100);
        Status = status;
        RegisteredAt = now;
    }

    public void Approve(WorkstationProfile profile)
    {
        Profile = profile;
        Status = WorkstationStatus.Active;
        Touch();
    }

    public void Block()
    {
        Status = WorkstationStatus.Blocked;
        Touch();
    }

    public void Rename(string name)
    {
        Name = Guard.Required(name, "اسم الجهاز", 100);
        Touch();
    }

    public void Seen(DateTimeOffset at, string userName, string appVersion)
    {
        LastSeenAt = at;
        LastUserName = userName;
        AppVersion = appVersion;
    }
}
