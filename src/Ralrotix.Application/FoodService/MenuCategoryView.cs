namespace Ralrotix.Application.FoodService;

/// <summary>A Visual Index tab — one product type. <c>Id</c> is null for the synthetic<br/>
/// "All" tab at the head of the strip.</summary>
public sealed record MenuCategoryView(Guid? Id, string Name, int Count);
