/*
 * Builds sharing payloads for an invoice. One is a WhatsApp link whose number is reduced to the
 * Saudi international mobile form. The other is an unsent .eml draft with a UTF-8 body and one
 * attachment, returned as ASCII bytes.
 */
using System.Text;

namespace Ralrotix.Infrastructure.Sharing;

/// <summary>مشاركة الفاتورة: رابط واتساب (wa.me) ومسودة بريد .eml بمرفق.</summary>
public static class ShareKit
{
    /// <summary>رقم سعودي بصيغة دولية (9665XXXXXXXX) أو null إن لم يكن رقم جوال صالحاً.</summary>
    public static string? WhatsAppNumber(string? phone)
    {
        // Keeps only digit characters and converts each, in any script, to its ASCII digit through
        // its numeric value.
        var d = new string((phone ?? "").Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c))).ToArray());
        // First strips an international 00, then the 966 country code, then a leading 0. So 00966,
        // 966 or 0 followed by a nine-digit number starting with 5 all reduce to those nine
        // digits.
        if (d.StartsWith("00")) d = d[2..];
        if (d.StartsWith("966")) d = d[3..];
        if (d.StartsWith('0')) d = d[1..];
        // Anything other than nine digits beginning with 5 returns null, which leaves the link
        // without a number.
        return d.Length == 9 && d[0] == '5' ? "966" + d : null;
    }

    /// <summary>رابط wa.me بالنص؛ بلا رقم صالح يفتح واتساب لاختيار المحادثة.</summary>
    public static string WhatsAppUrl(string? phone, string text)
        => $"https://wa.me/{WhatsAppNumber(phone)}?text={Uri.EscapeDataString(text)}";

    /// <summary>مسودة بريد MIME (X-Unsent) بنص UTF-8 ومرفق واحد.</summary>
    public static byte[] EmlDraft(string? to, string subject, string body, string attachmentName, byte[] attachment, string attachmentType)
    {
        // Line-broken base64 keeps the body and attachment lines short enough for mail transport.
        static string B64(byte[] b) => Convert.ToBase64String(b, Base64FormattingOptions.InsertLineBreaks);
        // A MIME encoded-word carries a non-ASCII subject and file name through ASCII headers.
        static string Word(string s) => "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        // A fresh GUID makes the boundary unlikely to appear inside the content.
        var boundary = "=_Ralrotix_" + Guid.NewGuid().ToString("N");
        var sb = new StringBuilder();
        // Without a recipient the To header is left out.
        if (!string.IsNullOrWhiteSpace(to)) sb.Append($"To: {to}\r\n");
        sb.Append($"Subject: {Word(subject)}\r\nX-Unsent: 1\r\nMIME-Version: 1.0\r\n")
          .Append($"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n\r\n")
          .Append($"--{boundary}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n")
          .Append(B64(Encoding.UTF8.GetBytes(body.Replace("\r\n", "\n").Replace("\n", "\r\n")))).Append("\r\n")
          .Append($"--{boundary}\r\nContent-Type: {attachmentType}; name=\"{Word(attachmentName)}\"\r\n")
          .Append($"Content-Disposition: attachment; filename=\"{Word(attachmentName)}\"\r\nContent-Transfer-Encoding: base64\r\n\r\n")
          .Append(B64(attachment)).Append($"\r\n--{boundary}--\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
