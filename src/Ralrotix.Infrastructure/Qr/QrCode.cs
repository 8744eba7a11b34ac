/*
 * Wraps a QR module matrix produced by QRCoder and exposes it without its quiet-zone border,
 * mapping this library-neutral error-correction enum to QRCoder levels.
 */
namespace Ralrotix.Infrastructure.Qr;

/// <summary>تصحيح الخطأ في رمز QR.</summary>
public enum QrErrorCorrection { Low, Medium, Quartile, High }

/// <summary>مصفوفة وحدات رمز QR (بلا هامش)؛ الترميز عبر QRCoder.</summary>
public sealed class QrCode
{
    private const int Quiet = 4; // هامش QRCoder المضمّن في ModuleMatrix
    private readonly List<System.Collections.BitArray> _m;

    private QrCode(List<System.Collections.BitArray> m) => _m = m;

    /// <summary>
    /// The matrix carries Quiet modules on each side, so a 29-row matrix gives a Size of 21.
    /// </summary>
    public int Size => _m.Count - 2 * Quiet;

    /// <summary>
    /// x selects the column and y the row, and both are shifted past the border.
    /// </summary>
    public bool this[int x, int y] => _m[y + Quiet][x + Quiet];

    public static QrCode EncodeText(string text, QrErrorCorrection ecc)
    {
        // Medium and any other value fall through to level M.
        var level = ecc switch
        {
            QrErrorCorrection.Low => QRCoder.QRCodeGenerator.ECCLevel.L,
            QrErrorCorrection.Quartile => QRCoder.QRCodeGenerator.ECCLevel.Q,
            QrErrorCorrection.High => QRCoder.QRCodeGenerator.ECCLevel.H,
            _ => QRCoder.QRCodeGenerator.ECCLevel.M,
        };
        using var data = QRCoder.QRCodeGenerator.GenerateQrCode(text, level);
        return new QrCode(data.ModuleMatrix);
    }
}
