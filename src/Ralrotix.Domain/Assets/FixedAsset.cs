using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Assets;

/// <summary>
/// الأصل الثابت: تكلفة رأسمالية تُهلك على مدى عمر إنتاجي بطريقة القسط الثابت
/// شهريّاً، القسط يساوي (التكلفة − القيمة المتبقية) ÷ العمر الإنتاجي. الإهلاك
/// ليس حدثاً يومياً؛ تُشغَّل دورة إهلاك شهرية (<see cref="DepreciationRun"/>)
/// تدفع الاستحقاق حتى نهاية الشهر المُختار، فلا يُفوَّت شهر ولا يُهلك مرتين.
/// </summary>
public sealed class FixedAsset : TenantEntity
{
    public string Number { get; private set; } = default!;
    public string Name { get; private set; } = default!;
    public string? Category { get; private set; }
    public string? SerialNumber { get; private set; }
    public string? Location { get; private set; }

    /// <summary>حساب الأصل (مدين عند الاقتناء).</summary>
    public Guid AssetAccountId { get; private set; }
    /// <summary>حساب مجمع الإهلاك (دائن متراكم).</summary>
    public Guid AccumulatedAccountId { get; private set; }
    /// <summary>حساب مصروف الإهلاك (مدين عند الدورة).</summary>
    public Guid ExpenseAccountId { get; private set; }

    public DateOnly AcquisitionDate { get; private set; }
    /// <summary>أول شهر إهلاك (مطبَّع إلى أول الشهر).</summary>
    public DateOnly DepreciationStart { get; private set; }
    public decimal Cost { get; private set; }
    public decimal SalvageValue { get; private set; }
    public int UsefulLifeMonths { get; private set; }
    public decimal AccumulatedDepreciation { get; private set; }
    /// <summary>آخر يوم (عادةً نهاية شهر) دُفع إهلاكه؛ null قبل أول دورة.</summary>
    public DateOnly? DepreciatedThrough { get; private set; }
    public AssetStatus Status { get; private set; }
    /// <summary>قيد الاقتناء — null للأصول ذات الرصيد الافتتاحي (أُدرج رصيده قبل بدء الدفاتر).</summary>
    public Guid? AcquisitionEntryId { get; private set; }
    public DateOnly? DisposedOn { get; private set; }
    public decimal? DisposalProceeds { get; private set; }
    public decimal? DisposalGainLoss { get; private set; }
    public Guid? DisposalEntryId { get; private set; }
    public string? Notes { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedBy { get; private set; }

    /// <summary>القيمة القابلة للإهلاك = التكلفة − القيمة المتبقية.</summary>
    public decimal Depreciable => Cost - SalvageValue;
    /// <summary>صافي القيمة الدفترية = التكلفة − مجمع الإهلاك.</summary>
    public decimal BookValue => Cost - AccumulatedDepreciation;
    public bool IsDisposed => Status == AssetStatus.Disposed;
    /// <summary>قسط الشهر الكامل (قبل التقريب الأخير والحل عند الاكتمال).</summary>
    public decimal MonthlyAmount => UsefulLifeMonths == 0 ? 0 : MoneyMath.Round(Depreciable / UsefulLifeMonths);

    private FixedAsset() { }

    public FixedAsset(Guid tenantId, string number, string name, string? category, string? serial,
        string? location, Guid assetAccountId, Guid accumulatedAccountId, Guid expenseAccountId,
        DateOnly acquisitionDate, DateOnly depreciationStart, decimal cost, decimal salvage,
        int usefulLifeMonths, decimal openingAccumulated, DateOnly? openingThrough,
        string? notes, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        if (cost <= 0) throw new DomainException("asset.cost", "تكلفة الأصل يجب أن تكون أكبر من صفر.");
        if (salvage < 0 || salvage >= cost)
            throw new DomainException("asset.salvage", "القيمة المتبقية يجب أن تكون أقل من التكلفة وغير سالبة.");
        if (usefulLifeMonths is < 1 or > 1200)
            throw new DomainException("asset.life", "العمر الإنتاجي بين شهر و100 سنة.");
        // Compared with the first of the acquisition month, so a start day earlier in that same
        // month is accepted; it is normalized to the month start below anyway.
        if (depreciationStart < new DateOnly(acquisitionDate.Year, acquisitionDate.Month, 1))
            throw new DomainException("asset.start", "بدء الإهلاك لا يسبق شهر الاقتناء.");
        if (openingAccumulated < 0 || openingAccumulated > cost - salvage)
            throw new DomainException("asset.opening",
                "الإهلاك المتراكم الافتتاحي بين صفر والقيمة القابلة للإهلاك.");
        // Without an opening month, DueThrough could not tell which months the opening amount
        // already covers.
        if (openingAccumulated > 0 && openingThrough is null)
            throw new DomainException("asset.opening_date", "حدد الشهر الذي أُهلك الأصل حتى نهايته.");
        if (assetAccountId == accumulatedAccountId || accumulatedAccountId == expenseAccountId
            || assetAccountId == expenseAccountId)
            throw new DomainException("asset.accounts",
                "حسابات الأصل ومجمع الإهلاك والمصروف يجب أن تكون مختلفة.");

        Number = Guard.Required(number, "رقم الأصل", 30);
        Name = Guard.Required(name, "اسم الأصل", 200);
        Category = Guard.Optional(category, "الفئة", 100);
        SerialNumber = Guard.Optional(serial, "الرقم التسلسلي", 100);
        Location = Guard.Optional(location, "الموقع", 150);
        AssetAccountId = assetAccountId;
        AccumulatedAccountId = accumulatedAccountId;
        ExpenseAccountId = expenseAccountId;
        AcquisitionDate = acquisitionDate;
        // Normalized to the first of the month so MonthsElapsed counts whole calendar months.
        DepreciationStart = new DateOnly(depreciationStart.Year, depreciationStart.Month, 1);
        Cost = MoneyMath.Round(cost);
        SalvageValue = MoneyMath.Round(salvage);
        UsefulLifeMonths = usefulLifeMonths;
        AccumulatedDepreciation = MoneyMath.Round(openingAccumulated);
        // When the opening amount is zero, openingThrough is ignored and the asset waits for its
        // first run.
        DepreciatedThrough = openingAccumulated > 0 ? MonthEnd(openingThrough!.Value) : null;
        // An opening amount equal to the full depreciable value starts the asset as fully
        // depreciated, so DueThrough returns 0 for it.
        Status = AccumulatedDepreciation >= Depreciable
            ? AssetStatus.FullyDepreciated : AssetStatus.Active;
        Notes = Guard.Optional(notes, "الملاحظات", 500);
        CreatedBy = createdBy; CreatedAt = now;
    }

    /// <summary>آخر يوم في شهر التاريخ المعطى.</summary>
    public static DateOnly MonthEnd(DateOnly d)
    {
        var first = new DateOnly(d.Year, d.Month, 1);
        // Handles short months and leap years: 2024-02-10 gives 2024-02-29.
        return first.AddMonths(1).AddDays(-1);
    }

    /// <summary>عدد الأشهر المنقضية حتى شهر التاريخ المعطى، محصوراً بالعمر الإنتاجي.</summary>
    public int MonthsElapsed(DateOnly through)
        => Math.Clamp(through.Year * 12 + through.Month - (DepreciationStart.Year * 12 + DepreciationStart.Month) + 1,
            0, UsefulLifeMonths);

    /// <summary>المجمع المستحق حتى نهاية شهر التاريخ المعطى بالجدول الثابت (الشهر الأخير يصحح التقريب).</summary>
    public decimal ScheduledAccumulated(DateOnly through)
    {
        var months = MonthsElapsed(through);
        // Works from the cumulative schedule instead of summing monthly amounts, so rounding error
        // never builds up. The final month returns Depreciable exactly. Example: 9000 over 36
        // months gives 750 after 3 months.
        return months >= UsefulLifeMonths ? Depreciable : MoneyMath.Round(Depreciable * months / UsefulLifeMonths);
    }

    /// <summary>ما يستحق إهلاكه لأصل نشط حتى نهاية شهر التاريخ المعطى.</summary>
    public decimal DueThrough(DateOnly through)
    {
        if (Status != AssetStatus.Active) return 0; // مكتمل الإهلاك أو مستبعد
        var end = MonthEnd(through);
        // A month already covered by an earlier run yields nothing even if the schedule says more,
        // so running the same period twice posts zero.
        if (DepreciatedThrough is { } done && end <= done) return 0;
        // Opening accumulated depreciation can run ahead of the schedule, so a negative difference
        // is floored at 0.
        return Math.Max(0, ScheduledAccumulated(end) - AccumulatedDepreciation);
    }

    /// <summary>تطبيق قسط إهلاك؛ يرجع القيمة السابقة لعكسها عند إلغاء الدورة.</summary>
    public (decimal Accumulated, DateOnly? Through, AssetStatus Status) ApplyDepreciation(decimal amount, DateOnly through)
    {
        if (IsDisposed) throw new DomainException("asset.disposed", $"الأصل {Number} مستبعد.");
        // Captured before any change so the caller can store it and later pass it to
        // RevertDepreciation.
        var previous = (AccumulatedDepreciation, DepreciatedThrough, Status);
        // Rejects negative amounts and any amount that would push accumulated depreciation past
        // Depreciable.
        if (amount < 0 || AccumulatedDepreciation + amount > Depreciable)
            throw new DomainException("asset.depreciation_exceeds",
                $"قسط الإهلاك يتجاوز القيمة القابلة للإهلاك للأصل {Number}.");
        AccumulatedDepreciation += MoneyMath.Round(amount);
        // Advances even when amount is zero, marking the month as processed.
        DepreciatedThrough = MonthEnd(through);
        // Once full, DueThrough returns 0 and later runs skip the asset.
        if (AccumulatedDepreciation >= Depreciable) Status = AssetStatus.FullyDepreciated;
        Touch();
        return previous;
    }

    /// <summary>عكس قسط بلا فقدان بيانات: لا يُسمح إن تغيّر إهلاك الأصل منذ الدورة.</summary>
    public void RevertDepreciation(decimal amount, decimal previousAccumulated,
        DateOnly? previousThrough, AssetStatus previousStatus)
    {
        if (IsDisposed) throw new DomainException("asset.disposed",
            $"الأصل {Number} مستبعد؛ لا يمكن إلغاء إهلاكه.");
        // Accumulated minus this amount must equal the stored snapshot exactly. Any later run
        // leaves it different, so runs can only be reverted newest first.
        if (MoneyMath.Round(AccumulatedDepreciation - amount) != previousAccumulated)
            throw new DomainException("asset.revert_mismatch",
                $"لا يمكن إلغاء الدورة: تغيّر إهلاك الأصل {Number} بعدها.");
        AccumulatedDepreciation = previousAccumulated;
        DepreciatedThrough = previousThrough;
        // Restores the status too, so a run that completed depreciation returns the asset to
        // Active.
        Status = previousStatus;
        Touch();
    }

    public void LinkAcquisition(Guid entryId)
    {
        AcquisitionEntryId = entryId; Touch();
    }

    /// <summary>
    /// استبعاد الأصل: يرجع الربح/الخسارة = المتحصل − صافي القيمة الدفترية
    /// (د. المديون + د. مجمع الإهلاك + د./(هـ). الفرق − د. الأصل).
    /// لا استبعاد قبل أن يكون الإهلاك مشغّلاً حتى نهاية شهر الاستبعاد.
    /// </summary>
    public decimal Dispose(DateOnly date, decimal proceeds)
    {
        if (IsDisposed) throw new DomainException("asset.disposed", $"الأصل {Number} مستبعد مسبقاً.");
        if (date < AcquisitionDate)
            throw new DomainException("asset.dispose_date", "تاريخ الاستبعاد يسبق تاريخ الاقتناء.");
        if (proceeds < 0) throw new DomainException("asset.proceeds", "قيمة البيع لا تكون سالبة.");

        var monthEnd = new DateOnly(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
        // Only Active assets are checked. Fully depreciated assets owe nothing, and disposal in a
        // month not yet run is refused.
        if (Status == AssetStatus.Active && DueThrough(monthEnd) > 0)
            throw new DomainException("asset.depreciate_first",
                $"شغّل الإهلاك حتى نهاية {monthEnd:yyyy/MM} قبل استبعاد الأصل {Number}.");

        DisposedOn = date;
        DisposalProceeds = MoneyMath.Round(proceeds);
        // Positive is a gain, negative a loss. Example: cost 10000, accumulated 6000, book value
        // 4000, proceeds 5000 gives a gain of 1000.
        DisposalGainLoss = DisposalProceeds - BookValue;
        Status = AssetStatus.Disposed;
        Touch();
        return DisposalGainLoss.Value;
    }

    public void LinkDisposal(Guid entryId)
    {
        DisposalEntryId = entryId; Touch();
    }
}

/// <summary>دورة إهلاك شهرية: تجميع أقساط الأصول المستحقة في قيد واحد (مدين مصروف/دائن مجمع).</summary>
public sealed class DepreciationRun : TenantEntity
{
    public string Number { get; private set; } = default!;
    /// <summary>نهاية الشهر المُهلكَة.</summary>
    public DateOnly PeriodEnd { get; private set; }
    public decimal Total { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public bool IsCancelled { get; private set; }
    public Guid? ReversalEntryId { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedBy { get; private set; }
    public IReadOnlyList<DepreciationRunLine> Lines => _lines.ToList();

    private readonly List<DepreciationRunLine> _lines = new();

    private DepreciationRun() { }

    public DepreciationRun(Guid tenantId, string number, DateOnly periodEnd,
        Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        Number = Guard.Required(number, "رقم الدورة", 30);
        // Normalized so every asset in this run is marked depreciated through the same month end.
        PeriodEnd = FixedAsset.MonthEnd(periodEnd);
        CreatedBy = createdBy; CreatedAt = now;
    }

    public void Add(FixedAsset asset, decimal amount)
    {
        // ApplyDepreciation runs first. If it throws, no line is added and Total is unchanged.
        var (prevAcc, prevThrough, prevStatus) = asset.ApplyDepreciation(amount, PeriodEnd);
        _lines.Add(new DepreciationRunLine(TenantId, Id, asset.Id, MoneyMath.Round(amount),
            prevAcc, prevThrough, prevStatus));
        // Sums the same rounded amounts stored on the lines, so Total equals the sum of line
        // amounts.
        Total += MoneyMath.Round(amount);
    }

    public void LinkJournal(Guid id)
    {
        JournalEntryId = id; Touch();
    }

    /// <summary>إلغاء الدورة وربط قيد العكس بها.</summary>
    public void Cancel(Guid reversalEntryId)
    {
        // Flags the run only; asset balances and lines are left as they are.
        if (IsCancelled) throw new DomainException("depreciation.cancelled", $"الدورة {Number} ملغاة مسبقاً.");
        IsCancelled = true; ReversalEntryId = reversalEntryId; Touch();
    }
}

/// <summary>قسط الدورة لأصل واحد: يحفظ القيمة والحالة السابقة لإمكان العكس.</summary>
public sealed class DepreciationRunLine : TenantEntity
{
    public Guid RunId { get; private set; }
    public Guid AssetId { get; private set; }
    public decimal Amount { get; private set; }
    public decimal PreviousAccumulated { get; private set; }
    public DateOnly? PreviousThrough { get; private set; }
    public AssetStatus PreviousStatus { get; private set; }

    private DepreciationRunLine() { }

    internal DepreciationRunLine(Guid tenantId, Guid runId, Guid assetId, decimal amount,
        decimal prevAcc, DateOnly? prevThrough, AssetStatus prevStatus) : base(tenantId)
    {
        // Holds the asset state from before this run, so the run can be undone with
        // RevertDepreciation.
        RunId = runId; AssetId = assetId; Amount = amount;
        PreviousAccumulated = prevAcc; PreviousThrough = prevThrough; PreviousStatus = prevStatus;
    }
}
