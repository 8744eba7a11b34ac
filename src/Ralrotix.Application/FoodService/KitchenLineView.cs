/*
 * Immutable view of one order line for kitchen use, combining order, pickup, service and table
 * details with the line's item, modifiers, status, station and timing.
 */
using System;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

public sealed record KitchenLineView(
    Guid LineId,
    Guid OrderId,
    string OrderNumber,
    int PickupNumber,
    ServiceType Service,
    string? TableName,
    string Name,
    decimal Quantity,
    string ModifiersText,
    string? Notes,
    LineStatus Status,
    Guid? StationId,
    DateTimeOffset SentAt,
    int WaitMinutes);
