/*
 * Checks three infrastructure helpers end to end. A QR symbol is painted into a grayscale pixel
 * buffer and read back with ZXing. A two-page image PDF is reopened with PdfPig to compare the
 * page count, the page size and the embedded image bytes. ShareKit's phone normalisation, WhatsApp
 * link and EML draft output are asserted directly.
 */
using System.Text;
using Ralrotix.Infrastructure.Pdf;
using Ralrotix.Infrastructure.Qr;
using Ralrotix.Infrastructure.Sharing;
using UglyToad.PdfPig;
using ZXing;
using ZXing.Common;

namespace Ralrotix.Tests;

public class InfrastructureTests
{
    [Fact]
    public void QrSymbol_DecodesBackToText()
    {
        var text = Convert.ToBase64String(Encoding.UTF8.GetBytes("مؤسسة رالروتكس|300000000000003|2025-01-01T10:00:00Z|115.00|15.00"));
        var qr = QrCode.EncodeText(text, QrErrorCorrection.Medium);
        // Each module is drawn as 4×4 pixels with a 4-module light quiet zone on every side, so a
        // symbol of Size 25 gives (25 + 8) × 4 = 132 pixels per side.
        const int s = 4, q = 4;
        int n = (qr.Size + 2 * q) * s;
        var lum = new byte[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Integer division maps a pixel to its module, and subtracting the quiet zone
                // makes border pixels negative or at least Size, which the next line paints white.
                int mx = x / s - q, my = y / s - q;
                lum[y * n + x] = mx >= 0 && my >= 0 && mx < qr.Size && my < qr.Size && qr[mx, my] ? (byte)0 : (byte)255;
            }
        var bitmap = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(lum, n, n, RGBLuminanceSource.BitmapFormat.Gray8)));
        // The null-conditional makes a failed decode fail the assertion instead of throwing.
        Assert.Equal(text, new ZXing.QrCode.QRCodeReader().decode(bitmap)?.Text);
    }

    [Fact]
    public void ImagePdf_OpensWithPagesAndSize()
    {
        // أصغر JPEG أساسي صالح: 8×8 رمادي متوسط، ثلاث قنوات، جدول هوفمان برمز واحد
        var j = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0, 0x43, 0 };
        j.AddRange(Enumerable.Repeat((byte)1, 64));
        j.AddRange([0xFF, 0xC0, 0, 17, 8, 0, 8, 0, 8, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0]);
        foreach (byte c in new byte[] { 0x00, 0x10 }) { j.AddRange([0xFF, 0xC4, 0, 20, c, 1]); j.AddRange(new byte[16]); }
        j.AddRange([0xFF, 0xDA, 0, 12, 3, 1, 0, 2, 0, 3, 0, 0, 0x3F, 0, 0x03, 0xFF, 0xD9]);
        var jpeg = j.ToArray();
        var pdf = ImagePdfWriter.Write([new PdfImagePage(jpeg, 8, 8, 595.28, 841.89), new PdfImagePage(jpeg, 8, 8, 226.77, 400)], "فاتورة 1");

        using var doc = PdfDocument.Open(pdf);
        Assert.Equal(2, doc.NumberOfPages);
        var p2 = doc.GetPage(2);
        Assert.Equal(226.77, p2.Width, 2);
        Assert.Equal(400, p2.Height, 2);
        Assert.Equal(jpeg, p2.GetImages().Single().RawBytes.ToArray());
    }

    [Fact]
    public void ShareKit_NormalisesSaudiNumberAndBuildsDraft()
    {
        Assert.Equal("966501234567", ShareKit.WhatsAppNumber("+966 50 123 4567"));
        // The local form starting with 0 comes out with the same 966 prefix as the international
        // form above.
        Assert.Equal("https://wa.me/966501234567?text=%D9%85%D8%B1%D8%AD%D8%A8%D8%A7", ShareKit.WhatsAppUrl("0501234567", "مرحبا"));
        Assert.Null(ShareKit.WhatsAppNumber("12345"));
        var eml = Encoding.ASCII.GetString(ShareKit.EmlDraft(null, "فاتورة", "نص", "a.pdf", [1, 2, 3], "application/pdf"));
        Assert.Contains("X-Unsent: 1", eml);
        Assert.Contains("Content-Type: application/pdf", eml);
    }
}
