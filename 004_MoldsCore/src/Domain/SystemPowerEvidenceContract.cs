/*
 * Converts system-power evidence between snapshot objects and a string-keyed capability
 * dictionary, and reads it back with checks for consistency. Writing validates the snapshot,
 * refuses keys that differ from a canonical key only by casing, then stores three canonical
 * strings plus two legacy "True"/"False" entries. Reading finds each canonical key
 * case-insensitively, flags missing, duplicate or miscased entries, parses the values and checks
 * status against facts. Any failure yields an Unknown-fact snapshot marked Missing or Ambiguous.
 * Projection then compares the canonical facts with legacy booleans and clears any fact that
 * disagrees.
 */
using Molds.Core.Domain;

namespace Molds.Core.Domain;

public static class SystemPowerEvidenceContract
{
    /// <summary>
    /// The three canonical keys carry enum names as strings; the two legacy keys carry only "True"
    /// or "False", written and read by the boolean helpers below.
    /// </summary>
    public const string StatusCapabilityKey = "SystemPowerEvidenceStatus";
    public const string BatteryPresenceCapabilityKey = "BatteryPresenceEvidence";
    public const string ExternalPowerCapabilityKey = "ExternalPowerEvidence";
    public const string LegacyBatteryPresentCapabilityKey = "BatteryPresent";
    public const string LegacyExternalPowerCapabilityKey = "ExternalPower";

    /// <summary>
    /// Each output string matches its enum member name exactly, and the matching TryParse method
    /// accepts exactly these spellings, so a written value always parses back. An undefined enum
    /// value throws instead of producing text.
    /// </summary>
    public static string Serialize(SystemPowerEvidenceStatus value) => value switch
    {
        SystemPowerEvidenceStatus.Complete => "Complete",
        SystemPowerEvidenceStatus.Partial => "Partial",
        SystemPowerEvidenceStatus.Unknown => "Unknown",
        SystemPowerEvidenceStatus.Missing => "Missing",
        SystemPowerEvidenceStatus.Ambiguous => "Ambiguous",
        SystemPowerEvidenceStatus.DetectionError => "DetectionError",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unsupported system-power evidence status."),
    };

    public static string Serialize(BatteryPresenceEvidence value) => value switch
    {
        BatteryPresenceEvidence.Present => "Present",
        BatteryPresenceEvidence.Absent => "Absent",
        BatteryPresenceEvidence.Unknown => "Unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unsupported battery-presence evidence."),
    };

    public static string Serialize(ExternalPowerEvidence value) => value switch
    {
        ExternalPowerEvidence.Connected => "Connected",
        ExternalPowerEvidence.Disconnected => "Disconnected",
        ExternalPowerEvidence.Unknown => "Unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unsupported external-power evidence."),
    };

    public static string Serialize(BatteryChargePercentEvidenceStatus value) => value switch
    {
        BatteryChargePercentEvidenceStatus.Known => "Known",
        BatteryChargePercentEvidenceStatus.Unknown => "Unknown",
        BatteryChargePercentEvidenceStatus.NotApplicable => "NotApplicable",
        BatteryChargePercentEvidenceStatus.Invalid => "Invalid",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unsupported battery-percent evidence status."),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "complete" or null fails. On failure the out value
    /// is still set to Complete, so callers must check the returned bool before using it.
    /// </summary>
    public static bool TryParseStatus(string? value, out SystemPowerEvidenceStatus status)
    {
        status = value switch
        {
            "Complete" => SystemPowerEvidenceStatus.Complete,
            "Partial" => SystemPowerEvidenceStatus.Partial,
            "Unknown" => SystemPowerEvidenceStatus.Unknown,
            "Missing" => SystemPowerEvidenceStatus.Missing,
            "Ambiguous" => SystemPowerEvidenceStatus.Ambiguous,
            "DetectionError" => SystemPowerEvidenceStatus.DetectionError,
            _ => SystemPowerEvidenceStatus.Complete,
        };
        // The returned bool repeats the switch's labels, so adding a status means updating both
        // lists.
        return value is "Complete" or "Partial" or "Unknown" or "Missing" or "Ambiguous" or "DetectionError";
    }

    /// <summary>
    /// Same contract as TryParseStatus: exact spellings only, and a fallback of Present that is
    /// meaningless when false is returned.
    /// </summary>
    public static bool TryParseBatteryPresence(string? value, out BatteryPresenceEvidence evidence)
    {
        evidence = value switch
        {
            "Present" => BatteryPresenceEvidence.Present,
            "Absent" => BatteryPresenceEvidence.Absent,
            "Unknown" => BatteryPresenceEvidence.Unknown,
            _ => BatteryPresenceEvidence.Present,
        };
        return value is "Present" or "Absent" or "Unknown";
    }

    /// <summary>
    /// Unrecognised input sets Connected as a placeholder and returns false.
    /// </summary>
    public static bool TryParseExternalPower(string? value, out ExternalPowerEvidence evidence)
    {
        evidence = value switch
        {
            "Connected" => ExternalPowerEvidence.Connected,
            "Disconnected" => ExternalPowerEvidence.Disconnected,
            "Unknown" => ExternalPowerEvidence.Unknown,
            _ => ExternalPowerEvidence.Connected,
        };
        return value is "Connected" or "Disconnected" or "Unknown";
    }

    /// <summary>
    /// Unrecognised input sets Known as a placeholder and returns false.
    /// </summary>
    public static bool TryParseBatteryPercentStatus(string? value, out BatteryChargePercentEvidenceStatus status)
    {
        status = value switch
        {
            "Known" => BatteryChargePercentEvidenceStatus.Known,
            "Unknown" => BatteryChargePercentEvidenceStatus.Unknown,
            "NotApplicable" => BatteryChargePercentEvidenceStatus.NotApplicable,
            "Invalid" => BatteryChargePercentEvidenceStatus.Invalid,
            _ => BatteryChargePercentEvidenceStatus.Known,
        };
        return value is "Known" or "Unknown" or "NotApplicable" or "Invalid";
    }

    public static IReadOnlyDictionary<string, string> CreateCapabilities(SystemPowerEvidenceSnapshot snapshot)
    {
        // An ordinal comparer keeps the new dictionary's lookups case-sensitive, matching the
        // exact-casing rule the readers enforce.
        var capabilities = new Dictionary<string, string>(StringComparer.Ordinal);
        WriteCapabilities(capabilities, snapshot);
        return capabilities;
    }

    /// <summary>
    /// Both checks and the key scan run before any write, so a thrown exception leaves the caller's
    /// dictionary untouched. For example, a Complete snapshot with Absent battery and Disconnected
    /// power throws here. Exactly cased existing entries are overwritten.
    /// </summary>
    public static void WriteCapabilities(IDictionary<string, string> capabilities, SystemPowerEvidenceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Status == SystemPowerEvidenceStatus.Missing
            || !AreStatusAndFactsCompatible(snapshot.Status, snapshot.BatteryPresence, snapshot.ExternalPower))
        {
            throw new ArgumentException("Missing or internally inconsistent system-power evidence cannot be published.", nameof(snapshot));
        }

        // A key such as "batterypresenceevidence" would otherwise sit beside the written key and
        // make ReadCapabilities report a duplicate, so it is rejected instead. Legacy keys are not
        // scanned here.
        RejectAlternateCanonicalKeys(capabilities);
        capabilities[StatusCapabilityKey] = Serialize(snapshot.Status);
        capabilities[BatteryPresenceCapabilityKey] = Serialize(snapshot.BatteryPresence);
        capabilities[ExternalPowerCapabilityKey] = Serialize(snapshot.ExternalPower);
        // A null legacy value removes any stale entry rather than leaving an old "True" or "False"
        // behind.
        WriteLegacyBoolean(capabilities, LegacyBatteryPresentCapabilityKey, snapshot.HasBattery);
        WriteLegacyBoolean(capabilities, LegacyExternalPowerCapabilityKey, snapshot.IsOnExternalPower);
    }

    /// <summary>
    /// Checks run in a fixed order: all keys absent gives Missing; then any structural problem
    /// gives Ambiguous; then parse failure; then status-fact mismatch. Battery percent is never
    /// stored, so it is rebuilt below rather than read.
    /// </summary>
    public static SystemPowerEvidenceSnapshot ReadCapabilities(IReadOnlyDictionary<string, string> capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        var status = ReadCanonicalValue(capabilities, StatusCapabilityKey);
        var battery = ReadCanonicalValue(capabilities, BatteryPresenceCapabilityKey);
        var external = ReadCanonicalValue(capabilities, ExternalPowerCapabilityKey);
        var allMissing = true;
        var anyMissing = false;
        var diagnostics = SystemPowerEvidenceDiagnostic.None;
        // Diagnostics from all three keys are merged, so one Ambiguous result can report both a
        // duplicate and a casing mismatch.
        foreach (var value in new[] { status, battery, external })
        {
            allMissing &= !value.Exists;
            anyMissing |= !value.Exists;
            diagnostics |= value.Diagnostics;
        }

        if (allMissing)
        {
            return CreateUnavailable(
                SystemPowerEvidenceStatus.Missing,
                SystemPowerEvidenceDiagnostic.CanonicalCapabilitiesMissing);
        }

        // For example, only the status key present means anyMissing is true and allMissing false,
        // so this flag is added and the result becomes Ambiguous.
        if (anyMissing)
        {
            diagnostics |= SystemPowerEvidenceDiagnostic.CanonicalCapabilitiesPartial;
        }

        // A miscased key still returns its value, but any diagnostic here stops the read before
        // parsing, so that value is never used.
        if (diagnostics != SystemPowerEvidenceDiagnostic.None)
        {
            return CreateUnavailable(SystemPowerEvidenceStatus.Ambiguous, diagnostics);
        }

        // The || chain stops at the first failure; the parsed values are used only when all three
        // parsed.
        if (!TryParseStatus(status.Value, out var parsedStatus)
            || !TryParseBatteryPresence(battery.Value, out var parsedBattery)
            || !TryParseExternalPower(external.Value, out var parsedExternal))
        {
            return CreateUnavailable(
                SystemPowerEvidenceStatus.Ambiguous,
                SystemPowerEvidenceDiagnostic.CanonicalCapabilityInvalid);
        }

        // WriteCapabilities never publishes Missing, so a stored "Missing" counts as a mismatch. A
        // stored "Ambiguous" passes with any facts and comes back with no diagnostics.
        if (parsedStatus == SystemPowerEvidenceStatus.Missing
            || !AreStatusAndFactsCompatible(parsedStatus, parsedBattery, parsedExternal))
        {
            return CreateUnavailable(
                SystemPowerEvidenceStatus.Ambiguous,
                SystemPowerEvidenceDiagnostic.CanonicalStatusFactMismatch);
        }

        return new SystemPowerEvidenceSnapshot(
            parsedStatus,
            parsedBattery,
            parsedExternal,
            parsedBattery == BatteryPresenceEvidence.Absent ? BatteryChargePercentEvidenceStatus.NotApplicable : BatteryChargePercentEvidenceStatus.Unknown,
            null,
            SystemPowerEvidenceDiagnostic.None);
    }

    /// <summary>
    /// Facts are exposed only for Complete or Partial status. When status is Missing, legacy values
    /// are ignored entirely and cannot raise a conflict. In every other status each fact is
    /// compared against the legacy profile and the legacy capability key.
    /// </summary>
    public static SystemPowerEvidenceProjection ProjectCapabilities(
        IReadOnlyDictionary<string, string> capabilities,
        PowerSourceProfile? legacyPowerSource)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        var snapshot = ReadCapabilities(capabilities);
        bool? hasBattery = snapshot.Status is SystemPowerEvidenceStatus.Complete or SystemPowerEvidenceStatus.Partial
            ? snapshot.HasBattery
            : null;
        bool? isOnExternalPower = snapshot.Status is SystemPowerEvidenceStatus.Complete or SystemPowerEvidenceStatus.Partial
            ? snapshot.IsOnExternalPower
            : null;
        var diagnostics = snapshot.Diagnostics;

        if (snapshot.Status != SystemPowerEvidenceStatus.Missing)
        {
            // For example, canonical true with a legacy profile of false yields null and adds
            // LegacyPowerConflict. An Unknown status with a legacy "True" also conflicts, because
            // canonical is null.
            hasBattery = AdjudicateLegacyProjection(
                hasBattery,
                legacyPowerSource?.HasBattery,
                ReadLegacyBoolean(capabilities, LegacyBatteryPresentCapabilityKey),
                ref diagnostics);
            isOnExternalPower = AdjudicateLegacyProjection(
                isOnExternalPower,
                legacyPowerSource?.IsOnExternalPower,
                ReadLegacyBoolean(capabilities, LegacyExternalPowerCapabilityKey),
                ref diagnostics);
        }

        return new SystemPowerEvidenceProjection(snapshot, hasBattery, isOnExternalPower, diagnostics);
    }

    /// <summary>
    /// Returns null unless the snapshot allows a legacy profile. The two ! dereferences below rely
    /// on that flag meaning both facts have values, otherwise .Value throws.
    /// </summary>
    public static PowerSourceProfile? CreateLegacyPowerSourceProfile(SystemPowerEvidenceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!snapshot.CanPopulateLegacyPowerSourceProfile)
        {
            return null;
        }

        var hasBattery = snapshot.HasBattery!.Value;
        var onExternalPower = snapshot.IsOnExternalPower!.Value;
        // Percent is carried over only for a present battery with a Known percent status; every
        // other combination gives null.
        var batteryPercent = snapshot.BatteryPresence != BatteryPresenceEvidence.Present
            || snapshot.BatteryPercentStatus != BatteryChargePercentEvidenceStatus.Known
            ? null
            : snapshot.BatteryPercent;
        return new PowerSourceProfile(hasBattery, onExternalPower, batteryPercent);
    }

    /// <summary>
    /// Rules per status: Complete needs both facts known and forbids an absent battery with
    /// disconnected power. Partial needs exactly one fact known, for example Present with Unknown.
    /// Unknown, Missing and DetectionError need both facts Unknown. Ambiguous accepts anything. An
    /// undefined status fails.
    /// </summary>
    private static bool AreStatusAndFactsCompatible(
        SystemPowerEvidenceStatus status,
        BatteryPresenceEvidence battery,
        ExternalPowerEvidence external)
    {
        var batteryKnown = battery != BatteryPresenceEvidence.Unknown;
        var externalKnown = external != ExternalPowerEvidence.Unknown;
        return status switch
        {
            SystemPowerEvidenceStatus.Complete => batteryKnown
                && externalKnown
                && !(battery == BatteryPresenceEvidence.Absent && external == ExternalPowerEvidence.Disconnected),
            SystemPowerEvidenceStatus.Partial => batteryKnown ^ externalKnown,
            SystemPowerEvidenceStatus.Unknown => battery == BatteryPresenceEvidence.Unknown && external == ExternalPowerEvidence.Unknown,
            SystemPowerEvidenceStatus.Missing => battery == BatteryPresenceEvidence.Unknown && external == ExternalPowerEvidence.Unknown,
            SystemPowerEvidenceStatus.Ambiguous => true,
            SystemPowerEvidenceStatus.DetectionError => battery == BatteryPresenceEvidence.Unknown && external == ExternalPowerEvidence.Unknown,
            _ => false,
        };
    }

    /// <summary>
    /// Builds the fallback snapshot used for every read failure: both facts and percent status
    /// Unknown, percent null, and the caller's status and diagnostics.
    /// </summary>
    private static SystemPowerEvidenceSnapshot CreateUnavailable(
        SystemPowerEvidenceStatus status,
        SystemPowerEvidenceDiagnostic diagnostics)
    {
        return new SystemPowerEvidenceSnapshot(
            status,
            BatteryPresenceEvidence.Unknown,
            ExternalPowerEvidence.Unknown,
            BatteryChargePercentEvidenceStatus.Unknown,
            null,
            diagnostics);
    }

    /// <summary>
    /// Throws on the first key that equals a canonical key ignoring case but not exactly. Exact
    /// matches are allowed through so they can be overwritten.
    /// </summary>
    private static void RejectAlternateCanonicalKeys(IEnumerable<KeyValuePair<string, string>> capabilities)
    {
        foreach (var pair in capabilities)
        {
            if (IsAlternateKey(pair.Key, StatusCapabilityKey)
                || IsAlternateKey(pair.Key, BatteryPresenceCapabilityKey)
                || IsAlternateKey(pair.Key, ExternalPowerCapabilityKey))
            {
                throw new ArgumentException("Canonical system-power capability keys require exact ordinal casing.", nameof(capabilities));
            }
        }
    }

    private static void WriteLegacyBoolean(IDictionary<string, string> capabilities, string key, bool? value)
    {
        if (value.HasValue)
        {
            // bool.TrueString and FalseString give "True" and "False", the only spellings
            // ReadLegacyBoolean accepts.
            capabilities[key] = value.Value ? bool.TrueString : bool.FalseString;
        }
        else
        {
            capabilities.Remove(key);
        }
    }

    private static CanonicalValue ReadCanonicalValue(
        IReadOnlyDictionary<string, string> capabilities,
        string canonicalKey)
    {
        // Scans every pair because the dictionary may be case-sensitive and hold both
        // "ExternalPowerEvidence" and "externalpowerevidence". The comparison covers the whole
        // key, so the legacy key "ExternalPower" never matches "ExternalPowerEvidence".
        var matches = capabilities
            .Where(pair => pair.Key is not null && pair.Key.Equals(canonicalKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            return CanonicalValue.Missing;
        }

        // With several matches no single value can be chosen, so Value is null and only the
        // duplicate flag is set.
        if (matches.Length > 1)
        {
            return new CanonicalValue(
                true,
                null,
                SystemPowerEvidenceDiagnostic.CanonicalCapabilityDuplicate);
        }

        // A single miscased key keeps its value but is flagged, which ReadCapabilities treats as
        // Ambiguous.
        if (!matches[0].Key.Equals(canonicalKey, StringComparison.Ordinal))
        {
            return new CanonicalValue(
                true,
                matches[0].Value,
                SystemPowerEvidenceDiagnostic.CanonicalCapabilityCasingMismatch);
        }

        return new CanonicalValue(true, matches[0].Value, SystemPowerEvidenceDiagnostic.None);
    }

    /// <summary>
    /// True only for a non-null key that equals the canonical key ignoring case but differs in
    /// exact casing.
    /// </summary>
    private static bool IsAlternateKey(string candidate, string canonical)
    {
        return candidate is not null
            && candidate.Equals(canonical, StringComparison.OrdinalIgnoreCase)
            && !candidate.Equals(canonical, StringComparison.Ordinal);
    }

    /// <summary>
    /// A legacy source conflicts when it has a value that is not equal to a present canonical
    /// value, or the canonical value is null. A legacy capability that is present but invalid
    /// always conflicts. With no legacy data, or with agreeing data, the canonical value passes
    /// through unchanged.
    /// </summary>
    private static bool? AdjudicateLegacyProjection(
        bool? canonicalValue,
        bool? legacyProfileValue,
        LegacyBooleanValue legacyCapabilityValue,
        ref SystemPowerEvidenceDiagnostic diagnostics)
    {
        var conflicts = (legacyProfileValue.HasValue && (!canonicalValue.HasValue || legacyProfileValue.Value != canonicalValue.Value))
            || (legacyCapabilityValue.Exists && (!legacyCapabilityValue.IsValid || !canonicalValue.HasValue || legacyCapabilityValue.Value != canonicalValue.Value));
        if (!conflicts)
        {
            return canonicalValue;
        }

        diagnostics |= SystemPowerEvidenceDiagnostic.LegacyPowerConflict;
        return null;
    }

    /// <summary>
    /// Duplicate or miscased matches count as present but invalid. Only exact "True" or "False"
    /// values are valid, so "true" or "1" is invalid and forces a conflict.
    /// </summary>
    private static LegacyBooleanValue ReadLegacyBoolean(IReadOnlyDictionary<string, string> capabilities, string canonicalKey)
    {
        var matches = capabilities
            .Where(pair => pair.Key is not null && pair.Key.Equals(canonicalKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            return LegacyBooleanValue.Missing;
        }

        if (matches.Length != 1 || !matches[0].Key.Equals(canonicalKey, StringComparison.Ordinal))
        {
            return new LegacyBooleanValue(true, false, false);
        }

        return matches[0].Value switch
        {
            "True" => new LegacyBooleanValue(true, true, true),
            "False" => new LegacyBooleanValue(true, true, false),
            _ => new LegacyBooleanValue(true, false, false),
        };
    }

    /// <summary>
    /// Exists separates an absent key from one that exists with a null value, as in the duplicate
    /// case.
    /// </summary>
    private readonly record struct CanonicalValue(
        bool Exists,
        string? Value,
        SystemPowerEvidenceDiagnostic Diagnostics)
    {
        public static CanonicalValue Missing => new CanonicalValue(false, null, SystemPowerEvidenceDiagnostic.None);
    }

    /// <summary>
    /// Exists with IsValid false marks an entry that must count as a conflict. Value is meaningful
    /// only when both flags are true.
    /// </summary>
    private readonly record struct LegacyBooleanValue(
        bool Exists,
        bool IsValid,
        bool Value)
    {
        public static LegacyBooleanValue Missing => new LegacyBooleanValue(false, false, false);
    }
}
