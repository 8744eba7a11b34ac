/*
 * Immutable record holding a party's name, VAT number, commercial registration, address and phone
 * for printing.
 */
namespace Ralrotix.Application.Operations;

public sealed record PrintParty(
    string Name,
    string VatNumber,
    string CommercialRegistration,
    string Address,
    string Phone);
