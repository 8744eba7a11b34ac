namespace Ralrotix.Application.Accounting;

/// <summary>
/// How a financial-statement line reads when it is printed.
/// </summary>
public enum FsLineKind
{
    /// <summary>
    /// Numbering starts at 1, so a default 0 matches no kind.
    /// </summary>
    Header = 1,
    Detail = 2,
    Subtotal = 3,
    Total = 4,
}
