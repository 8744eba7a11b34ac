/*
 * Records one immediate payment against an invoice of an order: a sequence number, a card or cash
 * flag, the amount and the tendered sum. All values are fixed at construction.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// دفعة فورية مرتبطة بفاتورة (كاش/بطاقة). تُثبت المبلغ والمقبوض.
/// </summary>
public sealed class FsOrderPayment : TenantEntity
{
    public Guid OrderId { get; private set; }
    public Guid InvoiceId { get; private set; }
    public int Seq { get; private set; }
    /// <summary>true = بطاقة؛ false = كاش.</summary>
    public bool IsCard { get; private set; }
    public decimal Amount { get; private set; }
    /// <summary>المبلغ المقبوض من العميل.</summary>
    public decimal Tendered { get; private set; }
    public DateTimeOffset At { get; private set; }

    private FsOrderPayment() { }

    public FsOrderPayment(Guid tenantId, Guid orderId, Guid invoiceId, int seq, bool isCard, decimal amount,
        decimal tendered, DateTimeOffset at) : base(tenantId)
    {
        // Only the amount must be positive, and this is checked before rounding. Tendered is
        // rounded but not compared with Amount. For example, Amount 18.50 with Tendered 20 keeps
        // both as given.
        if (amount <= 0) throw new DomainException("fs.payment_amount", "مبلغ الدفعة أكبر من صفر.");
        OrderId = orderId;
        InvoiceId = invoiceId;
        Seq = seq;
        IsCard = isCard;
        Amount = MoneyMath.Round(amount);
        Tendered = MoneyMath.Round(tendered);
        At = at;
    }
}
