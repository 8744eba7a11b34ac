/*
 * Turns invoice line inputs and an optional document discount into per-line amounts, per-rate tax
 * subtotals and document totals. Inputs are validated first. Each line then gets its net after the
 * line discount, with tax split out of tax-inclusive prices. The document discount is spread over
 * the lines in proportion to their net, each line's tax is computed, and the lines are grouped by
 * category and rate. Any broken rule throws DomainException before a result is built.
 */
namespace Ralrotix.Domain.Tax;

using Ralrotix.Domain.Common;

/// <summary>حاسبة سطور الفواتير ومستنداتها — مصدر الحقيقة الوحيد للضريبة.</summary>
public static class InvoiceTaxCalculator
{
    public static InvoiceTotals Calculate(IReadOnlyList<InvoiceLineInput> inputs, decimal documentDiscount = 0)
    {
        if (inputs.Count == 0)
            throw new DomainException("invoice.no_lines", "المستند يجب أن يحتوي على سطر واحد على الأقل.");
        if (documentDiscount < 0)
            throw new DomainException("invoice.discount_negative", "الخصم لا يكون سالباً.");
        documentDiscount = MoneyMath.Round(documentDiscount);
        // Line references must be unique because the subtotal step looks up each result's input by
        // LineRef.
        if (inputs.Select(i => i.LineRef).Distinct().Count() != inputs.Count)
            throw new DomainException("invoice.duplicate_line_ref", "مراجع الأسطر يجب أن تكون فريدة.");

        // المرحلة 1: صافي كل سطر بعد خصمه، ومبلغه الشامل للضريبة إن كانت أسعاره شاملة.
        var stage = new List<(InvoiceLineInput In, decimal Gross, decimal Discount, decimal Net, decimal Inclusive)>();
        foreach (var l in inputs)
        {
            if (l.Quantity <= 0)
                throw new DomainException("invoice.qty", $"الكمية في السطر {l.LineRef} يجب أن تكون أكبر من صفر.");
            if (l.UnitPrice < 0 || l.LineDiscount < 0)
                throw new DomainException("invoice.negative", $"لا تُقبل قيم سالبة في السطر {l.LineRef}.");
            // Standard lines need a positive rate; every other category needs a rate of exactly
            // zero.
            if ((l.Category == TaxCategory.Standard) ? l.TaxRatePercent <= 0 : l.TaxRatePercent != 0)
                throw new DomainException("invoice.rate_category", $"نسبة الضريبة لا تتوافق مع الفئة في السطر {l.LineRef}.");

            var gross = MoneyMath.Round(l.Quantity * l.UnitPrice);
            var discount = MoneyMath.Round(l.LineDiscount);
            if (discount > gross)
                throw new DomainException("invoice.discount_exceeds", $"خصم السطر {l.LineRef} يتجاوز قيمته.");

            if (!l.PriceIncludesTax)
            {
                stage.Add((l, gross, discount, gross - discount, 0m));
                continue;
            }
            // الأسعار شاملة الضريبة: نفصل الضريبة ونحسب الخصم على الأساس الصافي.
            var factor = 100m / (100m + l.TaxRatePercent);
            var afterLine = gross - discount;
            var net = MoneyMath.Round(afterLine * factor);
            var factoredGross = MoneyMath.Round(gross * factor);
            stage.Add((l, factoredGross, factoredGross - net, net, afterLine));
        }

        var totalNet = stage.Sum(s => s.Net);
        // This check also guarantees that totalNet is positive whenever the share division below
        // runs.
        if (documentDiscount > totalNet)
            throw new DomainException("invoice.doc_discount_exceeds", "خصم المستند يتجاوز صافي قيمة الأسطر.");

        // المرحلة 2: توزيع خصم المستند على صافي الأسطر (يُطرح قبل احتساب الضريبة).
        var docShare = new decimal[stage.Count];
        if (documentDiscount > 0)
        {
            for (var i = 0; i < stage.Count; i++)
                docShare[i] = MoneyMath.Round(documentDiscount * stage[i].Net / totalNet);
            var drift = documentDiscount - docShare.Sum();
            // The rounding leftover goes to the line with the largest net, and MaxBy picks the
            // first line on ties. For example, if 10.00 over three equal nets rounds to 3.33 each,
            // the 0.01 left over is added to the first line.
            var target = Enumerable.Range(0, stage.Count).MaxBy(i => stage[i].Net);
            docShare[target] += drift;
        }

        var results = new List<InvoiceLineResult>(stage.Count);
        for (var i = 0; i < stage.Count; i++)
        {
            var s = stage[i];
            var newNet = s.Net - docShare[i];
            // A tax-inclusive line whose document share is zero takes its tax as the difference,
            // so 115 − 100.00 = 15 and net plus tax equals the original inclusive amount. Every
            // other line rounds net × rate.
            var tax = s.In.PriceIncludesTax && docShare[i] == 0
                ? s.Inclusive - newNet   // باقي الفصل: الضريبة بالفرق لضمان ترابط التفصيل
                : MoneyMath.Round(newNet * s.In.TaxRatePercent / 100m);
            results.Add(new InvoiceLineResult(
                s.In.LineRef, s.In.Quantity, s.In.UnitPrice, s.Gross, s.Discount, docShare[i],
                newNet, s.In.Category, s.In.TaxRatePercent, tax, newNet + tax));
        }

        // التفصيل: الضريبة تُحتسب من مجموع الصافي، إلا إذا كانت كل الأسطر شاملة الضريبة
        // دون خصم مستند وبقي مجموع ضرائبها ضمن هامش التقريب (سطر/منزلتان) فيُعتمد مجموعها.
        var subtotals = results
            .GroupBy(l => (l.Category, l.TaxRatePercent))
            .Select(g =>
            {
                // Each group is one category and rate pair. The finished subtotals are sorted by
                // category enum order, then by higher rate first.
                var net = g.Sum(x => x.NetAmount);
                var taxSum = g.Sum(x => x.TaxAmount);
                var calc = MoneyMath.Round(net * g.Key.TaxRatePercent / 100m);
                // The summed line tax is kept only when every line in the group is tax-inclusive,
                // there is no document discount, and the sum differs from the recomputed tax by at
                // most 0.01 per line. Otherwise the tax is recomputed from the group net.
                var includesCase = g.All(x => inputs.First(i => i.LineRef == x.LineRef).PriceIncludesTax)
                                   && documentDiscount == 0
                                   && Math.Abs(taxSum - calc) <= 0.01m * g.Count();
                return new TaxSubtotal(g.Key.Category, g.Key.TaxRatePercent, net, includesCase ? taxSum : calc);
            })
            .OrderBy(t => t.Category).ThenByDescending(t => t.RatePercent)
            .ToList();

        var totalNetFinal = results.Sum(l => l.NetAmount);
        // Total tax comes from the subtotals, not from the line taxes, so it can differ from the
        // sum of line TaxAmount by each group's rounding.
        var taxTotal = subtotals.Sum(t => t.TaxAmount);
        return new InvoiceTotals(results, subtotals,
            TotalGross: results.Sum(l => l.GrossAmount),
            TotalLineDiscount: results.Sum(l => l.LineDiscount),
            DocumentDiscount: documentDiscount,
            TotalNet: totalNetFinal,
            TotalTax: taxTotal,
            GrandTotal: totalNetFinal + taxTotal);
    }
}
