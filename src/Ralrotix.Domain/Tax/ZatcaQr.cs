/*
 * Builds the QR payload as tag-length-value records with tags 1 to 5 in fixed order, each a
 * one-byte tag, a one-byte length and UTF-8 text. The payload is returned raw or as Base64. Decode
 * reverses this into a map from tag to text.
 */
namespace Ralrotix.Domain.Tax;

using System.Globalization;
using System.Text;

/// <summary>ترميز TLV لرمز QR الفاتورة السعودية.</summary>
public static class ZatcaQr
{
    /// <summary>الحقول الخمسة للمرحلة الأولى (TLV بترتيب الوسوم) بصيغة Base64.</summary>
    public static string Phase1Base64(
        string sellerName, string vatNumber, DateTimeOffset issuedAt, decimal totalWithVat, decimal vatTotal)
    {
        var bytes = Phase1Tlv(sellerName, vatNumber, issuedAt, totalWithVat, vatTotal);
        return Convert.ToBase64String(bytes);
    }

    public static byte[] Phase1Tlv(
        string sellerName, string vatNumber, DateTimeOffset issuedAt, decimal totalWithVat, decimal vatTotal)
    {
        var ms = new MemoryStream();
        Write(ms, 1, sellerName);
        Write(ms, 2, vatNumber);
        // Converted to UTC first, so 13:05 at +03:00 is written as 10:05:00Z.
        Write(ms, 3, issuedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        // Amounts use two decimals and the invariant culture, so 115 becomes "115.00" under any
        // locale.
        Write(ms, 4, totalWithVat.ToString("0.00", CultureInfo.InvariantCulture));
        Write(ms, 5, vatTotal.ToString("0.00", CultureInfo.InvariantCulture));
        return ms.ToArray();
    }

    /// <summary>فك الترميز لأغراض الفحص/الاختبار.</summary>
    public static IReadOnlyDictionary<int, string> Decode(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        var map = new Dictionary<int, string>();
        var i = 0;
        while (i + 2 <= bytes.Length)
        {
            var tag = bytes[i];
            var len = bytes[i + 1];
            // A length that runs past the end throws; a repeated tag keeps its last value.
            if (i + 2 + len > bytes.Length) throw new FormatException("TLV غير صالح.");
            map[tag] = Encoding.UTF8.GetString(bytes, i + 2, len);
            i += 2 + len;
        }
        return map;
    }

    /// <summary>
    /// The length fits in one byte, so characters are dropped from the end until the UTF-8 form is
    /// at most 255 bytes.
    /// </summary>
    private static void Write(Stream s, byte tag, string value)
    {
        while (Encoding.UTF8.GetByteCount(value) > 255) value = value[..^1];   // حدود TLV
        var bytes = Encoding.UTF8.GetBytes(value);
        s.WriteByte(tag);
        s.WriteByte((byte)bytes.Length);
        s.Write(bytes);
    }
}
