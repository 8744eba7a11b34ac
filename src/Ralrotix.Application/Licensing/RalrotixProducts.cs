namespace Ralrotix.Application.Licensing;

/// <summary>
/// معرّفات منتجات ميجال وأسماؤها المعروضة، كما تظهر في حقل المنتج داخل رزمة الترخيص.
/// </summary>
public static class RalrotixProducts
{
    public const string Accounting = "accounting";
    public const string Workshop = "workshop";
    public const string Grocery = "grocery";
    public const string FoodService = "foodservice";

    /// <summary>
    /// Any unrecognised or empty code gets the accounting name, matching ProductCode's fallback.
    /// </summary>
    public static string Name(string code) => code switch
    {
        Workshop => "ميجال لورش السيارات",
        Grocery => "ميجال للبقالات",
        FoodService => "ميجال للمطاعم والكافيهات",
        _ => "ميجال المحاسبي"
    };
}
