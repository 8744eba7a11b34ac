/*
 * A POS cart parked by one user, holding a label, a serialized lines payload, a total and a
 * creation time; nothing here modifies it after construction.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Grocery;

/// <summary>سلة مركونة (Parked Cart) في شاشة نقاط البيع.</summary>
public sealed class HeldCart : TenantEntity
{
    private HeldCart()
    {
    }

    public HeldCart(Guid tenantId, Guid userId, string label, string linesJson, decimal total, DateTimeOffset now)
        : base(tenantId)
    {
        UserId = userId;
        Label = Guard.Required(label, "اسم السلة", 100);
        // Lines are kept as one JSON string of up to 200,000 characters that is not parsed here,
        // and Total is stored as passed rather than derived from it.
        LinesJson = Guard.Required(linesJson, "أسطر السلة", 200_000);
        Total = total;
        CreatedAt = now;
    }

    public Guid UserId { get; private set; }
    public string Label { get; private set; } = null!;
    public string LinesJson { get; private set; } = null!;
    public decimal Total { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
}
