namespace Ralrotix.Application.EInvoicing;

/// <summary>What one process pass accomplished.</summary>
public sealed record EInvoiceProcessResult(int Issued, int Accepted, int Warnings, int Rejected, int StillPending, string? Error);
