namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// The last e-invoice this business is known to have issued to ZATCA. Both sides of a
/// restore are compared against it: the books on the machine being restored and the
/// record held on the server.
///
/// Pure. No database, no HTTP. The comparison logic can be tested without standing up
/// either side.
/// </summary>
public sealed record EInvoiceWatermark(
    string Serial,
    long LastIcv,
    string? LastHash,
    IReadOnlyDictionary<string, long> Numbers)
{
    // Init-settable so the positional constructions still compile. On a locally built
    // watermark the Latest* values stay null. A missing value is simply ignored by the
    // comparison.
    public string? LatestSerial { get; init; }
    /// <summary>
    /// Server side only. It is compared only when the local ActivatedAt is also set.
    /// </summary>
    public DateTimeOffset? LatestActivatedAt { get; init; }

    /// <summary>VAT the identity is activated under.</summary>
    public string? Vat { get; init; }
    /// <summary>
    /// Taken from the device's activation. Without it, the newer-device check in Check never fires.
    /// </summary>
    public DateTimeOffset? ActivatedAt { get; init; }
}
