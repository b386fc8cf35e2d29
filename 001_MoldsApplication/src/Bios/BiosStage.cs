namespace Molds.Application.Bios;

/// <summary>
/// Desired next-boot value for one BIOS attribute, together with the value expected to be current.
/// </summary>
public sealed record BiosStageRequest(string Attribute, string Value, string ExpectedCurrent);

/// <summary>Outcome of a single attribute stage attempt.</summary>
public sealed record BiosStageAttributeResult(
    string Attribute,
    BiosStageOutcome Outcome,
    string? ProviderCode,
    string? Detail = null);

/// <summary>
/// Provider-neutral buffered stage run: per-attribute outcomes plus an overall failure.
/// </summary>
public sealed record BiosStageResult
{
    /// <summary>
    /// Defaults to an empty array, so readers never see null; an empty list alone does not mean
    /// success, so check Failure too.
    /// </summary>
    public IReadOnlyList<BiosStageAttributeResult> Attributes { get; init; } =
        Array.Empty<BiosStageAttributeResult>();

    /// <summary>
    /// Overall failure for the run; the default enum value is taken as success, just as in
    /// BiosProviderReadResult.
    /// </summary>
    public BiosProviderFailureKind Failure { get; init; }

    /// <summary>
    /// Free-text detail for the overall failure; it may be null even when Failure is set.
    /// </summary>
    public string? Detail { get; init; }
}

/// <summary>
/// Signals a failure in storing or loading stage plans; any underlying exception is kept as
/// InnerException.
/// </summary>
public sealed class BiosPlanStoreException : Exception
{
    /// <summary>
    /// The inner exception is optional, so a failure found by a check of its own can be raised
    /// without a wrapped cause.
    /// </summary>
    public BiosPlanStoreException(string message, Exception? inner = null) : base(message, inner) { }
}
