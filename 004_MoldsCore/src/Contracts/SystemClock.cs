namespace Molds.Core.Contracts;

/// <summary>
/// The real wall clock, used wherever no test clock is injected.
/// </summary>
public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    private SystemClock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
