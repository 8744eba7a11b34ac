/*
 * Turns business documents into double-entry lines keyed by AccountRole rather than by account
 * code. The documents covered are sales and purchase invoices, returns, debit notes, stock
 * adjustments and counts, cost of sales, waste, shift cash differences and customer receipts. Each
 * public builder assembles a debit/credit list and passes it to Finalize, which drops all-zero
 * lines, rejects negative amounts and requires debits to equal credits exactly. Sales-side
 * builders map a settlement to its tender role through SettlementRole, where Mixed throws. The
 * purchase builders use inline switches in which Credit and Mixed both fall to AccountsPayable.
 * Counterparty ids are set only on receivable or payable lines.
 */
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Accounting.Posting;

/// <summary>
/// How a document is settled; each builder turns it into the role that takes the tender side of the
/// entry.
/// </summary>
public enum SettlementType
{
    Cash = 1,
    Credit = 2,
    Bank = 3,
    Card = 4,
    Mixed = 5
}

public static class PostingRules
{
    /// <summary>
    /// Sales-side tender mapping: Card shares Bank with bank transfers, Credit goes to
    /// AccountsReceivable, and Mixed is rejected with code settlement.mixed because one role cannot
    /// hold a split; undefined values throw ArgumentOutOfRangeException.
    /// </summary>
    private static AccountRole SettlementRole(SettlementType s) => s switch
    {
        SettlementType.Cash => AccountRole.Cash,
        SettlementType.Bank => AccountRole.Bank,
        SettlementType.Card => AccountRole.Bank,
        SettlementType.Credit => AccountRole.AccountsReceivable,
        SettlementType.Mixed => throw new DomainException("settlement.mixed", "الدفع المختلط متاح لفاتورة نقطة البيع فقط. اختر طريقة واحدة (نقدي / شبكة / تحويل)."),
        _ => throw new ArgumentOutOfRangeException(nameof(s))
    };

    /// <summary>
    /// Posts Dr tender GrandTotal and Dr SalesDiscounts TotalDiscount against Cr revenue TotalGross
    /// and Cr OutputVat TotalTax. It balances only when GrandTotal = TotalGross − TotalDiscount +
    /// TotalTax, e.g. 100 − 10 + 13.5 = 103.5; otherwise Finalize throws posting.unbalanced. No
    /// customer id is attached even for Credit.
    /// </summary>
    public static IReadOnlyList<PostingLine> SalesInvoice(InvoiceTotals totals, SettlementType settlement, string documentNumber, AccountRole revenueRole = AccountRole.SalesRevenue)
    {
        var lines = new List<PostingLine>
        {
            new(SettlementRole(settlement), totals.GrandTotal, 0m, "فاتورة مبيعات " + documentNumber),
            new(AccountRole.SalesDiscounts, totals.TotalDiscount, 0m, "خصم فاتورة " + documentNumber),
            new(revenueRole, 0m, totals.TotalGross, "إيراد فاتورة " + documentNumber),
            new(AccountRole.OutputVat, 0m, totals.TotalTax, "ضريبة مخرجات فاتورة " + documentNumber)
        };
        return Finalize(lines);
    }

    public static IReadOnlyList<PostingLine> SalesInvoice(
        InvoiceTotals totals,
        IReadOnlyDictionary<AccountRole, decimal> grossByRevenueRole,
        SettlementType settlement,
        string documentNumber,
        Guid? customerId,
        decimal mixedCardAmount = 0m)
    {
        // The split must add up exactly to TotalGross, with no tolerance, so callers must round
        // each share so the parts match, e.g. 60 + 40 for a gross of 100.
        if (grossByRevenueRole.Values.Sum() != totals.TotalGross)
            throw new DomainException("posting.revenue_split", "توزيع الإيراد لا يطابق إجمالي الفاتورة.");

        var lines = new List<PostingLine>();
        // Mixed skips SettlementRole, which would throw, and splits the tender into a Cash line
        // and a Bank line.
        if (settlement == SettlementType.Mixed)
        {
            var card = MoneyMath.Round(mixedCardAmount);
            // The card part is rounded first and must leave a positive cash remainder: with
            // GrandTotal 115 and card 40, cash is 75, while a card amount of 0 or 115 is rejected.
            if (card <= 0 || card >= totals.GrandTotal)
                throw new DomainException("settlement.mixed_split", "مبلغ الشبكة في الدفع المختلط يجب أن يكون أكبر من صفر وأقل من الإجمالي.");
            lines.Add(new PostingLine(AccountRole.Cash, totals.GrandTotal - card, 0m, "فاتورة مبيعات " + documentNumber + " (نقد)"));
            lines.Add(new PostingLine(AccountRole.Bank, card, 0m, "فاتورة مبيعات " + documentNumber + " (شبكة)"));
        }
        else
        {
            // The customer id goes only on the receivable line for Credit; Cash, Bank and Card
            // lines carry none.
            lines.Add(new PostingLine(SettlementRole(settlement), totals.GrandTotal, 0m, "فاتورة مبيعات " + documentNumber,
                settlement == SettlementType.Credit ? customerId : null));
        }
        lines.Add(new PostingLine(AccountRole.SalesDiscounts, totals.TotalDiscount, 0m, "خصم فاتورة " + documentNumber));
        // Zero shares are skipped here; a negative share is kept and makes Finalize throw
        // posting.negative.
        lines.AddRange(grossByRevenueRole
            .Where(kv => kv.Value != 0m)
            .Select(kv => new PostingLine(kv.Key, 0m, kv.Value, "إيراد فاتورة " + documentNumber)));
        lines.Add(new PostingLine(AccountRole.OutputVat, 0m, totals.TotalTax, "ضريبة مخرجات فاتورة " + documentNumber));
        return Finalize(lines);
    }

    /// <summary>
    /// Posts Dr Inventory TotalNet and Dr InputVat TotalTax against Cr tender GrandTotal, so
    /// GrandTotal must equal TotalNet + TotalTax. Credit and Mixed both fall to AccountsPayable,
    /// and supplierId is attached only in that case.
    /// </summary>
    public static IReadOnlyList<PostingLine> PurchaseInvoice(InvoiceTotals totals, SettlementType settlement, string documentNumber, Guid supplierId)
    {
        var tenderRole = settlement switch
        {
            SettlementType.Cash => AccountRole.Cash,
            SettlementType.Bank or SettlementType.Card => AccountRole.Bank,
            _ => AccountRole.AccountsPayable
        };

        var lines = new List<PostingLine>(3)
        {
            new(AccountRole.Inventory, totals.TotalNet, 0m, "مشتريات " + documentNumber),
            new(AccountRole.InputVat, totals.TotalTax, 0m, "ضريبة مدخلات " + documentNumber),
            new(tenderRole, 0m, totals.GrandTotal, "فاتورة مشتريات " + documentNumber, tenderRole == AccountRole.AccountsPayable ? supplierId : null)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// The value is rounded once and used on both sides, so the pair always balances. A zero value
    /// yields an empty list, and a negative value throws posting.negative, so the direction can
    /// come only from increase.
    /// </summary>
    public static IReadOnlyList<PostingLine> InventoryAdjustment(decimal value, bool increase, string reference)
    {
        var v = MoneyMath.Round(value);
        var lines = increase
            ? new List<PostingLine>(2) { new(AccountRole.Inventory, v, 0m, "تسوية مخزون (زيادة) " + reference), new(AccountRole.InventoryAdjustment, 0m, v, "تسوية مخزون (زيادة) " + reference) }
            : new List<PostingLine>(2) { new(AccountRole.InventoryAdjustment, v, 0m, "تسوية مخزون (نقص) " + reference), new(AccountRole.Inventory, 0m, v, "تسوية مخزون (نقص) " + reference) };
        return Finalize(lines);
    }

    /// <summary>
    /// Gain and loss are posted as two separate pairs rather than netted, so gain 5 with loss 3
    /// gives four lines; a zero side drops out in Finalize.
    /// </summary>
    public static IReadOnlyList<PostingLine> StockCount(decimal gain, decimal loss, string documentNumber)
    {
        var lines = new List<PostingLine>(4)
        {
            new(AccountRole.Inventory, MoneyMath.Round(gain), 0m, "زيادة جرد " + documentNumber),
            new(AccountRole.InventoryAdjustment, 0m, MoneyMath.Round(gain), "زيادة جرد " + documentNumber),
            new(AccountRole.InventoryAdjustment, MoneyMath.Round(loss), 0m, "عجز جرد " + documentNumber),
            new(AccountRole.Inventory, 0m, MoneyMath.Round(loss), "عجز جرد " + documentNumber)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// Posts Dr SalesReturns TotalNet and Dr OutputVat TotalTax against Cr tender GrandTotal, and
    /// balances only when GrandTotal = TotalNet + TotalTax. Mixed throws, and no customer id is
    /// set.
    /// </summary>
    public static IReadOnlyList<PostingLine> SalesReturn(InvoiceTotals totals, SettlementType settlement, string documentNumber)
    {
        var lines = new List<PostingLine>
        {
            new(AccountRole.SalesReturns, totals.TotalNet, 0m, "مرتجع مبيعات " + documentNumber),
            new(AccountRole.OutputVat, totals.TotalTax, 0m, "عكس ضريبة مخرجات " + documentNumber),
            new(SettlementRole(settlement), 0m, totals.GrandTotal, "مرتجع مبيعات " + documentNumber)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// The tender credit is the sum of the already rounded net and tax, so rounding cannot
    /// unbalance the entry. customerId is attached only for a Credit refund.
    /// </summary>
    public static IReadOnlyList<PostingLine> SalesReturnNote(decimal net, decimal tax, SettlementType refund, string documentNumber, Guid? customerId)
    {
        var lines = new List<PostingLine>(3)
        {
            new(AccountRole.SalesReturns, MoneyMath.Round(net), 0m, "مرتجع مبيعات " + documentNumber),
            new(AccountRole.OutputVat, MoneyMath.Round(tax), 0m, "تخفيض ضريبة مخرجات " + documentNumber),
            new(SettlementRole(refund), 0m, MoneyMath.Round(net) + MoneyMath.Round(tax), "مرتجع مبيعات " + documentNumber, refund == SettlementType.Credit ? customerId : null)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// When netByRole has entries, the net argument is ignored and zero shares are skipped. The
    /// debit is summed from the rounded credit lines, so it matches them by construction.
    /// </summary>
    public static IReadOnlyList<PostingLine> SalesDebitNote(decimal net, decimal tax, SettlementType settlement, string documentNumber, Guid? customerId,
        IReadOnlyDictionary<AccountRole, decimal>? netByRole = null)
    {
        // Credit revenue per role (a single revenue line when not split); the settlement
        // side is debited with the revenue total plus VAT.
        var revLines = netByRole is { Count: > 0 }
            ? netByRole.Where(kv => kv.Value != 0m)
                       .Select(kv => new PostingLine(kv.Key, 0m, MoneyMath.Round(kv.Value), "إشعار مدين " + documentNumber))
                       .ToList()
            : new List<PostingLine> { new(AccountRole.SalesRevenue, 0m, MoneyMath.Round(net), "إشعار مدين " + documentNumber) };
        var lines = new List<PostingLine>(2 + revLines.Count)
        {
            new(SettlementRole(settlement), revLines.Sum(l => l.Credit) + MoneyMath.Round(tax), 0m, "إشعار مدين " + documentNumber,
                settlement == SettlementType.Credit ? customerId : null)
        };
        lines.AddRange(revLines);
        lines.Add(new(AccountRole.OutputVat, 0m, MoneyMath.Round(tax), "ضريبة مخرجات إشعار مدين " + documentNumber));
        return Finalize(lines);
    }

    /// <summary>
    /// A positive difference is an overage (Dr Cash, Cr CashOverShort). Otherwise the absolute
    /// value takes the shortage branch, e.g. −12 posts Dr CashOverShort 12 and Cr Cash 12. A zero
    /// difference leaves no lines after Finalize.
    /// </summary>
    public static IReadOnlyList<PostingLine> CashOverShort(decimal difference, string shiftNumber)
    {
        var amount = MoneyMath.Round(Math.Abs(difference));
        var lines = difference > 0m
            ? new List<PostingLine>(2) { new(AccountRole.Cash, amount, 0m, "زيادة صندوق الوردية " + shiftNumber), new(AccountRole.CashOverShort, 0m, amount, "زيادة صندوق الوردية " + shiftNumber) }
            : new List<PostingLine>(2) { new(AccountRole.CashOverShort, amount, 0m, "عجز صندوق الوردية " + shiftNumber), new(AccountRole.Cash, 0m, amount, "عجز صندوق الوردية " + shiftNumber) };
        return Finalize(lines);
    }

    public static IReadOnlyList<PostingLine> SalesReturnCost(decimal cost, string documentNumber)
    {
        // Reverses the sale-time COGS: restore inventory (Dr) and reduce expense (Cr).
        var lines = new List<PostingLine>(2)
        {
            new(AccountRole.Inventory, MoneyMath.Round(cost), 0m, "إرجاع مخزون " + documentNumber),
            new(AccountRole.CostOfGoodsSold, 0m, MoneyMath.Round(cost), "عكس تكلفة مرتجع " + documentNumber)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// Uses the same tender mapping as PurchaseInvoice. The debit is round(net) + round(tax),
    /// matching the two rounded credits, and supplierId goes only on an AccountsPayable debit.
    /// </summary>
    public static IReadOnlyList<PostingLine> PurchaseReturn(decimal net, decimal tax, SettlementType refund, string documentNumber, Guid supplierId)
    {
        var refundRole = refund switch
        {
            SettlementType.Cash => AccountRole.Cash,
            SettlementType.Bank or SettlementType.Card => AccountRole.Bank,
            _ => AccountRole.AccountsPayable
        };

        var lines = new List<PostingLine>(3)
        {
            new(refundRole, MoneyMath.Round(net) + MoneyMath.Round(tax), 0m, "مرتجع مشتريات " + documentNumber,
                refundRole == AccountRole.AccountsPayable ? supplierId : null),
            new(AccountRole.Inventory, 0m, MoneyMath.Round(net), "إخراج مخزون مرتجع " + documentNumber),
            new(AccountRole.InputVat, 0m, MoneyMath.Round(tax), "تخفيض ضريبة مدخلات " + documentNumber)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// Dr CostOfGoodsSold, Cr Inventory by the rounded cost; SalesReturnCost posts the opposite
    /// pair.
    /// </summary>
    public static IReadOnlyList<PostingLine> CostOfSales(decimal cost, string documentNumber)
    {
        var lines = new List<PostingLine>(2)
        {
            new(AccountRole.CostOfGoodsSold, MoneyMath.Round(cost), 0m, "تكلفة مبيعات " + documentNumber),
            new(AccountRole.Inventory, 0m, MoneyMath.Round(cost), "صرف مخزون " + documentNumber)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// Moves the rounded cost out of CostOfGoodsSold into InventoryAdjustment without touching
    /// Inventory.
    /// </summary>
    public static IReadOnlyList<PostingLine> ConsumptionWaste(decimal cost, string reference)
    {
        var lines = new List<PostingLine>(2)
        {
            new(AccountRole.InventoryAdjustment, MoneyMath.Round(cost), 0m, "هدر " + reference),
            new(AccountRole.CostOfGoodsSold, 0m, MoneyMath.Round(cost), "هدر " + reference)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// Credit is rejected with its own code. Mixed passes this check and then throws
    /// settlement.mixed inside SettlementRole. The receivable credit carries no customer id.
    /// </summary>
    public static IReadOnlyList<PostingLine> CustomerReceipt(decimal amount, SettlementType receivedInto, string documentNumber)
    {
        if (receivedInto == SettlementType.Credit)
            throw new DomainException("posting.receipt_credit", "سند القبض يكون إلى صندوق أو بنك.");

        var lines = new List<PostingLine>(2)
        {
            new(SettlementRole(receivedInto), MoneyMath.Round(amount), 0m, "سند قبض " + documentNumber),
            new(AccountRole.AccountsReceivable, 0m, MoneyMath.Round(amount), "سند قبض " + documentNumber)
        };
        return Finalize(lines);
    }

    /// <summary>
    /// This is the last step of every builder. Lines with both sides zero are dropped first, and
    /// then any negative amount throws posting.negative. After that, total debits must equal total
    /// credits exactly or posting.unbalanced is thrown. Remaining lines keep their order, and
    /// all-zero input returns an empty list.
    /// </summary>
    private static IReadOnlyList<PostingLine> Finalize(List<PostingLine> lines)
    {
        var nonZero = lines.Where(l => l.Debit != 0m || l.Credit != 0m).ToList();
        if (nonZero.Any(l => l.Debit < 0 || l.Credit < 0))
            throw new DomainException("posting.negative", "قاعدة الترحيل أنتجت مبلغاً سالباً.");
        if (nonZero.Sum(l => l.Debit) != nonZero.Sum(l => l.Credit))
            throw new DomainException("posting.unbalanced", "قاعدة الترحيل أنتجت أسطراً غير متوازنة.");
        return nonZero;
    }
}
