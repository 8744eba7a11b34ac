/*
 * Immutable records carrying branch settings, stations and tables; the settings input holds only
 * the editable toggles and header, while the view adds branch identity, warehouse, configuration
 * state and business type.
 */
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

public sealed record BranchSettingsView(
    Guid BranchId, string BranchName, Guid? WarehouseId, bool Configured,
    BusinessType BusinessType,
    bool TablesEnabled, bool KitchenEnabled, bool PreOrdersEnabled, bool DeliveryEnabled,
    PayTiming DineInPayTiming, string ReceiptHeader);

/// <summary>
/// ReceiptHeader may be null here, unlike the view's non-nullable header.
/// </summary>
public sealed record BranchSettingsInput(bool TablesEnabled, bool KitchenEnabled, bool PreOrdersEnabled,
    bool DeliveryEnabled, PayTiming DineInPayTiming, string? ReceiptHeader);

public sealed record StationView(Guid Id, string Code, string Name, int SortOrder, bool IsActive);

/// <summary>
/// IsActive defaults to true, so callers that omit it describe an active table.
/// </summary>
public sealed record TableInput(Guid BranchId, string Name, string? Area, int Seats, int SortOrder, bool IsActive = true);
