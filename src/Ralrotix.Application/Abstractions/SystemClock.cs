namespace Ralrotix.Application.Abstractions;

/// <summary>ساعة النظام: الوقت بالتوقيت العالمي، واليوم بتوقيت الجهاز.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    /// <summary>
    /// Near midnight this date can differ by one day from the date part of UtcNow.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
