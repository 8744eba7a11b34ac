/*
 * Stores a product image as raw bytes, with the content type decided by inspecting those bytes.
 * Creation and Replace share Apply, which requires a non-empty payload of at most 524,288 bytes
 * and accepts only content that Sniff recognises. Replace also bumps the version; the constructor
 * does not.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Catalog;

/// <summary>صورة المنتج — حتى ‎512 ك.ب؛ JPEG/PNG.
/// فحص النوع من البايتات لا من الامتداد.</summary>
public sealed class ProductImage : TenantEntity
{
    public const int MaxBytes = 512 * 1024;

    public Guid ProductId { get; private set; }
    public byte[] Content { get; private set; } = [];
    public string ContentType { get; private set; } = "image/jpeg";
    public DateTimeOffset UpdatedAt { get; private set; }

    private ProductImage() { }

    public ProductImage(Guid tenantId, Guid productId, byte[] content, DateTimeOffset now)
        : base(tenantId)
    {
        ProductId = productId;
        Apply(content, now);
    }

    public void Replace(byte[] content, DateTimeOffset now)
    {
        Apply(content, now);
        Touch();
    }

    private void Apply(byte[] content, DateTimeOffset now)
    {
        if (content.Length == 0) throw new DomainException("product.image.empty", "الصورة فارغة.");
        if (content.Length > MaxBytes)
            throw new DomainException("product.image.size", "حجم الصورة أكبر من 512 كيلوبايت.");
        // The content type comes from Sniff, never from the caller, so a PNG uploaded under a .jpg
        // name is stored as image/png.
        ContentType = Sniff(content) ?? throw new DomainException("product.image.type", "الصورة يجب أن تكون JPEG أو PNG.");
        Content = content;
        UpdatedAt = now;
    }

    /// <summary>يتحقق من توقيع الملف الفعلي. null تعني غير مسموح.</summary>
    public static string? Sniff(byte[] b)
    {
        // Compares the leading JPEG signature bytes. A PNG is recognised by the first four bytes
        // of its signature.
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        return null;
    }
}
