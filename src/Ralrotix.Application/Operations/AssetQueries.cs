
/*
 * Defines an immutable view of an asset category, whose three account ids may each be null.
 */
namespace Ralrotix.Application.Operations;

public sealed record AssetCategoryView(
    string Name,
    Guid? AssetAccountId,
    Guid? AccumulatedAccountId,
    Guid? ExpenseAccountId,
    int DefaultLifeMonths);
