/*
 * A label and value pair attached to a detected system item; Validate rejects null, empty or
 * whitespace text in either.
 */
namespace Molds.Contracts.Presentation;

public sealed record SystemDetectionFactContract
{
    public required string Label { get; init; }
    public required string Value { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Label);
        ArgumentException.ThrowIfNullOrWhiteSpace(Value);
    }
}
