namespace Ralrotix.Application.Operations;

public enum ImportKind
{
    Products = 1,
    Customers = 2,
    Suppliers = 3,
}

/// <summary>
/// Numbering starts at 1, so a default 0 is no action.
/// </summary>
public enum ImportAction
{
    Create = 1,
    Update = 2,
    Skip = 3,
    Error = 4,
}

/// <summary>
/// The acquisition funding an import selected.
/// </summary>
public enum AssetFunding
{
    AlreadyRecorded = 1,
    Treasury = 2,
    Supplier = 3,
}
