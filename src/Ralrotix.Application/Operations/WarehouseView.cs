/*
 * Describes a warehouse by id, code and name, linked to a branch by BranchId.
 */
namespace Ralrotix.Application.Operations;

public sealed record WarehouseView(Guid Id, string Code, string NameAr, Guid BranchId);
