/*
 * Document status and sales invoice kind; neither has a zero member, so default matches none.
 */
namespace Ralrotix.Domain.Documents;

public enum DocumentStatus { Posted = 1, Cancelled = 2 }

public enum SalesInvoiceKind { Standard = 1, Simplified = 2 }
