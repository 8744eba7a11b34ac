/*
 * Tenant-scoped reads and staging for products, barcodes, units, categories, images and
 * packagings. List methods read without tracking for display, while single-entity getters return
 * tracked entities so edits are saved with the context; Add and Remove only stage changes.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
{
    public async Task<IReadOnlyList<Product>> ListProductsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.Products.AsNoTracking().Include(p => p.Barcodes)
            .Where(p => p.TenantId == tenantId).ToListAsync(ct);

    /// <summary>
    /// Tracked with barcodes loaded, so barcode edits on the returned product are saved with the
    /// context.
    /// </summary>
    public Task<Product?> GetProductAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.Products.Include(p => p.Barcodes)
            .FirstOrDefaultAsync(p => p.TenantId == tenantId && p.Id == id, ct);

    /// <summary>
    /// Matches ids with an IN-style filter; ids outside the tenant are dropped silently, and an
    /// empty collection yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Product>> GetProductsAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
        => await _db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenantId && ids.Contains(p.Id)).ToListAsync(ct);

    /// <summary>
    /// With exceptId null every product is compared; with an id, that product is skipped, so saving
    /// a product under its own unchanged code does not count as a clash.
    /// </summary>
    public Task<bool> ProductCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default)
        => _db.Products.AnyAsync(p => p.TenantId == tenantId && p.Code == code && p.Id != exceptId, ct);

    /// <summary>
    /// The cast makes a missing barcode return null rather than an all-zero Guid.
    /// </summary>
    public Task<Guid?> FindProductIdByBarcodeAsync(Guid tenantId, string barcode, CancellationToken ct = default)
        => _db.ProductBarcodes.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.Barcode == barcode)
            .Select(b => (Guid?)b.ProductId)
            .FirstOrDefaultAsync(ct);

    public async Task<IReadOnlyList<Unit>> ListUnitsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.Units.AsNoTracking().Where(u => u.TenantId == tenantId).OrderBy(u => u.Code).ToListAsync(ct);

    public async Task<IReadOnlyList<ProductCategory>> ListCategoriesAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.ProductCategories.AsNoTracking().Where(c => c.TenantId == tenantId).ToListAsync(ct);

    public void Add(Product product) => _db.Products.Add(product);
    public Task<ProductImage?> GetProductImageAsync(Guid tenantId, Guid productId, CancellationToken ct = default)
        => _db.ProductImages.FirstOrDefaultAsync(i => i.TenantId == tenantId && i.ProductId == productId, ct);

    /// <summary>
    /// One entry per image row, so a product with several images appears several times.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListProductIdsWithImageAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.ProductImages.AsNoTracking()
            .Where(i => i.TenantId == tenantId)
            .Select(i => i.ProductId)
            .ToListAsync(ct);

    public void Add(ProductImage image) => _db.ProductImages.Add(image);
    public void Remove(ProductImage image) => _db.ProductImages.Remove(image);
    public void Add(Unit unit) => _db.Units.Add(unit);
    public void Add(ProductCategory category) => _db.ProductCategories.Add(category);

    /// <summary>
    /// A null productIds returns every packaging for the tenant; an empty collection returns none.
    /// </summary>
    public async Task<IReadOnlyList<ProductPackaging>> ListPackagingsAsync(Guid tenantId, IReadOnlyCollection<Guid>? productIds, CancellationToken ct = default)
        => await _db.ProductPackagings.AsNoTracking()
            .Where(x => x.TenantId == tenantId && (productIds == null || productIds.Contains(x.ProductId)))
            .ToListAsync(ct);
}
