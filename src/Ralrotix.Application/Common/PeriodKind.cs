namespace Ralrotix.Application.Common;

/// <summary>
/// One of the predefined reporting periods. <see cref="Custom"/> is not
/// bounded: a caller supplies its own <c>from</c> and <c>to</c> explicitly.
/// </summary>
public enum PeriodKind
{
    /// <summary>
    /// Custom is 0, the default, so an unset kind reads as Custom and needs explicit from and to.
    /// </summary>
    Custom = 0,
    All = 1,
    Today = 2,
    Yesterday = 3,
    ThisWeek = 4,
    LastWeek = 5,
    ThisMonth = 6,
    LastMonth = 7,
    MonthBeforeLast = 8,
    ThisYear = 9,
    LastYear = 10,
    UpToToday = 11,
}
