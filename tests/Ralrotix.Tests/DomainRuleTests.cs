/*
 * Checks pure domain rules with fixed numbers: invoice VAT on exclusive and inclusive prices, line
 * and document discounts, the QR payload, monthly fiscal periods, and the journal lines of a cash
 * sale. Every invoice line uses one 15% standard category. InclusiveSale feeds both the
 * inclusive-price test and the posting test.
 */
using System.Text;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Fiscal;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Tests;

public class DomainRuleTests
{
    /// <summary>
    /// Every line gets TaxCategory.Standard at 15%. When incl is true, the discount is read
    /// tax-inclusive along with the price.
    /// </summary>
    private static InvoiceLineInput Line(string r, decimal qty, decimal price, decimal disc = 0, bool incl = false)
        => new(r, qty, price, disc, TaxCategory.Standard, 15m, incl);

    /// <summary>
    /// Shelf prices of 115 less 11.50, plus 10 and 10, come to 123.50. The inclusive test expects
    /// this as the grand total, and the cash-sale test as the cash debit.
    /// </summary>
    private static InvoiceTotals InclusiveSale() => InvoiceTaxCalculator.Calculate(
        [Line("1", 1, 115m, 11.50m, true), Line("2", 1, 10m, incl: true), Line("3", 1, 10m, incl: true)]);

    [Fact]
    public void ExclusivePrices_DiscountBeforeVat_RoundsHalfAwayFromZero()
    {
        var t = InvoiceTaxCalculator.Calculate([Line("1", 2, 50m, 10m), Line("2", 1, 0.70m)]);
        Assert.Equal(13.50m, t.Lines[0].TaxAmount);
        Assert.Equal(0.11m, t.Lines[1].TaxAmount);          // 0.105 → 0.11
        // Gross is 100 + 0.70 and net is 90.70. Tax is 13.50 + 0.11 = 13.61, summed from the
        // rounded lines, so the grand total is 104.31.
        Assert.Equal((100.70m, 10m, 90.70m, 13.61m, 104.31m), (t.TotalGross, t.TotalDiscount, t.TotalNet, t.TotalTax, t.GrandTotal));
    }

    [Fact]
    public void InclusivePrices_SplitOutVat_GrandTotalEqualsShelfPrice()
    {
        var t = InclusiveSale();
        // 103.50 inclusive ÷ 1.15 gives 90 net, and the 11.50 discount is reported without tax as
        // 10.
        Assert.Equal((90m, 10m, 13.50m), (t.Lines[0].NetAmount, t.Lines[0].LineDiscount, t.Lines[0].TaxAmount));
        // 10 ÷ 1.15 = 8.6956… rounds to 8.70, and 8.70 + 1.30 gives back the 10 shelf price.
        Assert.Equal((8.70m, 1.30m), (t.Lines[1].NetAmount, t.Lines[1].TaxAmount));
        Assert.Equal((107.40m, 16.10m, 123.50m), (t.TotalNet, t.TotalTax, t.GrandTotal));
        Assert.Equal(t.TotalTax, Assert.Single(t.Subtotals).TaxAmount);
    }

    [Fact]
    public void DocumentDiscount_SpreadOverLines_SharesSumExactly()
    {
        // Ten spread over three equal lines can't split evenly at two decimals, so the sum check
        // shows no cent is lost. 30 − 10 = 20 net at 15% gives 3.00 of tax.
        var t = InvoiceTaxCalculator.Calculate([Line("1", 1, 10m), Line("2", 1, 10m), Line("3", 1, 10m)], 10m);
        Assert.Equal(10m, t.Lines.Sum(l => l.DocumentDiscountShare));
        Assert.Equal((10m, 20m, 3.00m, 23.00m), (t.DocumentDiscount, t.TotalNet, t.TotalTax, t.GrandTotal));
    }

    [Fact]
    public void LineDiscountAboveLineValue_IsRefused()
    {
        // 10.01 is one cent above the 1 × 10 line value.
        var ex = Assert.Throws<DomainException>(() => InvoiceTaxCalculator.Calculate([Line("1", 1, 10m, 10.01m)]));
        Assert.Equal("invoice.discount_exceeds", ex.Code);
    }

    [Fact]
    public void ZatcaQr_EncodesFiveTlvFieldsInOrder()
    {
        const string seller = "مؤسسة رالروتكس للتجارة";
        // 13:00 at UTC+3 must come out as 10:00Z, and both amounts with two decimals.
        var b64 = ZatcaQr.Phase1Base64(seller, "300000000000003",
            new DateTimeOffset(2025, 1, 1, 13, 0, 0, TimeSpan.FromHours(3)), 115m, 15m);
        var bytes = Convert.FromBase64String(b64);
        string[] expected = [seller, "300000000000003", "2025-01-01T10:00:00Z", "115.00", "15.00"];
        var i = 0;
        // Each field is a tag byte, then one length byte holding the UTF-8 byte count, then the
        // bytes. The Arabic seller name's length is therefore counted in bytes, not characters.
        for (var tag = 1; tag <= 5; tag++)
        {
            Assert.Equal(tag, bytes[i]);
            var value = Encoding.UTF8.GetBytes(expected[tag - 1]);
            Assert.Equal(value.Length, bytes[i + 1]);
            Assert.Equal(value, bytes[(i + 2)..(i + 2 + value.Length)]);
            i += 2 + value.Length;
        }
        // No bytes may follow the fifth field.
        Assert.Equal(bytes.Length, i);
    }

    [Theory]
    [InlineData("2024-01-01", "2024-12-31", "2024", "2024-02-29")]
    [InlineData("2024-07-01", "2025-06-30", "2024-2025", "2025-02-28")]
    public void FiscalYear_TwelveContiguousMonthlyPeriods(string start, string end, string name, string febEnd)
    {
        // End date, name and periods all follow from the start date alone. The cases cover a leap
        // February and a year that spans two calendar years.
        var fy = FiscalYear.CreateMonthly(Guid.NewGuid(), DateOnly.Parse(start));
        Assert.Equal((DateOnly.Parse(end), name), (fy.EndDate, fy.Name));
        Assert.Equal(12, fy.Periods.Count);
        Assert.Equal(fy.StartDate, fy.Periods[0].StartDate);
        Assert.Equal(fy.EndDate, fy.Periods[11].EndDate);
        for (var i = 1; i < 12; i++)
            Assert.Equal(fy.Periods[i - 1].EndDate.AddDays(1), fy.Periods[i].StartDate);
        // PeriodFor on the last day of February must return the period ending that day, so a
        // boundary day belongs to its own month.
        Assert.Equal(DateOnly.Parse(febEnd), fy.PeriodFor(DateOnly.Parse(febEnd))!.EndDate);
    }

    [Fact]
    public void CashSale_PostsBalancedLinesWithVatOnOutputVat()
    {
        var lines = PostingRules.SalesInvoice(InclusiveSale(), SettlementType.Cash, "INV-1");
        // ToDictionary throws on a repeated role, so each role must appear on one line only.
        var byRole = lines.ToDictionary(l => l.Role, l => (l.Debit, l.Credit));
        Assert.Equal((123.50m, 0m), byRole[AccountRole.Cash]);
        Assert.Equal((10m, 0m), byRole[AccountRole.SalesDiscounts]);
        // Revenue of 117.40 is the 107.40 net plus the 10 discount, which is debited separately.
        // Debits 123.50 + 10 equal credits 117.40 + 16.10 = 133.50.
        Assert.Equal((0m, 117.40m), byRole[AccountRole.SalesRevenue]);
        Assert.Equal((0m, 16.10m), byRole[AccountRole.OutputVat]);
        Assert.Equal(lines.Sum(l => l.Debit), lines.Sum(l => l.Credit));
    }
}
