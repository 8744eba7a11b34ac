/*
 * Payroll run states, numbered 1 to 4 with no zero member.
 */
namespace Ralrotix.Domain.Payroll;

public enum PayrollStatus { Draft = 1, Posted = 2, Paid = 3, Cancelled = 4 }
