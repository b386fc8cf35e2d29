/*
 * Immutable record holding an Id, three SHA-256 strings, and an init-only kind.
 */
using System.Text.Json;

namespace Molds.Core.Execution;

public sealed record BoundResourceMutationSpec(
    string Id,
    string ResourceSha256,
    string OriginalSha256,
    string AppliedSha256)
{
    /// <summary>
    /// Set only through an object initializer, yet still compared in record equality.
    /// </summary>
    public string AcquiredObjectKind { get; init; }
}
