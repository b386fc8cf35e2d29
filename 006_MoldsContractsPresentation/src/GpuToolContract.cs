/*
 * Immutable record describing an external GPU tool together with its expected SHA-256 digest.
 * Validate first requires every string to have content, then checks the shape of the digest.
 */
namespace Molds.Contracts.Presentation;

public sealed record GpuToolContract
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
    public required string ExpectedSha256 { get; init; }
    public required string IntegritySource { get; init; }
    public required string StatusLabel { get; init; }
    public required string UsageBoundary { get; init; }
    /// <summary>
    /// IsApplicable is the only field Validate does not check.
    /// </summary>
    public bool IsApplicable { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(DisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(Version);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExpectedSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(IntegritySource);
        ArgumentException.ThrowIfNullOrWhiteSpace(StatusLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(UsageBoundary);

        // A SHA-256 digest is 32 bytes, written as 64 hex characters. Uri.IsHexDigit accepts 0-9,
        // a-f and A-F, so either letter case passes, while a 63-character value or one containing
        // a space fails.
        if (ExpectedSha256.Length != 64 || ExpectedSha256.Any(value => !Uri.IsHexDigit(value)))
        {
            throw new ArgumentException("GPU tool SHA-256 values must contain 64 hexadecimal characters.");
        }
    }
}
