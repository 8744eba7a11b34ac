namespace Ralrotix.Domain.Payroll;

public enum SalaryPayment { Bank = 1, Cash = 2 }
public enum PayrollStatus { Draft = 1, Posted = 2, Paid = 3, Cancelled = 4 }
public enum GosiScheme { Exempt = 0, SaudiExisting = 1, SaudiNew = 2, NonSaudi = 3 }
