namespace Ralrotix.Infrastructure.Qr;

/// <summary>تصحيح الخطأ في رمز QR.</summary>
public enum QrErrorCorrection { Low, Medium, Quartile, High }
