/*
 * Validates a client's requested document lines and turns each into a DocumentLineInput carrying
 * pricing, tax and unit-conversion data. BuildAsync loads the referenced products and the tenant's
 * tax codes once. It loads packagings and units only when some line names a packaging or unit.
 * Lines are checked in order, and the first failure throws a ValidationException whose message
 * cites the 1-based line number, so no partial list is returned. The product dictionary is
 * returned with the built lines for the caller's further use.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Application.Operations;

/// <summary>بناء بنود المستند من طلب العميل: تحقق، تسعير، ضريبة، ووحدات التعبئة.</summary>
internal static class DocumentLines
{
    public static async Task<(List<DocumentLineInput> Built, Dictionary<Guid, Product> Products)> BuildAsync(
        IReadOnlyList<DocumentLineRequest> lines, ICatalogRepository catalog,
        ITaxCodeRepository taxCodes, Guid tenantId, DateOnly date, CancellationToken ct,
        bool sellingPrices = true)
    {
        if (lines.Count == 0)
        {
            throw new ValidationException("document.no_lines", "أضف صنفاً واحداً على الأقل.");
        }

        // Duplicate product ids are collapsed so each product is fetched once; a product repeated
        // on several lines still becomes separate built lines.
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = (await catalog.GetProductsAsync(tenantId, ids, ct)).ToDictionary(p => p.Id);
        var taxes = (await taxCodes.ListAsync(tenantId, ct)).ToDictionary(t => t.Id);
        // With no packaging or unit on any line, both lookups stay empty, so the packaging and
        // explicit-unit branches below are not reached.
        var needsUnits = lines.Any(l => l.PackagingId is not null || l.Unit is not null);
        var packagings = needsUnits
            ? (await catalog.ListPackagingsAsync(tenantId, ids, ct)).ToList()
            : new List<ProductPackaging>();
        var units = needsUnits
            ? (await catalog.ListUnitsAsync(tenantId, ct)).ToDictionary(u => u.Id)
            : new Dictionary<Guid, Unit>();

        var built = new List<DocumentLineInput>();
        foreach (var (l, i) in lines.Select((l, i) => (l, i + 1)))
        {
            if (!products.TryGetValue(l.ProductId, out var p))
            {
                throw new ValidationException("document.product_not_found", $"السطر {i}: الصنف غير موجود.");
            }

            if (!p.IsActive)
            {
                throw new ValidationException(
                    "document.product_inactive", $"السطر {i}: الصنف «{p.NameAr}» موقوف.");
            }

            // The product's tax code must exist for the tenant and be effective on the document
            // date; both failures share one error code.
            if (!taxes.TryGetValue(p.TaxCodeId, out var tax) || !tax.IsEffectiveOn(date))
            {
                throw new ValidationException(
                    "document.tax_code", $"السطر {i}: رمز ضريبة الصنف «{p.NameAr}» غير سارٍ في تاريخ المستند.");
            }

            if (l.Quantity <= 0)
            {
                throw new ValidationException("document.qty", $"السطر {i}: الكمية يجب أن تكون أكبر من صفر.");
            }

            if (l.UnitPrice < 0 || l.LineDiscount < 0)
            {
                throw new ValidationException("document.negative", $"السطر {i}: لا تُقبل قيم سالبة.");
            }

            // تحويل الكمية إلى وحدة الأساس: وحدة التعبئة المحددة، أو وحدة السطر
            // الصريحة؛ وإلا الوحدة الأساس (الكمية كما هي).
            string? unitCode = null;
            decimal factor = 1m;
            var description = string.IsNullOrWhiteSpace(l.Description) ? p.NameAr : l.Description.Trim();
            if (l.PackagingId is { } pkgId)
            {
                var pkg = packagings.FirstOrDefault(x => x.Id == pkgId && x.ProductId == p.Id);
                if (pkg is null)
                {
                    throw new ValidationException(
                        "document.packaging", $"السطر {i}: وحدة التعبئة غير معرّفة للصنف «{p.NameAr}».");
                }

                if (!pkg.IsActive)
                {
                    throw new ValidationException("document.packaging_inactive", $"السطر {i}: وحدة التعبئة موقوفة.");
                }

                // If the packaging's unit is not found, unitCode stays null and the generated
                // description falls back to that null code.
                var pkgUnit = units.GetValueOrDefault(pkg.UnitId);
                unitCode = pkgUnit?.Code;
                factor = pkg.Factor;
                if (string.IsNullOrWhiteSpace(l.Description))
                {
                    // The factor prints with up to four decimals and no trailing zeros, so 12
                    // shows as "12" and 2.5 as "2.5".
                    description = $"{p.NameAr} — {pkgUnit?.NameAr ?? unitCode} ({pkg.Factor:0.####})";
                }
            }
            else if (l.Unit is { Factor: var f } u && f != 1m)
            {
                var isDefined = packagings.Any(x => x.ProductId == p.Id && x.Factor == f
                    && units.TryGetValue(x.UnitId, out var uu) && uu.Code == u.Code);
                if (!isDefined)
                {
                    throw new ValidationException("document.unit", $"السطر {i}: وحدة السطر غير معرّفة للصنف «{p.NameAr}».");
                }

                unitCode = u.Code;
                factor = f;
            }

            // Runs after both branches, so any non-1 factor from a packaging or an explicit unit
            // is rejected for a non-stock item.
            if (factor != 1m && !p.IsStock)
            {
                throw new ValidationException("document.unit_service", $"السطر {i}: وحدات التعبئة للأصناف المخزنية فقط.");
            }

            // The price-includes-tax flag is kept only when sellingPrices is true; otherwise every
            // line is treated as tax-exclusive.
            built.Add(new DocumentLineInput(
                p.Id, p.Code, description, p.IsStock, l.Quantity,
                l.UnitPrice, l.LineDiscount, tax.Id, tax.Category, tax.RatePercent,
                sellingPrices && p.PriceIncludesTax, unitCode, factor));
        }

        return (built, products);
    }
}
