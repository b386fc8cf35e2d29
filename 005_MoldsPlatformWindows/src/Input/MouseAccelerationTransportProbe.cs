/*
 * Checks that mouse acceleration settings survive a write-and-read-back cycle through the mutation
 * store: first for the live tuple, then for each of three stored string values, restoring the
 * original value after each one. Run reads the starting state once and compares every later read
 * against it. As it goes, it sends each step and the summaries to the persist callback. When a
 * step does not verify, Run throws and the catch records the exception type name. RestoreOriginal
 * then runs in the finally block, and a last read decides whether the end state matches the start.
 */
using System.Linq;
using System.Text.Json;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Input;

/// <summary>
/// One round trip of the transport probe: the named value (or "Logical" for the live tuple), its
/// original and candidate text, whether the candidate was read back and whether the original was
/// read back after the restore write.
/// </summary>
internal sealed record MouseTransportProbeStep(
    string Name,
    string Original,
    string Candidate,
    bool RoundTripVerified,
    bool OriginalRestored);

internal sealed record MouseTransportProbeResult(
    IReadOnlyList<MouseTransportProbeStep> Steps,
    bool FinalMatchesOriginal,
    string? Failure)
{
    /// <summary>
    /// True only with exactly four steps (the live tuple plus three stored names), all verified and
    /// restored, a matching final state and no failure; a run that throws partway leaves fewer
    /// steps and fails here.
    /// </summary>
    public bool Succeeded =>
        Steps.Count == 4 && Steps.All(step => step.RoundTripVerified && step.OriginalRestored) &&
        FinalMatchesOriginal && Failure is null;
}

internal static class MouseAccelerationTransportProbe
{
    private static readonly string[] PersistentNames = ["MouseSpeed", "MouseThreshold1", "MouseThreshold2"];

    internal static MouseTransportProbeResult Run(
        MouseAccelerationMutationStore store,
        Action<string, object?> persist,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(persist);
        var original = store.Read(token);
        persist("before", Summary(original));

        var steps = new List<MouseTransportProbeStep>();
        string? failure = null;
        try
        {
            var current = original.Logical;
            // The candidate always differs from the current tuple at least in acceleration level:
            // a current level of 0 yields 6/10/1, anything else yields 0/0/0.
            var candidate = current.AccelerationLevel == 0
                ? new MouseAccelerationState(6, 10, 1)
                : new MouseAccelerationState(0, 0, 0);
            store.Write("Logical", original, candidate, Snapshot(original, "MouseSpeed"), token);
            var roundTrip = store.Read(token);
            // The trip counts only if the live tuple took the candidate and the stored values
            // still match the original, compared as JSON text.
            var trip = roundTrip.Logical == candidate && SamePersistent(roundTrip, original);
            store.Write("Logical", roundTrip, current, Snapshot(roundTrip, "MouseSpeed"), token);
            var restored = store.Read(token);
            steps.Add(new("Logical", Describe(current), Describe(candidate), trip, restored.Logical == current && SamePersistent(restored, original)));
            persist("logical", steps[^1]);
            if (!steps[^1].RoundTripVerified || !steps[^1].OriginalRestored)
                throw new InvalidDataException("The live mouse tuple round trip was not confirmed.");

            foreach (var name in PersistentNames)
            {
                token.ThrowIfCancellationRequested();
                var beforeValue = store.Read(token);
                var saved = Snapshot(beforeValue, name);
                var neighbour = Neighbour(name, saved);
                var candidateSnapshot = ExactRegistryValueStore.CreateExistingSnapshot(Microsoft.Win32.RegistryValueKind.String, neighbour);
                // Writes the neighbouring string for this one name and passes the live tuple
                // unchanged, so a verified trip shows the stored value moved without disturbing
                // the tuple.
                store.Write(name, beforeValue, beforeValue.Logical, candidateSnapshot, token);
                var tripFrame = store.Read(token);
                var tripMatches = (Json(Snapshot(tripFrame, name)) == Json(candidateSnapshot)) &&
                    tripFrame.Logical == beforeValue.Logical;
                store.Write(name, tripFrame, tripFrame.Logical, saved, token);
                var restoredFrame = store.Read(token);
                steps.Add(new(name, Text(saved), Text(candidateSnapshot), tripMatches, SamePersistent(restoredFrame, original) && restoredFrame.Logical == original.Logical));
                persist(name, steps[^1]);
                if (!steps[^1].RoundTripVerified || !steps[^1].OriginalRestored)
                    throw new InvalidDataException("A stored mouse preference round trip was not confirmed.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || token.IsCancellationRequested)
        {
            failure = exception.GetType().Name;
        }
        finally
        {
            RestoreOriginal(store, original);
        }

        // Uses CancellationToken.None so the final check runs even after cancellation.
        var final = store.Read(CancellationToken.None);
        var finalMatches = final.Logical == original.Logical && SamePersistent(final, original);
        // An exception name takes precedence; otherwise a differing final state is reported as
        // FinalStateDiffers.
        var result = new MouseTransportProbeResult(steps.ToArray(), finalMatches, failure ?? (finalMatches ? null : "FinalStateDiffers"));
        persist("final", result);
        return result;
    }

    /// <summary>
    /// Restores a stored name only where its JSON snapshot differs, and rereads before every write
    /// so the store always gets the latest frame. The live tuple is restored last, with the current
    /// MouseSpeed snapshot carried forward.
    /// </summary>
    private static void RestoreOriginal(MouseAccelerationMutationStore store, MouseAccelerationNativeState original)
    {
        foreach (var name in PersistentNames)
        {
            var current = store.Read(CancellationToken.None);
            if (Json(Snapshot(current, name)) != Json(Snapshot(original, name)))
                store.Write(name, current, current.Logical, Snapshot(original, name), CancellationToken.None);
        }
        var beforeLogical = store.Read(CancellationToken.None);
        if (beforeLogical.Logical != original.Logical)
            store.Write("Logical", beforeLogical, original.Logical, Snapshot(beforeLogical, "MouseSpeed"), CancellationToken.None);
    }

    private static RegistryValueSnapshot Snapshot(MouseAccelerationNativeState frame, string name) =>
        frame.Persistent.Keys.SelectMany(key => key.Values).Single(value => value.ValueName == name).Snapshot;

    private static bool SamePersistent(MouseAccelerationNativeState left, MouseAccelerationNativeState right) =>
        Json(left.Persistent) == Json(right.Persistent);

    private static string Neighbour(string name, RegistryValueSnapshot? saved)
    {
        var text = saved is { Existed: true, Value.StringValue: { } value } ? value : null;
        var (normal, alternate) = name switch
        {
            "MouseThreshold1" => ("6", "0"),
            "MouseThreshold2" => ("10", "0"),
            _ => ("1", "0")
        };
        // Toggles between two strings: a saved "0" gives the normal value, anything else,
        // including an absent or non-string value, gives "0"; for MouseThreshold1 saved as "0" the
        // result is "6".
        return text == alternate ? normal : alternate;
    }

    private static object? Summary(MouseAccelerationNativeState frame) => new
    {
        Logical = Describe(frame.Logical),
        Registry = PersistentNames.Select(name => new { name, value = Text(Snapshot(frame, name)) }).ToArray(),
        Observation = frame.CallerObservationSha256
    };
    private static string Describe(MouseAccelerationState state) =>
        $"{state.Threshold1}/{state.Threshold2}/{state.AccelerationLevel}";
    private static string Text(RegistryValueSnapshot? snapshot) =>
        snapshot is { Existed: true, Value.StringValue: { } value } ? value : "(absent or non-string)";
    /// <summary>
    /// Serialises by runtime type with default options, so equality here means identical JSON text.
    /// </summary>
    private static string Json(object? value) =>
        JsonSerializer.Serialize<object?>(value, (JsonSerializerOptions?)null);
}
