/*
 * Food-service enums for business type, preparation mode, order and line states, service type,
 * payment timing, tickets and pre-orders. Each starts at 1, so default zero is no defined member.
 */
namespace Ralrotix.Domain.FoodService;

public enum BusinessType { Restaurant = 1, Cafe = 2, Bakery = 3, FoodTruck = 4, CloudKitchen = 5 }
public enum PrepMode { MadeToOrder = 1, ReadyMade = 2 }
public enum OrderStatus { Open = 1, Closed = 2, Cancelled = 3 }
public enum ServiceType { DineIn = 1, Takeaway = 2, Delivery = 3 }
public enum PayTiming { OnOrder = 1, OnClose = 2 }
public enum TicketKind { New = 1, Added = 2, Cancelled = 3 }
public enum LineStatus { New = 1, Sent = 2, Preparing = 3, Ready = 4, Served = 5, Cancelled = 6 }
public enum PreOrderStatus { Booked = 1, Ready = 2, Delivered = 3, Cancelled = 4 }
