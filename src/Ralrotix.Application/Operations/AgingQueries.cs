
namespace Ralrotix.Application.Operations;

public sealed record AgingBuckets(
    decimal Current,
    decimal Days31To60,
    decimal Days61To90,
    decimal Days91To120,
    decimal Over120)
{
    public static readonly AgingBuckets Zero = new(0, 0, 0, 0, 0);

    public decimal Total { get { return Current + Days31To60 + Days61To90 + Days91To120 + Over120; } }
}

public sealed record AgingRow(
    Guid PartyId,
    string Code,
    string Name,
    int PaymentTermsDays,
    AgingBuckets Buckets,
    decimal Overdue,
    decimal Advance,
    DateOnly? OldestDate)
{
    /// <summary>
    /// Advance stays nonzero only when every charge is fully paid, so a positive advance always
    /// makes Balance negative.
    /// </summary>
    public decimal Balance { get { return Buckets.Total - Advance; } }
}

/// <summary>
/// Ages a party's open charges as of a date.
/// The sum of all settlements up to the as-of date is applied to the charges in date order,
/// oldest first; what stays unpaid of each charge goes into the age bucket given by
/// as-of minus the charge date. Settlements left over after all charges form the advance.
/// </summary>
public static class AgingCalculator
{
    /// <summary>
    /// A dated movement of a counterparty: the charged amount and the settled amount.
    /// </summary>
    public sealed record Movement(DateOnly Date, decimal Charge, decimal Settlement);

    /// <summary>
    /// Returns the open amounts aged by charge date, the part older than the payment terms,
    /// the unused settlements as advance and the date of the oldest open charge.
    /// </summary>
    public static (AgingBuckets Buckets, decimal Overdue, decimal Advance, DateOnly? OldestDate) Compute(
        IEnumerable<Movement> movements,
        DateOnly asOf,
        int paymentTermsDays)
    {
        List<Movement> ordered = movements
            .Where(m => m.Date <= asOf)
            .OrderBy(m => m.Date)
            .ToList();

        // All settlements up to the as-of date are pooled regardless of their own date, so a
        // payment dated before a charge still settles it. The oldest charges are paid first.
        decimal accountBalance = ordered.Sum(m => m.Settlement);
        List<(DateOnly Date, decimal Amount)> open = new();

        // Only positive charges are aged. Settlements never become open amounts.
        foreach (Movement movement in ordered.Where(m => m.Charge > 0))
        {
            // Example: charges of 100 and 50 with 120 settled leave 0 open on the first and 30 on
            // the second, with an advance of 0.
            decimal forSettlement = Math.Min(accountBalance, movement.Charge);
            accountBalance -= forSettlement;
            if (movement.Charge - forSettlement > 0)
            {
                open.Add((movement.Date, movement.Charge - forSettlement));
            }
        }

        decimal current = 0, d31 = 0, d61 = 0, d91 = 0, over = 0, overdue = 0;
        foreach ((DateOnly date, decimal amount) in open)
        {
            // A charge on the as-of date is 0 days old. Day 30 is still current, and day 31 falls
            // in 31–60.
            int days = asOf.DayNumber - date.DayNumber;
            if (days <= 30)
            {
                current += amount;
            }
            else if (days <= 60)
            {
                d31 += amount;
            }
            else if (days <= 90)
            {
                d61 += amount;
            }
            else if (days <= 120)
            {
                d91 += amount;
            }
            else
            {
                over += amount;
            }

            // Overdue is measured apart from the buckets. With 45-day terms, a 50-day-old charge
            // sits in Days31To60 and also counts as overdue.
            if (days > paymentTermsDays)
            {
                overdue += amount;
            }
        }

        return (
            new AgingBuckets(current, d31, d61, d91, over),
            overdue,
            accountBalance,
            open.Count > 0 ? open[0].Date : null);
    }
}
