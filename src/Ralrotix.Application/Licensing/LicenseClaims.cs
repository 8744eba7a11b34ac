/*
 * Holds the claims of a license package as read from JSON, with each property mapped to a short
 * JSON key, and derives two values from them: the effective product code and whether billing is
 * perpetual.
 */
using System.Text.Json.Serialization;

namespace Ralrotix.Application.Licensing;

/// <summary>
/// مطالبات رزمة الترخيص.
/// </summary>
public sealed record LicenseClaims
{
    [JsonPropertyName("v")] public int Version { get; init; }
    /// <summary>
    /// منتج الرزمة. الرزم التي لا تحمله تُعدّ للمنتج المحاسبي.
    /// </summary>
    [JsonPropertyName("product")] public string Product { get; init; } = "";
    /// <summary>
    /// An empty or null Product falls back to the accounting code, so "product": "" or an absent
    /// key yields "accounting" while "grocery" is kept as is.
    /// </summary>
    public string ProductCode => string.IsNullOrEmpty(Product) ? RalrotixProducts.Accounting : Product;
    [JsonPropertyName("lid")] public long LicenseId { get; init; }
    [JsonPropertyName("key")] public string KeyHint { get; init; } = "";
    [JsonPropertyName("customer")] public string Customer { get; init; } = "";
    [JsonPropertyName("vat")] public string VatNumber { get; init; } = "";
    [JsonPropertyName("plan")] public string Plan { get; init; } = "";
    [JsonPropertyName("plan_name")] public string PlanName { get; init; } = "";
    [JsonPropertyName("billing")] public string Billing { get; init; } = "";
    [JsonPropertyName("trial")] public bool Trial { get; init; }
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("max_devices")] public int MaxDevices { get; init; }
    [JsonPropertyName("device")] public string Device { get; init; } = "";
    [JsonPropertyName("iat")] public long IssuedAt { get; init; }
    /// <summary>
    /// ExpiresAt and SupportUntil are nullable and stay null when the package omits them, whereas
    /// IssuedAt and RefreshBy fall to zero.
    /// </summary>
    [JsonPropertyName("exp")] public long? ExpiresAt { get; init; }
    [JsonPropertyName("support_until")] public long? SupportUntil { get; init; }
    [JsonPropertyName("refresh_by")] public long RefreshBy { get; init; }

    /// <summary>
    /// True only for the exact, case-sensitive billing value "perpetual"; it does not look at
    /// ExpiresAt.
    /// </summary>
    public bool Perpetual => Billing == "perpetual";
}
