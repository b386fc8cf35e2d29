namespace Molds.Core.Gaming;

/// <summary>
/// Bounded status progress for an in-flight launched session.
/// </summary>
public sealed record GameModeProcessSessionProgress
{
    /// <summary>
    /// Gets the bounded session this status belongs to.
    /// </summary>
    public required GameModeProcessSession Session { get; init; }

    /// <summary>
    /// Gets the UTC time when the status was observed.
    /// </summary>
    public required DateTimeOffset ObservedAtUtc { get; init; }

    /// <summary>
    /// Gets sanitized human-readable progress text for diagnostics.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Gets the elapsed runtime duration observed for this session.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Validates the session status.
    /// </summary>
    public void Validate()
    {
        // Null check comes first because required only forces the property to be set at
        // construction; a caller can still assign null, and Session.Validate below would otherwise
        // throw NullReferenceException.
        ArgumentNullException.ThrowIfNull(Session);
        Session.Validate();
        ArgumentException.ThrowIfNullOrWhiteSpace(Message);

        // Elapsed is not required, so it defaults to TimeSpan.Zero, which passes.
        if (Elapsed < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(Elapsed));
        }
    }
}
