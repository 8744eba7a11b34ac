using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// Restoring a register that issues e-invoices.
///
/// Signing is held on a restored register until the restore is either declared to
/// continue the original chain or the signing device is retired so that a new one can
/// be enrolled. Continuing is refused when the comparison with the server's watermark
/// shows this register is not the continuation.
/// </summary>
public sealed class EInvoiceRestoreService(
    IDocumentRepository documents,
    ITenantRepository tenants,
    Ralrotix.Application.Abstractions.INumberSequenceRepository sequences,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    public async Task<EInvoiceHoldView> GetHoldAsync(CancellationToken ct = default)
    {
        // Selling permissions are enough to read this, so sale screens can see whether signing is
        // held.
        current.DemandAny("einvoicing.view", "einvoicing.manage", "sales.post", "sales.return", "pos.sell");

        var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
        // No device at all reads as not held, counter 0, inactive.
        return d is null
            ? new EInvoiceHoldView(false, null, null, null, 0, false)
            : new EInvoiceHoldView(d.IsHeld(), d.HoldReason, d.HoldSince, d.SerialNumber, d.LastIcv, d.Status == EInvoiceDeviceStatus.Active);
    }

    /// <summary>
    /// What the restored register is by its own books. Null when there is no active,
    /// activated signing device here.
    /// </summary>
    public async Task<EInvoiceWatermark?> LocalWatermarkAsync(CancellationToken ct = default)
    {
        current.DemandAny("einvoicing.view", "einvoicing.manage", "sales.post", "sales.return", "pos.sell");

        var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
        // ActivatedAt must be set because Check needs it, together with the server's
        // LatestActivatedAt, to detect a newer device.
        if (d is null || d.Status != EInvoiceDeviceStatus.Active || d.ActivatedAt is null) return null;

        var nums = await sequences.LastUsedAsync(current.TenantId, EInvoiceContinuity.SalesPrefixes, ct);

        // The business is identified by the VAT it is activated under.
        var vat = (await tenants.GetAsync(current.TenantId, ct))?.VatNumber;

        return new EInvoiceWatermark(
            d.SerialNumber,
            d.LastIcv, d.LastHash,
            nums)
        {
            Vat           = vat,
            ActivatedAt   = d.ActivatedAt,
        };
    }

    /// <summary>
    /// Stop signing on this register until something decides what it continues as.
    /// Holding again for the same reason does nothing.
    /// </summary>
    public async Task HoldAsync(string reason, CancellationToken ct = default)
    {
        current.DemandAny("einvoicing.manage", "sales.post", "sales.return", "pos.sell");

        await uow.ExecuteInTransactionAsync(async t =>
        {
            var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, t);
            // Holding again with the same reason writes nothing and adds no audit entry. A
            // different reason is held again at the current time.
            if (d is null || d.HoldReason == reason) return false;
            d.Hold(reason, clock.UtcNow);

            await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.hold", "einvoice_device", d.Id,
                new { reason, d.LastIcv }, t);
            await uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }

    /// <summary>
    /// This register is the continuation of the original business. Resume signing.
    /// Raises every sales sequence to at least what the server had issued, so the
    /// restored register cannot re-issue a number already used.
    ///
    /// Refuses when the comparison shows this is NOT the continuation; the caller falls
    /// back to retiring.
    /// </summary>
    public Task<ContinuityVerdict> ContinueHereAsync(EInvoiceWatermark? server, bool serverChecked, CancellationToken ct = default)
    {
        current.Demand("einvoicing.manage");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            // Throws unless signing is held, so continuing only ever releases an existing hold.
            var d = await HeldDeviceAsync(t);
            // Built from the device read inside this transaction. Vat is left unset; Check does
            // not read it.
            var localView = new EInvoiceWatermark(d.SerialNumber, d.LastIcv, d.LastHash,
                await sequences.LastUsedAsync(current.TenantId, EInvoiceContinuity.SalesPrefixes, t))
                {
                    ActivatedAt   = d.ActivatedAt,
                };

            // A null server yields NoRecord, so continuing goes ahead and raises nothing.
            // serverChecked is only recorded in the audit.
            var (verdict, reason) = EInvoiceContinuity.Check(localView, server);
            if (!EInvoiceContinuity.CanContinue(verdict))
                throw new ConflictException("einvoice.continuity", reason);

            // Numbers are raised before the hold is released. Both are saved by the single
            // SaveChanges below, inside this transaction.
            var bumped = await BumpNumbersAsync(server, t);
            d.ReleaseHold();

            await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.hold_release", "einvoice_device", d.Id,
                new { by = "continue", verdict = verdict.ToString(), serverChecked,
                      d.LastIcv, serverIcv = server?.LastIcv, serialsRaised = bumped }, t);
            await uow.SaveChangesAsync(t);
            return verdict;
        }, ct);
    }

    /// <summary>Decline to continue: the current signing device is retired so a new one can be enrolled.</summary>
    public Task RetireForNewDeviceAsync(EInvoiceWatermark? server, CancellationToken ct = default)
    {
        current.Demand("einvoicing.manage");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            var dev = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, t)
                ?? throw new ValidationException("einvoice.no_device", "لا يوجد جهاز فوترة.");

            // Raised on retire too, so neither path leaves a sales sequence below what the server
            // had issued.
            var bumped = await BumpNumbersAsync(server, t);

            // Read before Retire so the audit records the hold reason as it stood.
            var was = dev.HoldReason;
            dev.Retire();

            await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.retire_after_restore", "einvoice_device", dev.Id,
                new { was, dev.LastIcv, serverIcv = server?.LastIcv, serialsRaised = bumped }, t);
            await uow.SaveChangesAsync(t);
            return true;
        }, ct);
    }

    private async Task<EInvoiceDevice> HeldDeviceAsync(CancellationToken ct)
    {
        var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct)
            ?? throw new ValidationException("einvoice.no_device", "لا يوجد جهاز فوترة.");
        if (!d.IsHeld()) throw new ConflictException("einvoice.not_held", "إصدار الفواتير الإلكترونية غير موقوف.");
        return d;
    }

    // Raises each sales sequence to at least the server's last number; returns how many were raised.
    private async Task<int> BumpNumbersAsync(EInvoiceWatermark? server, CancellationToken ct)
    {
        if (server is null) return 0;
        var raised = 0;
        foreach (var (key, target) in server.Numbers)
        {
            // Only sales sequences are raised; the part before the first '-' names the sequence kind.
            var prefix = key.Split('-')[0];
            if (!EInvoiceContinuity.IsSalesSequence(prefix) || target <= 0) continue;
            // Counts only keys for which EnsureAfterAsync returns true.
            if (await sequences.EnsureAfterAsync(current.TenantId, key, target, ct)) raised++;
        }
        return raised;
    }
}
