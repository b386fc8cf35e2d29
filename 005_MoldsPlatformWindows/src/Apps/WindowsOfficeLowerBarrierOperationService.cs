/*
 * Records that serialize a captured browser policy state: an optimization level, a local-machine
 * Registry context and a JSON state string, optionally tagged with an application id and a
 * domain-join flag. The second record pairs that capture with file observations taken before and
 * after it and the timestamps bracketing the Registry read. Deserialization rejects unknown JSON
 * members.
 */
using System.Text.Json.Serialization;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationBrowserPolicyOriginal(
    ApplicationOptimizationLevel Level,
    LocalMachineRegistryPreferenceContext Context,
    string StateJson)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ApplicationId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? EdgeAdDomainJoined { get; init; }

    /// <summary>
    /// Fixed text replaces the record's generated ToString, so logging an instance never prints
    /// StateJson or the other members.
    /// </summary>
    public override string ToString() =>
        $"Acquired browser policy original (not mutation authority)";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationBrowserPolicyFileOriginal(
    ApplicationBrowserPolicyOriginal Registry,
    ApplicationNativeReadContextObservation FileBefore,
    ApplicationNativeReadContextObservation FileAfter,
    long RegistryStartedTimestamp,
    long RegistryEndedTimestamp)
{
    public override string ToString() =>
        "Bracketed browser Registry/file original (not mutation authority)";
}
