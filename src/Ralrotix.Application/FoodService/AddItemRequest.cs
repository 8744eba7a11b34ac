namespace Ralrotix.Application.FoodService;

/// <summary>إضافة بند للطلبية.</summary>
public sealed record AddItemRequest(
    Guid ProductId,
    decimal Quantity,
    IReadOnlyList<Guid>? OptionIds = null,
    string? Notes = null);
