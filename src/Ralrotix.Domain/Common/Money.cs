namespace Ralrotix.Domain.Common;

/// <summary>تقريب موحد للمبالغ: نقطة وسطى تبعد عن الصفر.</summary>
public static class MoneyMath
{
    public const int AmountScale = 2;
    public const int RateScale = 6;
    public const int QuantityScale = 4;

    /// <summary>
    /// Away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where banker's rounding would
    /// give 2.34.
    /// </summary>
    public static decimal Round(decimal value) => Math.Round(value, AmountScale, MidpointRounding.AwayFromZero);
    public static decimal RoundRate(decimal value) => Math.Round(value, RateScale, MidpointRounding.AwayFromZero);
    public static decimal RoundQuantity(decimal value) => Math.Round(value, QuantityScale, MidpointRounding.AwayFromZero);

    /// <summary>هل القيمة لا تحوي منازل أكثر من الدقة المعطاة.</summary>
    public static bool HasAtMostScale(decimal value, int scale) => Math.Round(value, scale) == value;
}
