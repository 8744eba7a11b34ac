/*
 * Debit note types with explicit values 1 through 5, ending in a catch-all Other.
 */
namespace Ralrotix.Domain.Documents;

public enum DebitNoteType
{
    QuantityIncrease = 1,
    PriceDifference = 2,
    AdditionalCharges = 3,
    DiscountCorrection = 4,
    Other = 5
}
