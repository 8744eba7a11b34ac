namespace Ralrotix.Domain.Workstations;

/// <summary>اسم ملف الجهاز، والأذونات التي يبقيها من أذونات المستخدم على هذا الجهاز.</summary>
public static class WorkstationProfiles
{
    /// <summary>
    /// Prefixes include the trailing dot and are matched ordinally (case-sensitive), so "pos.x"
    /// matches and "posx" does not.
    /// </summary>
    private static readonly string[] PointOfSalePrefixes = ["pos.", "sales.", "fs."];
    private static readonly string[] PointOfSaleExtra = ["parties.view", "inventory.view", "treasury.receipt"];

    /// <summary>
    /// Null and any unlisted value are labelled as Full.
    /// </summary>
    public static string Label(WorkstationProfile? profile) => profile switch
    {
        WorkstationProfile.PointOfSale => "نقطة بيع",
        WorkstationProfile.ReadOnly => "عرض فقط",
        _ => "كامل",
    };

    /// <summary>كامل: كل أذونات المستخدم؛ نقطة بيع: البيع والكاشير فقط؛ عرض فقط: أذونات العرض.</summary>
    public static IReadOnlySet<string> Filter(WorkstationProfile? profile, IReadOnlySet<string> permissions) => profile switch
    {
        WorkstationProfile.PointOfSale => permissions
            .Where(p => PointOfSalePrefixes.Any(x => p.StartsWith(x, StringComparison.Ordinal)) || PointOfSaleExtra.Contains(p))
            .ToHashSet(),
        WorkstationProfile.ReadOnly => permissions.Where(p => p.EndsWith(".view", StringComparison.Ordinal)).ToHashSet(),
        _ => permissions,
    };
}
