namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// The UBL invoice-type codes this project issues.
/// </summary>
public enum UblDocumentType
{
    /// <summary>
    /// Values are the UBL type codes themselves, so they can be written out as numbers; renumbering
    /// breaks that.
    /// </summary>
    Invoice = 388,
    CreditNote = 381,
    DebitNote = 383,
}

/// <summary>
/// No zero member: a default value names no environment.
/// </summary>
public enum ZatcaEnvironment
{
    /// <summary>Developer-portal sandbox.</summary>
    Sandbox = 1,

    /// <summary>Simulation environment.</summary>
    Simulation = 2,

    /// <summary>Production environment.</summary>
    Production = 3,
}
