namespace Ralrotix.Infrastructure.Pdf;

/// <summary>صفحة PDF واحدة: صورة JPEG بأبعادها بالبكسل وحجم الصفحة بالنقاط.</summary>
public sealed record PdfImagePage(byte[] Jpeg, int PixelWidth, int PixelHeight, double WidthPt, double HeightPt);
