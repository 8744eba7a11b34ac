using ZXing.OneD;

namespace Ralrotix.Application.Common;

/// <summary>أشرطة باركود جاهزة للرسم: true = شريط أسود، بلا المنطقة الهادئة.</summary>
public sealed record BarcodeData(BarcodeFormat Format, bool[] Modules);

/// <summary>
/// باركودات الأصناف: توليد EAN-13 داخلي (البادئة 2 محجوزة للاستخدام داخل المتجر)
/// وترميز النص إلى أشرطة للطباعة — EAN-13 لـ13 رقماً صحيحة الخانة الأخيرة، وCode 128 لما سواها.
/// </summary>
public static class Barcodes
{
    /// <summary>"2" + الرقم في 11 خانة + خانة التحقق.</summary>
    public static string InternalEan13(long n)
    {
        // n must fit in 11 digits to give 13 characters; for example, 42 gives the body
        // 200000000042 before the check digit.
        var body = "2" + n.ToString("D11", System.Globalization.CultureInfo.InvariantCulture);
        return body + CheckDigit(body);
    }

    public static BarcodeData Encode(string text)
    {
        // A 13-digit string whose last digit fails the check is not rejected; it falls through to
        // Code 128.
        if (text.Length == 13 && text.All(char.IsAsciiDigit) && CheckDigit(text[..12]) == text[12])
            return new BarcodeData(BarcodeFormat.Ean13, new EAN13Writer().encode(text));
        if (text.Length == 0 || !text.All(char.IsAscii))
            throw new ValidationException("barcode.invalid", $"الباركود «{text}» غير صالح للطباعة: يُقبل Code 128 بأحرف وأرقام لاتينية فقط.");
        return new BarcodeData(BarcodeFormat.Code128, new Code128Writer().encode(text));
    }

    /// <summary>خانة التحقق لـ EAN-13 من أول 12 رقماً: الأوزان 1 و3 بالتناوب من اليسار.</summary>
    private static char CheckDigit(string twelve)
    {
        // Weights run 1, 3, 1, 3 from the left; a sum of 47 gives check digit 3, and a sum of 50
        // gives 0 rather than 10.
        var sum = twelve.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
        return (char)('0' + (10 - sum % 10) % 10);
    }
}
