/*
 * Builds a PDF 1.4 file in memory where each page shows one JPEG, embedded unchanged and stretched
 * over the whole page. Write validates the pages, writes the catalog, page tree and info
 * dictionary as objects 1 to 3, then writes three objects per page, recording each object's byte
 * offset as it goes. Those offsets become the cross-reference table. PageObjectNumber keeps the
 * numbering of the Kids list and of the page loop in step.
 */
using System.Globalization;
using System.Text;

namespace Ralrotix.Infrastructure.Pdf;

/// <summary>كاتب PDF يضمّن صور JPEG كما هي بفلتر DCT — بلا مكتبة ورسم.</summary>
public static class ImagePdfWriter
{
    public static byte[] Write(IReadOnlyList<PdfImagePage> pages, string? title = null, string? author = null)
    {
        if (pages.Count == 0) throw new ArgumentException("لا توجد صفحات.", nameof(pages));
        foreach (var p in pages)
        {
            // Only the JPEG start-of-image marker FF D8 is checked, and the length test keeps both
            // index reads in range.
            if (p.Jpeg.Length < 4 || p.Jpeg[0] != 0xFF || p.Jpeg[1] != 0xD8)
                throw new ArgumentException("الصورة ليست JPEG.", nameof(pages));
            if (p.PixelWidth <= 0 || p.PixelHeight <= 0 || p.WidthPt <= 0 || p.HeightPt <= 0)
                throw new ArgumentException("أبعاد غير صالحة.", nameof(pages));
        }
        var inv = CultureInfo.InvariantCulture;
        var offsets = new List<long>();
        using var ms = new MemoryStream();
        void Ascii(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        // Pads the offset list so that slot n-1 exists, then stores the current stream position as
        // object n's byte offset for the xref table.
        void BeginObj(int n) { while (offsets.Count < n) offsets.Add(0); offsets[n - 1] = ms.Position; Ascii($"{n} 0 obj\n"); }

        int count = pages.Count;
        Ascii("%PDF-1.4\n");
        ms.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]); // تعليق ثنائي
        BeginObj(1); Ascii("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        BeginObj(2);
        var kids = string.Join(" ", Enumerable.Range(0, count).Select(i => $"{PageObjectNumber(i)} 0 R"));
        Ascii($"<< /Type /Pages /Kids [{kids}] /Count {count} >>\nendobj\n");
        BeginObj(3);
        Ascii("<< /Producer " + Text("Ralrotix Accounting") + " /Creator " + Text("Ralrotix Accounting")
            + (title == null ? "" : " /Title " + Text(title))
            + (author == null ? "" : " /Author " + Text(author))
            + " /CreationDate (D:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", inv) + "Z) >>\nendobj\n");

        for (int i = 0; i < count; i++)
        {
            var page = pages[i];
            var w = page.WidthPt.ToString("0.###", inv);
            var h = page.HeightPt.ToString("0.###", inv);
            // Each page takes three consecutive object numbers, so page 0 uses 4, 5 and 6, and
            // page 1 uses 7, 8 and 9.
            int po = PageObjectNumber(i), co = po + 1, io = po + 2;
            BeginObj(po);
            Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] "
                + $"/Resources << /XObject << /Im0 {io} 0 R >> /ProcSet [/PDF /ImageC] >> /Contents {co} 0 R >>\nendobj\n");
            // Scales the image's unit square to the full page size, while q and Q save and restore
            // the graphics state around the drawing.
            var content = Encoding.ASCII.GetBytes($"q\n{w} 0 0 {h} 0 0 cm\n/Im0 Do\nQ\n");
            BeginObj(co);
            Ascii($"<< /Length {content.Length} >>\nstream\n");
            ms.Write(content);
            Ascii("\nendstream\nendobj\n");
            BeginObj(io);
            Ascii($"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} /Height {page.PixelHeight} "
                + $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {page.Jpeg.Length} >>\nstream\n");
            ms.Write(page.Jpeg);
            Ascii("\nendstream\nendobj\n");
        }

        long xref = ms.Position;
        // Entry 0 is the free-list head, so the table and /Size count one more than the objects,
        // and D10 pads each offset to a fixed ten digits.
        Ascii($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Ascii(o.ToString("D10", inv) + " 00000 n \n");
        Ascii($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 3 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    private static string Text(string s)
    {
        var sb = new StringBuilder("<FEFF");
        // Encodes the string as UTF-16 big-endian hex after a FEFF byte-order mark, so "A" becomes
        // <FEFF0041>.
        foreach (var b in Encoding.BigEndianUnicode.GetBytes(s)) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        return sb.Append('>').ToString();
    }

    internal static int PageObjectNumber(int i) => 4 + i * 3;
}
