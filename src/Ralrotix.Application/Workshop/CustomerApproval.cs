using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Workshop;

/// <summary>How the customer approved the SENT estimate, plus who approved it (TORDAVEL-95). Phone — the only method
/// the repair head supports today (no signature capture / e‑sign) — requires the customer's name as the identity
/// trail, so its presence is enforced in the handler rather than at record construction.</summary>
public sealed record CustomerApproval(string? ApprovedByName, ApprovalMethod Method, string? Note);
