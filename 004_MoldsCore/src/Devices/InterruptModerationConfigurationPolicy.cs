/*
 * Validates one interrupt moderation observation and builds a plan that sets its logical value to
 * "0" or "1". Freeze is the gate for every path: it rejects anything outside one fixed shape and
 * normalises the digests and value list. Prepare and StateSha256 both hash that frozen form, so
 * their state hashes agree.
 */
using System.Globalization;
using System.Text;
using Molds.Core.Execution;

namespace Molds.Core.Devices;

public static class InterruptModerationConfigurationPolicy
{
    /// <summary>
    /// An invalid observation throws before any hashing. The desired state keeps the original's
    /// digests and timestamps and changes only its logical and raw values.
    /// </summary>
    public static InterruptModerationConfigurationPlan Prepare(
        InterruptModerationConfigurationObservation observation,
        bool enabled)
    {
        var original = Freeze(observation);
        string logical = enabled ? "1" : "0";
        // RawBase64 is recomputed from the new value, so the desired state keeps the
        // raw-to-logical pairing that Freeze requires.
        var desired = original with
        {
            LogicalValue = logical,
            RawBase64 = CanonicalRaw(logical)
        };
        // Context binds the context, driver and schema digests, and resource binds adapter and
        // property. Each has its own tag line, so the two inputs differ even when the digests
        // match.
        var context = BoundResourceMutationEvidence.Hash(
            "molds-interrupt-moderation-configuration-context-v1\n" +
            original.ContextSha256 + '\n' + original.DriverSha256 + '\n' + original.SchemaSha256);
        var resource = BoundResourceMutationEvidence.Hash(
            "molds-interrupt-moderation-configuration-resource-v1\n" +
            original.AdapterSha256 + '\n' + original.PropertySha256);
        return new InterruptModerationConfigurationPlan(
            original,
            desired,
            context,
            resource,
            HashFrozen(original),
            HashFrozen(desired));
    }

    /// <summary>
    /// For an equal observation this returns the value Prepare stores as OriginalStateSha256, so a
    /// later reading can be compared with a plan.
    /// </summary>
    public static string StateSha256(InterruptModerationConfigurationObservation observation) =>
        HashFrozen(Freeze(observation));

    public static InterruptModerationConfigurationObservation Freeze(
        InterruptModerationConfigurationObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // Digests are checked before the shape is, so a malformed digest is reported first.
        var context = Digest(observation.ContextSha256);
        var adapter = Digest(observation.AdapterSha256);
        var driver = Digest(observation.DriverSha256);
        var property = Digest(observation.PropertySha256);
        var schema = Digest(observation.SchemaSha256);
        // Only kind 1, a value of "0" or "1", and exactly that value's canonical raw encoding
        // pass.
        if (observation.RegistryKeyword != "*InterruptModeration" ||
            observation.NativeKind != 1 ||
            observation.LogicalValue is not ("0" or "1") ||
            observation.RawBase64 != CanonicalRaw(observation.LogicalValue))
        {
            throw new InvalidDataException(
                "Interrupt Moderation requires the exact supported canonical REG_SZ configuration shape.");
        }
        // Both instants must be set and carry a zero offset, and finish may not come before start.
        // Equal instants pass.
        if (observation.StartedAtUtc == default || observation.FinishedAtUtc == default ||
            observation.StartedAtUtc.Offset != TimeSpan.Zero ||
            observation.FinishedAtUtc.Offset != TimeSpan.Zero ||
            observation.FinishedAtUtc < observation.StartedAtUtc)
        {
            throw new InvalidDataException("The acquired Interrupt Moderation interval is incomplete or invalid.");
        }
        var source = observation.ValidValues;
        if (source is not { Count: 2 })
            throw new InvalidDataException("The acquired Interrupt Moderation enumeration must contain exactly zero and one.");
        var values = new List<string>(capacity: 2);
        foreach (var value in source)
        {
            // Count is checked again during enumeration, so a source that reports two items but
            // yields three, or yields a duplicate, fails. The check after the loop catches a
            // source that yields fewer.
            if (values.Count == 2 || value is not ("0" or "1") ||
                values.Contains(value, StringComparer.Ordinal))
            {
                throw new InvalidDataException("The actual Interrupt Moderation enumeration is ambiguous or outside its bound.");
            }
            values.Add(value);
        }
        if (values.Count != 2)
            throw new InvalidDataException("The acquired Interrupt Moderation enumeration is incomplete.");
        // A valid order such as ["1","0"] becomes ["0","1"], so HashFrozen always sees one form.
        return observation with
        {
            ContextSha256 = context,
            AdapterSha256 = adapter,
            DriverSha256 = driver,
            PropertySha256 = property,
            SchemaSha256 = schema,
            ValidValues = Array.AsReadOnly(["0", "1"])
        };
    }

    private static string Digest(string? value)
    {
        // Exactly 64 hex characters are accepted, in either case. Upper-casing makes "ab…" and
        // "AB…" freeze to the same value.
        if (value is null || value.Length != 64 ||
            value.Any(static c => !Uri.IsHexDigit(c)))
        {
            throw new InvalidDataException(
                "The acquired Interrupt Moderation correlation digest is missing or malformed.");
        }
        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Gives the UTF-16LE bytes of the value plus a trailing NUL, in base64: "1" becomes 31 00 00
    /// 00, which is "MQAAAA==".
    /// </summary>
    private static string CanonicalRaw(string logical) =>
        Convert.ToBase64String(Encoding.Unicode.GetBytes(logical + '\0'));

    /// <summary>
    /// Timestamps are left out, so observations that differ only in when they were read hash alike.
    /// </summary>
    private static string HashFrozen(InterruptModerationConfigurationObservation observation) =>
        BoundResourceMutationEvidence.Hash(string.Join('\n',
            "molds-interrupt-moderation-configuration-state-v1",
            observation.ContextSha256,
            observation.AdapterSha256,
            observation.DriverSha256,
            observation.PropertySha256,
            observation.SchemaSha256,
            observation.RegistryKeyword,
            observation.NativeKind.ToString(CultureInfo.InvariantCulture),
            observation.RawBase64,
            observation.LogicalValue,
            string.Join(',', observation.ValidValues)));
}
