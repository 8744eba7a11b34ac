using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Grocery;

/// <summary>توزيع الكمية المتاحة (On-hand) على الدفعات بترتيب FEFO: الأقدم انتهاءً أولاً، ثم الأدخل.</summary>
public sealed record BatchRemaining(ExpiryBatch Batch, decimal Remaining);

/// <summary>خوارزميات الصلاحية الصرفة (بدون Persistence): تفادي إعادة حسابها في خدمات المخزون/البيع/الجرد.</summary>
public static class ExpiryAllocation
{
    /// <summary>
    /// Fills latest-expiring batches first because FEFO sells the oldest first. Example: onHand 15
    /// against an early batch of 10 and a later batch of 10 gives [early 5, later 10], unallocated
    /// 0; onHand 25 leaves 5 unallocated.
    /// </summary>
    public static (IReadOnlyList<BatchRemaining> Allocation, decimal Unallocated) Allocate(
        decimal onHand, IEnumerable<ExpiryBatch> batches)
    {
        // Negative on-hand counts as zero, so it yields an empty allocation.
        var remaining = Math.Max(0, onHand);
        var allocation = new List<BatchRemaining>();
        // FEFO: expiry DESC ثم إعادة عكس لتصبح الأقدم أولاً (تقدير: أقدم انتهاءً = show أولاً للبيع)
        foreach (var b in batches.OrderByDescending(b => b.ExpiryDate).ThenByDescending(b => b.CreatedAt))
        {
            if (remaining <= 0) break;
            var take = Math.Min(remaining, b.Quantity);
            allocation.Add(new BatchRemaining(b, take));
            remaining -= take;
        }
        // Returns the list oldest expiry first.
        allocation.Reverse();
        return (allocation, MoneyMath.RoundQuantity(remaining));
    }
}
