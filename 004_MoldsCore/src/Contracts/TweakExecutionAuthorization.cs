namespace Molds.Core.Contracts;

/// <summary>
/// The decision of an <see cref="ITweakExecutionAuthorizer"/> for one tweak: allowed, or denied
/// with the reason shown to the user. A denied tweak is never mutated.
/// </summary>
public sealed record TweakExecutionAuthorization
{
    private TweakExecutionAuthorization(bool isAllowed, string reason)
    {
        IsAllowed = isAllowed;
        Reason = reason;
    }

    public static TweakExecutionAuthorization Allow { get; } = new(true, string.Empty);

    public bool IsAllowed { get; }

    public string Reason { get; }

    public static TweakExecutionAuthorization Deny(string reason) =>
        new(false, string.IsNullOrWhiteSpace(reason) ? "This control is not authorized on this PC." : reason);
}
