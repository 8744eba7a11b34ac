/*
 * Runs the e-invoicing services end to end against a ZATCA sandbox HTTP server, with the app's
 * IZatcaGateway replaced by a ZatcaHttpGateway aimed at that server. Tests call EInvoiceService in
 * the order the setup wizard does, post real sales through SalesService, then read back the log
 * and the exported UBL XML. The ICV/PIH hash chain is checked across reported, cleared, rejected
 * and resubmitted invoices. The hold test uses EInvoiceRestoreService to show that a hold blocks
 * both sales and issuing until continuity is confirmed with a matching watermark.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ralrotix.Application.Common;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Setup;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Stubs.ZatcaSandbox;

namespace Ralrotix.Tests;

/// <summary>E-invoicing: onboarding, issue and submit, the log, the hold — through ZatcaHttpGateway and the stand-in.</summary>
public sealed class EInvoicingJobTests : IAsyncLifetime
{
    /// <summary>
    /// Server and base address are set in InitializeAsync. xUnit builds a new instance per test, so
    /// each test gets its own server and starts from an empty chain.
    /// </summary>
    private WebApplication _zatca = null!;
    private string _address = "";

    public async Task InitializeAsync() => (_zatca, _address) = await ZatcaSandbox.StartAsync();
    public Task DisposeAsync() => _zatca.DisposeAsync().AsTask();

    // the desktop's registration (AppHost): the gateway pointed at the stand-in
    private Task<TestApp> NewAppAsync() => TestApp.NewAsync(extra: s =>
        s.AddSingleton<IZatcaGateway>(new ZatcaHttpGateway(new HttpClient(), _address)));

    /// <summary>
    /// Shorthand so EInvoiceService calls need no type arguments; T is inferred from the lambda.
    /// </summary>
    private static Task<T> E<T>(TestApp app, Func<EInvoiceService, Task<T>> call) => app.Run(call);

    /// <summary>Steps 1–4 of EInvoicingSetupViewModel: device (CSR), OTP, compliance checks, production CSID.</summary>
    private static async Task<EInvoiceDeviceView> OnboardAsync(TestApp app, ZatcaEnvironment env, string otp)
    {
        await E(app, s => s.CreateDeviceAsync(new DeviceSetupInput(env, "الفرع الرئيسي", "تجارة", true, true)));
        await E(app, s => s.RequestComplianceAsync(otp));
        Assert.All(await E(app, s => s.RunComplianceChecksAsync()), c => Assert.True(c.Passed, c.Name + ": " + c.Messages));
        return await E(app, s => s.ActivateAsync());
    }

    private static async Task<Guid> ProductAsync(TestApp app, string name, decimal price)
    {
        var code = await app.Run<CatalogService, string>(s => s.SuggestProductCodeAsync());
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0];
        // Takes the first unit listed and the first 15% tax code, so a product needs no setup of
        // its own.
        var tax = (await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync())).First(t => t.RatePercent == 15m);
        return await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput(
            code, name, null, ProductType.Service, null, unit.Id, price, null, false, tax.Id, 0m, null, [])));
    }

    /// <summary>A posted sale of two lines, as the sales screen posts it.</summary>
    private static async Task<DocumentPostResult> SellAsync(TestApp app, SalesInvoiceKind kind, Guid? customer = null)
    {
        // Both products are created on every call, so two SellAsync calls in one test add four
        // products. The invoice is 2 × 200 plus 3 × 50 at list prices.
        var a = await ProductAsync(app, "خدمة تركيب", 200m);
        var b = await ProductAsync(app, "خدمة صيانة", 50m);
        // The last argument is built from a new GUID each call, so no two requests share a key.
        return await app.Run<SalesService, DocumentPostResult>(s => s.CreateAndPostAsync(new SalesInvoiceRequest(
            kind, Today, customer, SettlementType.Cash, app.Company.WarehouseId,
            [new DocumentLineRequest(a, 2m, 200m), new DocumentLineRequest(b, 3m, 50m)], $"test:{Guid.NewGuid():N}")));
    }

    /// <summary>
    /// Lists the 30 days up to today, which covers every sale posted with Today.
    /// </summary>
    private static Task<IReadOnlyList<EInvoiceView>> LogAsync(TestApp app) => E(app, s => s.ListAsync(Today.AddDays(-30), Today));

    /// <summary>
    /// UBL basic and aggregate component namespaces plus XML-DSig, needed to locate elements in the
    /// exported invoice.
    /// </summary>
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
        Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", Ds = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>The exported XML's ICV, PIH and own hash (the signature's invoiceSignedData digest).</summary>
    private static async Task<(long Icv, string Pih, string Hash)> ChainAsync(TestApp app, Guid id)
    {
        // GetXmlAsync returns a file name and the XML text. Only the text is parsed; the name is
        // just checked for its extension.
        var (file, xml) = await E(app, s => s.GetXmlAsync(id));
        Assert.EndsWith(".xml", file);
        var doc = XDocument.Parse(xml);
        // Finds the one AdditionalDocumentReference whose cbc:ID matches the name and returns the
        // first cbc:UUID or EmbeddedDocumentBinaryObject under it. Single throws if that reference
        // is missing or repeated.
        string Ref(string name) => doc.Root!.Elements(Cac + "AdditionalDocumentReference").Single(r => (string?)r.Element(Cbc + "ID") == name)
            .Descendants().First(e => e.Name == Cbc + "UUID" || e.Name == Cbc + "EmbeddedDocumentBinaryObject").Value;
        // The digest of the ds:Reference with Id invoiceSignedData is the value the next invoice's
        // PIH must carry.
        var hash = doc.Descendants(Ds + "Reference").Single(r => (string?)r.Attribute("Id") == "invoiceSignedData").Element(Ds + "DigestValue")!.Value;
        return (long.Parse(Ref("ICV")), Ref("PIH"), hash);
    }

    [Fact]
    public async Task Onboarding_csr_otp_compliance_checks_production_csid_and_retire()
    {
        await using var app = await NewAppAsync();
        var input = new DeviceSetupInput(ZatcaEnvironment.Sandbox, "الفرع الرئيسي", "تجارة", true, true);
        var profile = await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync());
        // With the commercial registration cleared, CreateDeviceAsync refuses with a
        // ValidationException. The profile is saved back before the real attempt.
        await app.Run<CompanyService>(s => s.SaveAsync(profile with { CommercialRegistration = null }));
        await Assert.ThrowsAsync<ValidationException>(() => E(app, s => s.CreateDeviceAsync(input)));
        await app.Run<CompanyService>(s => s.SaveAsync(profile));

        var device = await E(app, s => s.CreateDeviceAsync(input));
        // A new device starts in Draft, holding a PEM CSR that carries the company's VAT number.
        Assert.Equal(EInvoiceDeviceStatus.Draft, device.Status);
        Assert.Contains("CERTIFICATE REQUEST", device.CsrPem);
        Assert.Equal("300000000000003", device.CsrVat);

        // A wrong OTP surfaces as a ZatcaRequestException carrying the server's HTTP status and
        // message text.
        var refused = await Assert.ThrowsAsync<ZatcaRequestException>(() => E(app, s => s.RequestComplianceAsync("111111")));
        Assert.Equal(400, refused.Status);
        Assert.Contains("The provided OTP is invalid", refused.Message);   // the authority's reason reaches the user
        device = await E(app, s => s.RequestComplianceAsync("123345")); // the developer portal's fixed OTP
        Assert.Equal(EInvoiceDeviceStatus.Compliance, device.Status);
        Assert.Equal("300000000000003", device.ComplianceCertificate.Vat);
        // Activation before the compliance checks is refused with a ConflictException.
        await Assert.ThrowsAsync<ConflictException>(() => E(app, s => s.ActivateAsync()));

        var checks = await E(app, s => s.RunComplianceChecksAsync());
        // The server runs six checks, and each must pass before ActivateAsync succeeds.
        Assert.Equal(6, checks.Count);
        Assert.All(checks, c => Assert.True(c.Passed, c.Name + ": " + c.Messages));
        device = await E(app, s => s.ActivateAsync());
        Assert.Equal(EInvoiceDeviceStatus.Active, device.Status);
        Assert.Equal("300000000000003", device.ProductionCertificate.Vat);
        // The production certificate has a different serial from the compliance one and is valid
        // for more than a year.
        Assert.NotEqual(device.ComplianceCertificate.Serial, device.ProductionCertificate.Serial);
        Assert.True(device.CertificateExpiresAt > DateTimeOffset.UtcNow.AddYears(1));

        // After retiring, GetDeviceAsync returns null, so no device is left to issue under.
        await app.Run<EInvoiceService>(s => s.RetireAsync());
        Assert.Null(await E(app, s => s.GetDeviceAsync()));
    }

    [Fact]
    public async Task Background_issue_and_submit_reports_simplified_and_clears_standard_in_one_hash_chain()
    {
        await using var app = await NewAppAsync();
        // Uses the Simulation environment with its own OTP, unlike the sandbox tests.
        await OnboardAsync(app, ZatcaEnvironment.Simulation, "654321");
        // The customer carries a VAT number and a full address, and the Standard invoice below is
        // issued to it.
        var customer = await app.Run<PartyService, Guid>(s => s.SaveAsync(PartyKind.Customer, null, new PartyInput("C0001", "شركة العميل", null,
            "311111111100003", "1010999999", null, null, new AddressInput("2222", "طريق العروبة", "الملز", "الرياض", "12611", "1234"), 30, null)));
        var simplified = await SellAsync(app, SalesInvoiceKind.Simplified);
        var standard = await SellAsync(app, SalesInvoiceKind.Standard, customer);

        // IssueAsync issues both posted sales, so the following ProcessAsync pass reports 0 issued
        // and 2 accepted.
        Assert.Equal(2, await E(app, s => s.IssueAsync()));      // EInvoicingBackground.AfterPostAsync
        var pass = await E(app, s => s.ProcessAsync());           // EInvoicingBackground.Kick
        Assert.Equal((0, 2, 0, 0, 0, (string?)null), (pass.Issued, pass.Accepted, pass.Warnings, pass.Rejected, pass.StillPending, pass.Error));

        var log = (await LogAsync(app)).OrderBy(v => v.Icv).ToList();
        // Ordered by ICV, the log follows posting order, so the simplified sale got ICV 1.
        Assert.Equal([simplified.Id, standard.Id], log.Select(v => v.DocumentId));
        // Simplified invoices end Reported and standard ones Cleared, both under the same device.
        Assert.Equal([EInvoiceStatus.Reported, EInvoiceStatus.Cleared], log.Select(v => v.Status));
        Assert.Equal(simplified.GrandTotal, log[0].Total);
        Assert.All(log, v => Assert.Null(v.XmlMismatch));
        var first = await ChainAsync(app, log[0].Id);
        var second = await ChainAsync(app, log[1].Id);
        Assert.Equal((1L, 2L), (first.Icv, second.Icv));
        // The second invoice's PIH equals the first one's digest, so both kinds share one chain.
        // The device's LastIcv then reads 2.
        Assert.Equal(first.Hash, second.Pih);
        Assert.Equal(2, (await E(app, s => s.GetDeviceAsync()))!.LastIcv);
    }

    [Fact]
    public async Task EInvoice_log_shows_a_rejection_and_resubmits_it_after_the_cause_is_mended()
    {
        await using var app = await NewAppAsync();
        await OnboardAsync(app, ZatcaEnvironment.Sandbox, "123345");
        var profile = await app.Run<CompanyService, CompanyProfile>(s => s.GetAsync());
        await app.Run<CompanyService>(s => s.SaveAsync(profile with { VatNumber = "300000000000013" })); // a typo
        var sale = await SellAsync(app, SalesInvoiceKind.Simplified);

        // No IssueAsync here: ProcessAsync issues the pending sale itself and then submits it,
        // giving 1 issued and 1 rejected.
        var pass = await E(app, s => s.ProcessAsync());
        Assert.Equal((1, 1), (pass.Issued, pass.Rejected));
        var rejected = Assert.Single(await LogAsync(app));
        Assert.Equal(EInvoiceStatus.Rejected, rejected.Status);
        // The server's rule code reaches the log entry's Messages.
        Assert.Contains("seller-vat-mismatch", rejected.Messages);

        await app.Run<CompanyService>(s => s.SaveAsync(profile));
        // With the profile restored, resubmitting yields one accepted invoice. A second resubmit
        // of the same rejected entry is a ConflictException.
        var again = await E(app, s => s.ResubmitAsync(rejected.Id));
        Assert.Equal((1, 0), (again.Accepted, again.Rejected));
        await Assert.ThrowsAsync<ConflictException>(() => E(app, s => s.ResubmitAsync(rejected.Id)));

        var log = (await LogAsync(app)).OrderBy(v => v.Icv).ToList();
        Assert.Equal(2, log.Count);
        // The rejected entry stays in the log marked Superseded. The resubmission is a new entry
        // for the same sale, with a new UUID and ResubmissionOf pointing back.
        Assert.True(log[0].Superseded);
        Assert.Equal((sale.Id, sale.Number, EInvoiceStatus.Reported, (Guid?)rejected.Id),
            (log[1].DocumentId, log[1].DocumentNumber, log[1].Status, log[1].ResubmissionOf));
        Assert.NotEqual(log[0].InvoiceUuid, log[1].InvoiceUuid);
        // The rejected invoice still took a chain position, since its hash is the new invoice's
        // PIH.
        Assert.Equal((await ChainAsync(app, log[0].Id)).Hash, (await ChainAsync(app, log[1].Id)).Pih);
    }

    [Fact]
    public async Task Hold_stops_issuing_until_continue_here()
    {
        await using var app = await NewAppAsync();
        await OnboardAsync(app, ZatcaEnvironment.Sandbox, "123345");
        await SellAsync(app, SalesInvoiceKind.Simplified);
        // With no hold in place, ContinueHereAsync has nothing to continue and is refused.
        Assert.False((await app.Run<EInvoiceRestoreService, EInvoiceHoldView>(s => s.GetHoldAsync())).Held);
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<EInvoiceRestoreService, ContinuityVerdict>(s => s.ContinueHereAsync(null, false)));

        const string reason = "استُعيدت نسخة احتياطية على هذا الجهاز.";
        // HoldAsync stores the reason, and GetHoldAsync then reports the hold as held and active.
        await app.Run<EInvoiceRestoreService>(s => s.HoldAsync(reason));
        var hold = await app.Run<EInvoiceRestoreService, EInvoiceHoldView>(s => s.GetHoldAsync());
        Assert.Equal((true, reason, true), (hold.Held, hold.Reason, hold.Active));
        await Assert.ThrowsAsync<ConflictException>(() => SellAsync(app, SalesInvoiceKind.Simplified)); // sales numbering is held too
        // While held, IssueAsync issues nothing, and ProcessAsync returns an Error starting with
        // HoldPrefix instead of throwing.
        Assert.Equal(0, await E(app, s => s.IssueAsync()));
        var paused = await E(app, s => s.ProcessAsync());
        Assert.StartsWith(EInvoiceService.HoldPrefix, paused.Error);
        // The sale posted before the hold was never issued, so the log stays empty.
        Assert.Empty(await LogAsync(app));

        // the server saw more invoices under this device than the restored books hold: not the continuation
        var local = (await app.Run<EInvoiceRestoreService, EInvoiceWatermark?>(s => s.LocalWatermarkAsync()))!;
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<EInvoiceRestoreService, ContinuityVerdict>(
            s => s.ContinueHereAsync(local with { LastIcv = local.LastIcv + 3 }, true)));
        // Passing the device's own watermark gives ContinuityVerdict.Same and lifts the hold.
        Assert.Equal(ContinuityVerdict.Same,
            await app.Run<EInvoiceRestoreService, ContinuityVerdict>(s => s.ContinueHereAsync(local, true)));
        Assert.False((await app.Run<EInvoiceRestoreService, EInvoiceHoldView>(s => s.GetHoldAsync())).Held);
        // The next pass issues and accepts the sale that was posted before the hold.
        var pass = await E(app, s => s.ProcessAsync());
        Assert.Equal((1, 1, (string?)null), (pass.Issued, pass.Accepted, pass.Error));
    }
}
