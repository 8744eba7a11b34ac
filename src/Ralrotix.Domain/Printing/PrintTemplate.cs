/*
 * Invoice print templates with explicit values 1 through 4.
 */
namespace Ralrotix.Domain.Printing;

public enum InvoiceTemplate { Classic = 1, Modern = 2, Simple = 3, Bilingual = 4 }
