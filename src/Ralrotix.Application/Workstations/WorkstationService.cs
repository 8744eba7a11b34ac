/*
 * Decides whether a machine may sign a user in for a tenant, and lets managers review and change
 * that list of machines. CheckInAsync runs one transaction that looks the device up by its
 * lowercased hash, registers it if unseen, and then either prepares a refusal or marks the device
 * as seen. It saves in every branch, carries the refusal out of the transaction as a value, and
 * throws it only after the transaction has returned. The listing and the approve, block and rename
 * actions all work on the current user's tenant; each change goes through ChangeAsync, which
 * checks the permission, applies the change, audits it and saves, all in one transaction.
 */
namespace Ralrotix.Application.Workstations;

using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Workstations;

/// <summary>On first sign-in from a device this service decides what kind of device it is:
/// a trusted one clears straight through, a new one waits for the owner, and a blocked
/// one is turned away even with the right password — because a password taken from an
/// unfamiliar machine is rarely the owner's.</summary>
public sealed class WorkstationService(
    IWorkstationRepository repository,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    public async Task<WorkstationAccess> CheckInAsync(
        Guid tenantId,
        Guid userId,
        string userName,
        IReadOnlySet<string> userPermissions,
        string machineHash,
        string machineName,
        string appVersion,
        CancellationToken ct = default)
    {
        var (access, refusal) = await uow.ExecuteInTransactionAsync<(WorkstationAccess Access, ValidationException? Refusal)>(async t =>
        {
            // The hash is lowercased before lookup and storage, so the same machine matches
            // whatever case the client sends; ListAsync and BlockAsync lowercase their hashes the
            // same way before comparing.
            var hash = machineHash.ToLowerInvariant();
            var existing = await repository.GetByMachineAsync(tenantId, hash, t);
            // Admin rights come from the permission set passed in, not from current.
            var isAdmin = userPermissions.Contains("users.manage");

            var created = false;
            if (existing is null)
            {
                // Until a tenant has an approved device, a new one is trusted from the start:
                // refusing it would lock the owner out of a brand-new installation.
                var anyWorkstation = (await repository.ListWorkstationsAsync(tenantId, t))
                    .Any(w => w.Status == WorkstationStatus.Active);
                // A tenant that already has an Active device gets Pending for a non-admin and
                // Active for an admin; a tenant with no Active device gets Active either way.
                existing = new Workstation(
                    tenantId,
                    hash,
                    string.IsNullOrWhiteSpace(machineName) ? "جهاز" : machineName.Trim(),
                    anyWorkstation && !isAdmin ? WorkstationStatus.Pending : WorkstationStatus.Active,
                    clock.UtcNow);

                repository.Add(existing);
                created = true;
                await audit.WriteAsync(tenantId, userId, "workstation.register", "workstation", existing.Id,
                    new { existing.Name, Status = existing.Status.ToString(), UserName = userName }, t);
            }

            ValidationException? refuse = null;
            // A blocked device is refused even for an administrator, and that attempt is audited.
            if (existing.Status == WorkstationStatus.Blocked)
            {
                await audit.WriteAsync(tenantId, userId, "workstation.login_blocked", "workstation", existing.Id,
                    new { UserName = userName }, t);
                refuse = new ValidationException(
                    "workstation.blocked",
                    $"أوقف المدير العمل على هذا الجهاز («{existing.Name}»). تواصل مع مدير النظام.");
            }
            else if (existing.Status == WorkstationStatus.Pending && !isAdmin)
            {
                refuse = new ValidationException(
                    "workstation.pending",
                    $"هذا جهاز جديد («{existing.Name}») وبانتظار موافقة المدير.\nمن جهاز المدير: الإدارة ← الأجهزة ← الموافقة.");
            }
            else
            {
                if (existing.Status == WorkstationStatus.Pending)
                {
                    // An administrator signing in *is* the approval.
                    existing.Approve(existing.Profile);
                    await audit.WriteAsync(tenantId, userId, "workstation.approve", "workstation", existing.Id,
                        new { UserName = userName, Automatic = true }, t);
                }

                // Seen records the time, user and app version only for sign-ins that are let
                // through.
                existing.Seen(clock.UtcNow, userName, appVersion);
            }

            // This save runs on the refusal paths too, so a first registration and the
            // blocked-login audit entry are written even when the sign-in is refused.
            await uow.SaveChangesAsync(t);
            return (new WorkstationAccess(existing.Id, existing.Name, existing.Profile, created), refuse);
        }, ct);

        // The refusal is thrown only here, after the transaction has completed.
        if (refusal is not null)
        {
            throw refusal;
        }

        return access;
    }

    /// <summary>Every device this tenant has seen — for the owner deciding which ones to allow.
    /// Devices asking for access come first, then the most recently seen.</summary>
    public async Task<IReadOnlyList<WorkstationView>> ListAsync(string? thisMachineHash, CancellationToken ct = default)
    {
        // Either viewing or managing users is enough to see the list.
        current.DemandAny("users.view", "users.manage");

        var hash = thisMachineHash?.ToLowerInvariant();
        // With one Pending device and two Active ones, the Pending one comes first, then the
        // Active ones from the latest LastSeenAt to the oldest.
        return (await repository.ListWorkstationsAsync(current.TenantId, ct))
            .OrderBy(w => w.Status == WorkstationStatus.Pending ? 0 : 1)
            .ThenByDescending(w => w.LastSeenAt)
            .Select(w => new WorkstationView(w.Id, w.Name, w.Profile, w.Status, w.RegisteredAt, w.LastSeenAt,
                w.LastUserName, w.AppVersion, IsThisDevice: w.MachineHash == hash))
            .ToList();
    }

    /// <summary>
    /// Approval also sets the device's profile, and that profile is what gets audited.
    /// </summary>
    public Task ApproveAsync(Guid id, WorkstationProfile profile, CancellationToken ct = default) =>
        ChangeAsync(id, "workstation.approve", w => w.Approve(profile), new { Profile = profile.ToString() }, ct);

    public Task BlockAsync(Guid id, string thisMachineHash, CancellationToken ct = default) =>
        ChangeAsync(id, "workstation.block", w =>
        {
            // Refusing to block the caller's own device keeps a manager from locking themselves
            // out; the throw comes before Block, so nothing is audited or saved.
            if (w.MachineHash == thisMachineHash?.ToLowerInvariant())
            {
                throw new ValidationException("workstation.self_block", "لا يمكن إيقاف الجهاز الذي تعمل عليه الآن.");
            }

            w.Block();
        }, null, ct);

    public Task RenameAsync(Guid id, string name, CancellationToken ct = default) =>
        ChangeAsync(id, "workstation.rename", w => w.Rename(name), new { Name = name }, ct);

    private Task ChangeAsync(Guid id, string action, Action<Workstation> change, object? data, CancellationToken ct)
    {
        // The permission check runs before the transaction opens.
        current.Demand("users.manage");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            var device = await repository.GetWorkstationAsync(current.TenantId, id, t)
                ?? throw new NotFoundException("workstation.not_found", "الجهاز غير موجود.");

            // The change runs before the audit write, so a change that throws leaves no audit
            // entry.
            change(device);
            await audit.WriteAsync(current.TenantId, current.UserId, action, "workstation", device.Id, data, t);
            await uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }
}
