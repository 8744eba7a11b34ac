/*
 * Links one category to one modifier group for a tenant. Both ids are set once by the public
 * constructor and have private setters, so the link never changes after it is created.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// ربط تصنيف بمجموعة تعديلات.
/// </summary>
public sealed class FsCategoryModifierGroup : TenantEntity
{
    public Guid CategoryId { get; private set; }
    public Guid GroupId { get; private set; }

    private FsCategoryModifierGroup() { }

    public FsCategoryModifierGroup(Guid tenantId, Guid categoryId, Guid groupId) : base(tenantId)
    {
        CategoryId = categoryId;
        GroupId = groupId;
    }
}
