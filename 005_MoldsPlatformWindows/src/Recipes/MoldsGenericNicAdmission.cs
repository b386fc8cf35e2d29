/*
 * Demotes network adapter tweaks to diagnostic, read-only entries and runs restore checks that
 * only read. Restrict rewrites a tweak's metadata with a fixed limitation text. ObserveTwice reads
 * the current state twice and compares it with the recorded original. It reports the outcome as
 * blocked or failed and never writes anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

internal static class MoldsGenericNicAdmission
{
    internal const string CompositeId = "molds.network.hidden-power";
    internal const string NdisId = "molds.network.hidden-power.ndis";
    internal const string NicId = "molds.network.hidden-power.nic";
    internal const string NetworkClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    internal const string Limitation = "Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.";

    /// <summary>
    /// Matches four ids, NicId among them; NdisId and CompositeId do not match.
    /// </summary>
    internal static bool IsDynamic(string id) =>
        id is "molds.network.advanced-adapter" or "molds.network.disable-power-saving" or "molds.network.hidden-registry" or NicId;

    internal static TweakMetadata Restrict(TweakMetadata metadata)
    {
        // NIC and NDIS ids get their description replaced outright; any other id keeps its own
        // description with the limitation appended.
        var revised = metadata with
        {
            Classification = TweakClassification.HardwareSpecific,
            Decision = ProductDecision.Diagnostic,
            Reversibility = Reversibility.Simple,
            Description = metadata.Id is NicId or NdisId
                ? "Historical network Registry configuration. " + Limitation
                : metadata.Description + " " + Limitation
        };
        // Drops every exact-restore evidence entry by ordinal match, keeps the remaining entries
        // in order, and appends one caveat.
        revised = revised with { Evidence = metadata.Evidence
            .Where(item => !string.Equals(item, "MOLDS exact-state restore", StringComparison.Ordinal))
            .Append("Historical reference configuration observation; not qualified adapter identity, effective driver behavior or exact MOLDS recovery.")
            .ToArray() };
        return revised;
    }

    /// <summary>
    /// Exception types outside this list are not caught by ObserveTwice and propagate to its
    /// caller.
    /// </summary>
    internal static bool IsObservationFailure(Exception exception) => exception
        is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.SecurityException or
        InvalidOperationException or System.Text.Json.JsonException or NotSupportedException or ArgumentException or
        FormatException or OperationCanceledException;

    internal static void RequireFields(System.Text.Json.JsonElement element, params string[] names) =>
        MoldsRegistryBundleTweak.RequireFields(element, names);

    internal static OperationResult ObserveTwice<T>(T original, Func<T> capture)
    {
        var observations = new List<string>(2);
        var failed = false;
        // Exactly two attempts run even if the first throws, so the message always carries two
        // observations.
        for (var index = 0; index < 2; index++)
        {
            try
            {
                var current = capture();
                // Equality is judged on serialized JSON text, so it depends on how the serializer
                // renders both values.
                observations.Add(System.Text.Json.JsonSerializer.Serialize(current) == System.Text.Json.JsonSerializer.Serialize(original)
                    ? "Selected original material was observed."
                    : "Selected material differs from the historical original; it was preserved.");
            }
            catch (Exception exception) when (IsObservationFailure(exception))
            {
                failed = true;
                observations.Add("Read-only acquisition failed (" + exception.GetType().Name + ").");
            }
        }
        var message = "No restore writes were attempted. " + string.Join(" ", observations) + " " + Limitation;
        // Any failed read yields Fail; two successful reads yield Blocked, even when both match.
        // Example: an IOException on the first read followed by a matching second read gives Fail.
        return failed ? OperationResult.Fail(message) : OperationResult.Blocked(message);
    }
}
