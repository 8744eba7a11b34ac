namespace Ralrotix.Application.Common;

/// <summary>
/// The symbology a barcode is printed in.
/// </summary>
public enum BarcodeFormat
{
    /// <summary>EAN-13: 13 digits including the check digit.</summary>
    Ean13 = 1,

    /// <summary>Code 128.</summary>
    Code128 = 2,
}
