/*
 * Names the two kinds of party: customer and supplier.
 */
namespace Ralrotix.Application.Operations;

public enum PartyKind
{
    Customer = 1,
    Supplier = 2,
}
