using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Pos;

public enum PosShiftStatus
{
    /// <summary>وردية مفتوحة — مبيعات الكاشير تُرحّل عليها.</summary>
    Open = 1,

    /// <summary>وردية مغلقة — مجمّعها في صفحة واحدة للمراجعة والطباعة.</summary>
    Closed = 2
}

/// <summary>حركة نقد نثرية داخل الوردية (تنزيل/سحب). إضافة منها تزيد الصندوق المتوقع، والسحب يُنقصه.</summary>
public enum CashMovementDirection
{
    In = 1,
    Out = 2
}

/// <summary>
/// تجميع الوردية في قيمة واحدة — يُحسب من فواتير وحركات الوردية.
/// النقد المتوقع = العهدة الافتتاحية + المبيعات النقدية − المرتجع النقدي + الإدخال − السحب؛
/// مبيعات البطاقة والتحويل والآجل لا تدخل الدرج.
/// </summary>
public sealed record ShiftTotals(decimal CashSales, decimal CardSales, decimal BankSales, decimal CreditSales,
    decimal CashRefunds, decimal OtherRefunds, int InvoiceCount, int ReturnCount, decimal CashIn = 0m, decimal CashOut = 0m)
{
    /// <summary>
    /// CashIn and CashOut take their zero defaults.
    /// </summary>
    public static readonly ShiftTotals Empty = new(0, 0, 0, 0, 0, 0, 0, 0);

    public decimal TotalSales => CashSales + CardSales + BankSales + CreditSales;
    public decimal TotalRefunds => CashRefunds + OtherRefunds;

    /// <summary>
    /// Only drawer flows count; card, bank and credit sales never enter it. Example: float 100 +
    /// cash sales 250 − cash refunds 20 + in 30 − out 10 = 350, rounded once at the end.
    /// </summary>
    public decimal ExpectedCash(decimal openingFloat) => MoneyMath.Round(openingFloat + CashSales - CashRefunds + CashIn - CashOut);
}

/// <summary>
/// حركة نقد نثرية داخل الوردية — «إدخال/سحب من الصندوق» بسبب. تؤثر في النقد المتوقع وتُدقَّق.
/// </summary>
public sealed class PosCashMovement : TenantEntity
{
    public Guid ShiftId { get; private set; }
    public CashMovementDirection Direction { get; private set; }
    public decimal Amount { get; private set; }
    public string Reason { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private PosCashMovement() { }

    public PosCashMovement(Guid tenantId, Guid shiftId, CashMovementDirection direction, decimal amount,
        string reason, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // This rejects cast values such as 3, so Signed only ever sees In or Out.
        if (!Enum.IsDefined(direction))
        {
            throw new DomainException("pos.cash_direction", "نوع حركة النقد غير صالح.");
        }
        // Zero is rejected, and so are amounts with more than two decimal places. Direction
        // carries the sign, so Amount stays positive.
        if (amount <= 0 || !MoneyMath.HasAtMostScale(amount, 2))
        {
            throw new DomainException("pos.cash_amount", "المبلغ يجب أن يكون أكبر من صفر وبمنزلتين عشريتين كحد أقصى.");
        }

        ShiftId = shiftId;
        Direction = direction;
        Amount = amount;
        Reason = Guard.Required(reason, "سبب الحركة", 300);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    /// <summary>أثر الحركة الموقّع على الصندوق المتوقع: الإضافة موجبة والسحب سالب.</summary>
    public decimal Signed => Direction == CashMovementDirection.In ? Amount : -Amount;
}

/// <summary>
/// وردية نقاط البيع — عهدة الكاشير من افتتاح الوردية حتى إغلاقها.
/// الإغلاق يثبّت المجمّع (مبيعات/نقد متوقع/فرق) ولا يُعاد حسابه لاحقاً.
/// </summary>
public sealed class PosShift : TenantEntity
{
    public string Number { get; private set; } = null!;
    public Guid UserId { get; private set; }
    public string UserName { get; private set; } = null!;
    public Guid BranchId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public PosShiftStatus Status { get; private set; }
    public DateTimeOffset OpenedAt { get; private set; }
    public decimal OpeningFloat { get; private set; }

    public DateTimeOffset? ClosedAt { get; private set; }
    public Guid? ClosedBy { get; private set; }
    public decimal? CountedCash { get; private set; }
    public decimal? ExpectedCash { get; private set; }
    /// <summary>الفرق = المعدود − المتوقع: موجب للزيادة وسالب للعجز.</summary>
    public decimal? Difference { get; private set; }

    public decimal CashSales { get; private set; }
    public decimal CardSales { get; private set; }
    public decimal BankSales { get; private set; }
    public decimal CreditSales { get; private set; }
    public decimal CashRefunds { get; private set; }
    public decimal OtherRefunds { get; private set; }
    public int InvoiceCount { get; private set; }
    public int ReturnCount { get; private set; }
    public decimal CashIn { get; private set; }
    public decimal CashOut { get; private set; }
    public Guid? DifferenceJournalId { get; private set; }
    public string? Notes { get; private set; }

    public bool IsOpen => Status == PosShiftStatus.Open;

    private PosShift() { }

    public static PosShift Open(Guid tenantId, string number, Guid userId, string userName, Guid branchId,
        Guid warehouseId, decimal openingFloat, DateTimeOffset now)
    {
        // Zero is allowed, which means a shift can open with an empty drawer.
        if (openingFloat < 0)
        {
            throw new DomainException("pos.float_negative", "العهدة الافتتاحية لا تكون سالبة.");
        }

        return new PosShift
        {
            TenantId = tenantId,
            Number = Guard.Required(number, "رقم الوردية", 30),
            UserId = userId,
            UserName = Guard.Required(userName, "اسم الكاشير", 200),
            BranchId = branchId,
            WarehouseId = warehouseId,
            Status = PosShiftStatus.Open,
            OpenedAt = now,
            OpeningFloat = MoneyMath.Round(openingFloat)
        };
    }

    /// <summary>
    /// إغلاق الوردية: يخزّن المجمّع المحسوب ويحسب الفرق بين النقد المعدود والمتوقع ويعيده.
    /// </summary>
    public decimal Close(ShiftTotals totals, decimal countedCash, Guid closedBy, DateTimeOffset now, string? notes)
    {
        // A shift closes only once, so the stored totals are frozen and a second close cannot
        // overwrite them.
        if (!IsOpen)
        {
            throw new DomainException("pos.shift_closed", $"الوردية {Number} مغلقة مسبقاً.");
        }
        // Zero is allowed, since the counted drawer may be empty.
        if (countedCash < 0)
        {
            throw new DomainException("pos.counted_negative", "النقد المعدود لا يكون سالباً.");
        }

        // Totals are copied as given and are not rounded here. Only the expected and counted cash
        // go through MoneyMath.Round.
        CashSales = totals.CashSales;
        CardSales = totals.CardSales;
        BankSales = totals.BankSales;
        CreditSales = totals.CreditSales;
        CashRefunds = totals.CashRefunds;
        OtherRefunds = totals.OtherRefunds;
        InvoiceCount = totals.InvoiceCount;
        ReturnCount = totals.ReturnCount;
        CashIn = totals.CashIn;
        CashOut = totals.CashOut;
        ExpectedCash = totals.ExpectedCash(OpeningFloat);
        // Rounded before the subtraction so that Difference equals the two stored figures exactly.
        // Example: expected 350, counted 347.5 gives −2.5, a shortage.
        CountedCash = MoneyMath.Round(countedCash);
        // الفرق بين القيم المخزّنة مباشرة.
        Difference = CountedCash - ExpectedCash;
        ClosedAt = now;
        ClosedBy = closedBy;
        // Blank or whitespace notes are stored as null. Text is trimmed before the 500-character
        // limit is checked.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : Guard.Optional(notes.Trim(), "الملاحظات", 500);
        Status = PosShiftStatus.Closed;
        Touch();

        // Not null here, because both operands were assigned above.
        return Difference.Value;
    }

    /// <summary>ربط قيد الفرق بالمستند بعد ترحيله.</summary>
    public void LinkDifferenceJournal(Guid entryId)
    {
        // This replaces any earlier link and does not check the shift status.
        DifferenceJournalId = entryId;
        Touch();
    }
}
