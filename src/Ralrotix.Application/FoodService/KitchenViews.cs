namespace Ralrotix.Application.FoodService;

/// <summary>One ticket as shown on a kitchen station screen.</summary>
public sealed record KitchenTicketView(
    Guid Id,
    Guid OrderId,
    string OrderNumber,
    int PickupNumber,
    string TableName,
    Guid StationId,
    int Sequence,
    Ralrotix.Domain.FoodService.TicketKind Kind,
    string Content,
    DateTimeOffset CreatedAt,
    bool Acknowledged);

/// <summary>Everything a kitchen station screen needs.</summary>
/// <param name="Lines">The station's work not yet ready.</param>
/// <param name="Changes">Changes and cancellations of lines already sent.</param>
public sealed record KitchenView(
    System.Collections.Generic.IReadOnlyList<KitchenLineView> Lines,
    System.Collections.Generic.IReadOnlyList<KitchenTicketView> Changes);

/// <summary>One table and what it is doing right now.</summary>
public sealed record TableStatusView(
    Guid TableId,
    string Name,
    string? Area,
    int Seats,
    TableState State,
    Guid? OrderId,
    string? OrderNumber,
    decimal Total,
    DateTimeOffset? Since);

/// <summary>Pickup numbers on the counter board.</summary>
public sealed record PickupBoard(
    System.Collections.Generic.IReadOnlyList<int> Preparing,
    System.Collections.Generic.IReadOnlyList<int> Ready);

/// <summary>One entry of an order's movement timeline.</summary>
public sealed record OrderEventView(
    DateTimeOffset At,
    string Action,
    string Details,
    string User);
