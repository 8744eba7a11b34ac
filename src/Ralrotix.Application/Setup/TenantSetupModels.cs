/*
 * Records that carry the input for setting up a new tenant and the identifiers it returns. The
 * setup service reads the request and fills the result with the IDs of the records it creates.
 */
using JetBrains.Annotations;

namespace Ralrotix.Application.Setup;

[PublicAPI]
public sealed record TenantSetupRequest(
    string  LegalNameAr,
    string? LegalNameEn,
    string? TradeName,
    string  CommercialRegistration,
    bool    VatRegistered,
    string? VatNumber,
    AddressInput Address,
    string  BranchNameAr,
    DateOnly FiscalYearStart,
    string  OwnerUserName,
    string  OwnerDisplayName,
    string  OwnerEmail,
    string? OwnerPhone,
    string  OwnerPassword,
    string  BaseCurrency = "SAR",
    string  Language     = "ar");

[PublicAPI]
public sealed record AddressInput(
    string? BuildingNumber, string? StreetName, string? District,
    string? City, string? PostalCode, string? AdditionalNumber);

[PublicAPI]
public sealed record TenantSetupResult(
    Guid TenantId,
    string TenantCode,
    Guid OwnerUserId,
    Guid BranchId,
    Guid WarehouseId,
    Guid FiscalYearId);
