/*
 * Declares the states a dining table can be in and the stages of an order.
 */
namespace Ralrotix.Application.FoodService;

public enum TableState
{
    Free = 1,
    Occupied = 2,
    Ready = 3,
}

public enum OrderStage
{
    Open = 1,
    Sent = 2,
    Ready = 3,
    Paid = 4,
    Cancelled = 5,
}
