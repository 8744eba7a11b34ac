using Ralrotix.Application.EInvoicing;
using Ralrotix.Stubs.ZatcaSandbox;

namespace Ralrotix.Tests;

public class ZatcaGatewayTests
{
    [Fact]
    public async Task Onboarding_issues_a_compliance_csid_for_the_csr_and_refuses_a_wrong_otp()
    {
        var (app, address) = await ZatcaSandbox.StartAsync();
        await using var _ = app;
        var gateway = new ZatcaHttpGateway(new HttpClient(), address);
        var csr = ZatcaCsr.Create(new CsrInput(ZatcaEnvironment.Sandbox, "EGS-1", "1-Ralrotix|2-1.0|3-test",
            "شركة الاختبار", "الفرع الرئيسي", "399999999900003", "1100", "الرياض", "تجزئة"));

        var refused = await Assert.ThrowsAsync<ZatcaRequestException>(
            () => gateway.ComplianceCsidAsync(ZatcaEnvironment.Sandbox, csr.CsrForApi, "111111"));
        Assert.Equal(400, refused.Status);

        var csid = await gateway.ComplianceCsidAsync(ZatcaEnvironment.Sandbox, csr.CsrForApi, "123345");
        Assert.Equal("399999999900003", ZatcaCertificates.Describe(csid.BinarySecurityToken)?.Vat);
        var early = await Assert.ThrowsAsync<ZatcaRequestException>(() => gateway.ProductionCsidAsync(
            ZatcaEnvironment.Sandbox, csid.BinarySecurityToken, csid.Secret, csid.RequestId));
        Assert.Contains("simplified 388", early.Message);
        var unknown = await Assert.ThrowsAsync<ZatcaRequestException>(() => gateway.ProductionCsidAsync(
            ZatcaEnvironment.Sandbox, csid.BinarySecurityToken, "wrong", csid.RequestId));
        Assert.Equal(401, unknown.Status);
    }
}
