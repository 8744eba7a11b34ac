namespace Ralrotix.Application.EInvoicing;

/// <summary>Whether signing is held on this register, and the state of its signing device.</summary>
public sealed record EInvoiceHoldView(
    bool Held,
    string? Reason,
    DateTimeOffset? Since,
    string? Serial,
    long LastIcv,
    bool Active);
