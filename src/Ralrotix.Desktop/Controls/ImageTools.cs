/*
 * Produces a size-limited thumbnail for storage. It first scales the image down to fit maxSide and
 * tries PNG. If that is over maxBytes, it flattens the image onto white and re-encodes it as JPEG
 * at falling quality until it fits or reaches the floor.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralrotix.Desktop.Controls;

/// <summary>تصغير صورة مختارة قبل حفظها في القاعدة (PNG، أو JPEG على خلفية بيضاء إن كبر الحجم).</summary>
public static class ImageTools
{
    public static byte[] LoadThumbnail(string path, int maxSide = 400, int maxBytes = 150 * 1024)
    {
        // OnLoad reads the whole file during Create. IgnoreColorProfile skips embedded colour
        // profiles.
        var frame = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        // The scale never exceeds 1, so small images are not enlarged. For example, 1600×900 with
        // maxSide 400 gives 0.25, or 400×225.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(frame.PixelWidth, frame.PixelHeight));
        BitmapSource image = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        var png = Encode(new PngBitmapEncoder(), image);
        if (png.Length <= maxBytes) return png;

        // JPEG has no alpha channel, so the image is drawn over white first. Transparent areas
        // become white instead of being encoded unpredictably.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var rect = new Rect(0, 0, image.PixelWidth, image.PixelHeight);
            dc.DrawRectangle(Brushes.White, null, rect);
            dc.DrawImage(image, rect);
        }
        // The render target is at 96 DPI with the image's pixel size, so the flattened copy has
        // the same pixel size.
        var flat = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        flat.Render(visual);
        // Quality steps 90, 80, … down to 30. At 30 the result is returned even if it still
        // exceeds maxBytes.
        for (var quality = 90; ; quality -= 10)
        {
            var jpg = Encode(new JpegBitmapEncoder { QualityLevel = quality }, flat);
            if (jpg.Length <= maxBytes || quality <= 30) return jpg;
        }
    }

    /// <summary>
    /// Each call gets a fresh encoder with one frame and returns the encoded bytes.
    /// </summary>
    private static byte[] Encode(BitmapEncoder encoder, BitmapSource image)
    {
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
