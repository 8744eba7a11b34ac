using Ralrotix.Application.Setup;

namespace Ralrotix.Application.Operations;

/// <summary>Denormalised customer/supplier row — carries the running
/// balance and a pre-resolved <see cref="AddressInput"/>.</summary>
public sealed record PartyView(
    Guid Id,
    PartyKind Kind,
    string Code,
    string NameAr,
    string? NameEn,
    string? VatNumber,
    string? CommercialRegistration,
    string? Phone,
    string? Email,
    AddressInput? Address,
    int PaymentTermsDays,
    string? Notes,
    decimal? CreditLimit,
    bool IsActive,
    decimal Balance);
