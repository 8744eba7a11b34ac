namespace Ralrotix.Domain.Workshop;

/// <summary>
/// How a customer approved a workshop quote. Stored values match the
/// upstream `ApprovalMethod` enum in `Ralrotix.Trading`.
/// </summary>
/// <remarks>
/// Numbering starts at 1 because value 0 is reserved as the unset / null
/// state on the C# side.
/// </remarks>
public enum ApprovalMethod
{
    /// <summary>Approved in person (counter, written signature).</summary>
    InPerson = 1,

    /// <summary>Approved over the phone.</summary>
    Phone = 2,

    /// <summary>Approved via WhatsApp message.</summary>
    WhatsApp = 3,

    /// <summary>Formal signature on a printed approval document.</summary>
    Signature = 4,
}
