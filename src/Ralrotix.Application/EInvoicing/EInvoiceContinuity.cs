namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// The tax point of continuity. It decides whether a restored register may continue the
/// e-invoice chain the server last knew of, and which sales numbers it is missing.
/// </summary>
public static class EInvoiceContinuity
{
    /// <summary>
    /// The sales sequence kinds, matched ordinally and case-sensitively. Only these are raised
    /// after a restore and listed as missing.
    /// </summary>
    public static readonly string[] SalesPrefixes = ["INV", "SR", "DN"];

    public static bool IsSalesSequence(string prefix) => SalesPrefixes.Contains(prefix, StringComparer.Ordinal);

    /// <summary>
    /// NoRecord counts as continuable because nothing has been issued under this serial that
    /// continuing could duplicate. LocalBehind, Forked and OtherDevice all block continuing.
    /// </summary>
    public static bool CanContinue(ContinuityVerdict v) => v is ContinuityVerdict.Same or ContinuityVerdict.LocalAhead or ContinuityVerdict.NoRecord;

    public static (ContinuityVerdict Verdict, string Reason) Check(EInvoiceWatermark local, EInvoiceWatermark? server)
    {
        if (server is null)
            return (ContinuityVerdict.NoRecord, "لا يوجد سجل سابق لهذه المنشأة على خادم ميجال للمقارنة.");

        // Another serial has been activated by this business since this watermark was taken.
        // Checked FIRST: after a restore the signing identity has changed, so the invoice
        // counter can look more advanced than ours while it belongs to a different key.
        if (server.LatestSerial is not null && server.LatestSerial != local.Serial
            && server.LatestActivatedAt is { } latest && local.ActivatedAt is { } mine
            && latest > mine)
        {
            return (ContinuityVerdict.OtherDevice,
                "سُجّل جهاز فوترة أحدث لهذه المنشأة بعد أخذ هذه النسخة. لا تُتابع السلسلة القديمة؛ سجّل جهاز فوترة جديداً.");
        }

        // No record FOR THIS identity. The business may well have invoices under a newer one
        // (that case is excluded above), but nothing has been issued under THIS serial.
        if (server.Serial != local.Serial)
            return (ContinuityVerdict.NoRecord, "لا يوجد سجل سابق لجهاز الفوترة هذا على الخادم.");

        if (local.LastIcv < server.LastIcv)
            return (ContinuityVerdict.LocalBehind,
                $"النسخة المستعادة أقدم من آخر فاتورة إلكترونية صدرت: آخر عدّاد في النسخة {local.LastIcv}، وآخر عدّاد معروف {server.LastIcv}. " + $"متابعة السلسلة هنا تكرر أرقاماً أُرسلت للهيئة؛ سجّل جهاز فوترة جديداً.");

        // Same counter but a different hash means two invoices carry counter N. Null against a
        // hash counts as different; two nulls count as equal.
        if (local.LastIcv == server.LastIcv
            && !string.Equals(local.LastHash, server.LastHash, StringComparison.Ordinal))
            return (ContinuityVerdict.Forked,
                $"العدّاد {local.LastIcv} نفسه صدر بفاتورتين مختلفتين على جهازين. سجّل جهاز فوترة جديداً لهذه المنشأة.");

        // Behind and forked are excluded above, so a counter that still differs here can only be
        // ahead.
        if (local.LastIcv != server.LastIcv)
            return (ContinuityVerdict.LocalAhead,
                $"النسخة أحدث مما سُجّل على الخادم (العدّاد {local.LastIcv} مقابل {server.LastIcv}).");

        return (ContinuityVerdict.Same, "النسخة على آخر فاتورة إلكترونية معروفة.");
    }

    /// <summary>
    /// Only server keys are listed, in ordinal key order; local-only keys are ignored and a key
    /// missing locally counts as 0. E.g. server 120, local 115 gives "INV: من 116 إلى 120"; server
    /// 5 with no local key gives 1 to 5.
    /// </summary>
    public static IReadOnlyList<string> MissingNumbers(EInvoiceWatermark local, EInvoiceWatermark? server)
    {
        if (server is null) return [];
        var missing = new List<string>();
        foreach (var (prefix, last) in server.Numbers.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var here = local.Numbers.GetValueOrDefault(prefix);
            if (last > here)
                missing.Add($"{prefix}: من {here + 1} إلى {last}");
        }
        return missing;
    }
}
