/*
 * Cash movement direction and POS shift status, both numbered explicitly from 1.
 */
namespace Ralrotix.Domain.Pos;

public enum CashMovementDirection { In = 1, Out = 2 }

public enum PosShiftStatus { Open = 1, Closed = 2 }
