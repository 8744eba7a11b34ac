namespace Ralrotix.Application.EInvoicing;

/// <summary>نتيجة توقيع الفاتورة: نص XML الموقَّع وهاشه وقيمة التوقيع ورمز QR.</summary>
public sealed record SignedInvoice(string Xml, string InvoiceHash, string SignatureValue, string Qr);
