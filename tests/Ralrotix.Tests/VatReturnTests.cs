using Ralrotix.Application.Tax;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Tests;

public class VatReturnTests
{
    [Fact]
    public void Boxes_follow_category_and_exemption_reason()
    {
        Assert.Equal(1, VatReturnService.SalesBox(TaxCategory.Standard, null));
        Assert.Equal(2, VatReturnService.SalesBox(TaxCategory.ZeroRated, "VATEX-SA-EDU"));
        Assert.Equal(3, VatReturnService.SalesBox(TaxCategory.ZeroRated, "VATEX-SA-35"));
        Assert.Equal(4, VatReturnService.SalesBox(TaxCategory.ZeroRated, "VATEX-SA-32"));
        Assert.Equal(5, VatReturnService.SalesBox(TaxCategory.Exempt, "VATEX-SA-29"));
        Assert.Null(VatReturnService.SalesBox(TaxCategory.OutOfScope, "VATEX-SA-OOS"));
        Assert.Equal(10, VatReturnService.PurchaseBox(TaxCategory.ZeroRated));
        Assert.Equal(16, VatReturnService.BoxNames.Count);
    }
}
