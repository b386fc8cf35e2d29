/*
 * Holds a record of a reviewed OBS consumer: schema version, context, roots digest, profile,
 * layout, each binary with its digest read, and start and end timestamps, all required at
 * initialization.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

internal sealed record ObsReviewedConsumerBinary(string Path, WindowsTrustFileDigestRead DigestRead);

/// <summary>
/// System.Text.Json deserialization fails on any JSON property that maps to no member here, instead
/// of ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ObsReviewedConsumerEvidence
{
    public required int SchemaVersion { get; init; }

    public required ApplicationIniFileContext Context { get; init; }

    public required string RootsDigest { get; init; }

    public required string ProfileId { get; init; }

    public required ObsLocaleConfigurationLayout Layout { get; init; }

    public required IReadOnlyList<ObsReviewedConsumerBinary> Binaries { get; init; }

    public required long StartedTimestamp { get; init; }

    public required long EndedTimestamp { get; init; }

    /// <summary>
    /// This and the next three flags are getter-only properties fixed to false, so no instance can
    /// ever report these qualifications as met.
    /// </summary>
    public bool RuntimeLaunchModeVerified => false;

    public bool NativeQualified => false;

    public bool MutationAuthorized => false;

    public bool Atomic => false;

    public override string ToString() =>
        "OBS reviewed release correspondence (not runtime or mutation qualification)";
}
