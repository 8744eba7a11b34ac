/*
 * E-invoice kind, submission status and device status, all numbered from 1, so a default zero
 * matches no member.
 */
namespace Ralrotix.Domain.EInvoicing;

public enum EInvoiceKind { SalesInvoice = 1, SalesReturn = 2, SalesDebitNote = 3 }
public enum EInvoiceStatus { Pending = 1, Reported = 2, Cleared = 3, AcceptedWithWarnings = 4, Rejected = 5 }

public enum EInvoiceDeviceStatus { Draft = 1, Compliance = 2, Active = 3, Retired = 4 }
