namespace Ralrotix.Application.EInvoicing;

/// <summary>مفتاح خاص وطلب توقيع شهادة</summary>
public sealed record CsrResult(string PrivateKeyPem, string CsrPem)
{
    /// <summary>
    /// The whole PEM text, header lines included, is Base64-encoded again from its UTF-8 bytes.
    /// </summary>
    public string CsrForApi => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(CsrPem));
}

/// <summary>رد شهادة CSID</summary>
public sealed record ZatcaCsid(string RequestId, string BinarySecurityToken, string Secret, string Disposition);
