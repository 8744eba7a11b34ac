using System.Globalization;
using Humanizer;

namespace Ralrotix.Application.Common;

/// <summary>المبلغ كتابةً بالعربية على الفاتورة (بالريال السعودي والهللة).</summary>
public static class AmountInWords
{
    private static readonly CultureInfo Arabic = CultureInfo.GetCultureInfo("ar");

    public static string Sar(decimal amount)
    {
        // The sign is dropped, and Math.Round on decimal rounds half to even: 10.125 gives 10.12,
        // and 10.135 gives 10.14.
        var value = Math.Round(Math.Abs(amount), 2);
        var riyals = (long)decimal.Truncate(value);
        var halalas = (long)((value - riyals) * 100);
        var text = "فقط " + riyals.ToWords(Arabic) + " ريال سعودي";
        if (halalas > 0) text += " و" + halalas.ToWords(Arabic) + " هللة";
        return text + " لا غير";
    }
}
