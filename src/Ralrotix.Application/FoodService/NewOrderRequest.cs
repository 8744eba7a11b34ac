using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

/// <summary>طلب إنشاء طلبية قائمة.</summary>
public sealed record NewOrderRequest(
    Guid BranchId,
    ServiceType Service,
    Guid? TableId,
    Guid? ShiftId,
    string IdempotencyKey,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? DeliveryAddress = null,
    string? Notes = null);
