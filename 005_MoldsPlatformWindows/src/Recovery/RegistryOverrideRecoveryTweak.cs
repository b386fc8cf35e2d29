/*
 * Inspects declared Registry overrides without ever writing them. Detection reads the targets
 * through a capture function, checks that the snapshot covers exactly the declared selection, and
 * reports which values exist. Backup capture throws, and apply and verify return Blocked. Rollback
 * strictly validates a stored backup payload, rereads current state and compares each entry. It
 * returns Ok only when every value already matches, and never writes. Targets are identified by
 * path and value name joined with a NUL and compared case-insensitively, so the same identity rule
 * governs construction, snapshot validation and rollback lookups.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recovery;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class RegistryOverrideRecoveryTweak : ITweak
{
    /// <summary>
    /// Copied from the caller's list, non-empty, and unique by case-insensitive path and value
    /// identity.
    /// </summary>
    private readonly IReadOnlyList<RegistryOverrideTarget> _targets;
    private readonly WindowsRegistryOverrideStore _store;
    /// <summary>
    /// When set, replaces the default detection; an Applicable result from it has its message
    /// swapped for DeferredMessage.
    /// </summary>
    private readonly Func<RegistryOverrideSnapshot, TweakDetection>? _detectionFactory;
    /// <summary>
    /// Defaults to the store's Capture method, and both detection and rollback read current state
    /// through it.
    /// </summary>
    private readonly Func<IReadOnlyCollection<RegistryOverrideTarget>, RegistryOverrideSnapshot> _capture;
    private const string DeferredMessage = "Read-only inspection: override removal and exact recovery remain unavailable until state ownership is qualified.";

    public RegistryOverrideRecoveryTweak(TweakMetadata metadata,
        IReadOnlyList<RegistryOverrideTarget> targets,
        WindowsRegistryOverrideStore? store = null,
        Func<RegistryOverrideSnapshot, TweakDetection>? detectionFactory = null,
        Func<IReadOnlyCollection<RegistryOverrideTarget>, RegistryOverrideSnapshot>? capture = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Whatever the caller passed, the metadata is forced to NonReversible, no restart and the
        // deferred description, matching the fact that no member writes.
        Metadata = metadata with { Reversibility = Reversibility.NonReversible, RequiresRestart = false, Description = DeferredMessage };
        ArgumentNullException.ThrowIfNull(targets);
        var copy = targets.ToArray();
        if (copy.Length == 0) throw new ArgumentException("At least one declared Registry recovery target is required.", nameof(targets));
        // Case-insensitive, so "A\B"/"x" and "a\b"/"X" count as the same target and the second is
        // rejected as a duplicate.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in copy)
            if (target is null || string.IsNullOrWhiteSpace(target.Path) || string.IsNullOrWhiteSpace(target.ValueName)
                || target.Path.Contains('\0') || target.ValueName.Contains('\0') || !identities.Add(TargetIdentity(target.Path, target.ValueName)))
                throw new ArgumentException("Registry recovery targets must be complete and unique.", nameof(targets));
        _targets = copy;
        _store = store ?? new WindowsRegistryOverrideStore();
        _detectionFactory = detectionFactory;
        _capture = capture ?? _store.Capture;
    }

    public TweakMetadata Metadata { get; }
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An InvalidDataException from snapshot validation is not caught here and reaches the
        // caller.
        var capture = ReadSelection();
        if (_detectionFactory is not null)
        {
            var value = _detectionFactory(capture);
            // NotApplicable, Blocked and AlreadyCompliant results from the factory pass through
            // unchanged.
            return ValueTask.FromResult(value.Applicability == Applicability.Applicable ? value with { Message = DeferredMessage } : value);
        }
        // The default detection lists each existing value as "Path\ValueName" and joins them with
        // "|" as the detection payload; if none exist, the tweak is already compliant.
        var present = capture.Entries.Where(static entry => entry.Snapshot.Existed)
            .Select(static entry => entry.Path + "\\" + entry.ValueName).ToArray();
        return ValueTask.FromResult(present.Length == 0
            ? TweakDetection.AlreadyCompliant("No selected explicit Registry override is present.")
            : TweakDetection.Applicable(DeferredMessage, string.Join("|", present)));
    }
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    { cancellationToken.ThrowIfCancellationRequested(); throw new InvalidOperationException(DeferredMessage); }
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    { cancellationToken.ThrowIfCancellationRequested(); return ValueTask.FromResult(OperationResult.Blocked(DeferredMessage)); }
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    { cancellationToken.ThrowIfCancellationRequested(); return ValueTask.FromResult(OperationResult.Blocked(DeferredMessage)); }
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // Backup validation sits outside the try block, so an invalid backup throws
        // InvalidDataException instead of returning Fail.
        var captured = ReadValidatedBackup(backup);
        try
        {
            // Both the backup and the current snapshot have passed ValidateSelection, so each
            // backed-up identity is a key here.
            var current = ReadSelection().Entries.ToDictionary(static e => TargetIdentity(e.Path, e.ValueName), StringComparer.OrdinalIgnoreCase);
            // Equality is judged on the JSON form of each snapshot, so presence, kind and material
            // must all agree; one differing entry blocks the whole rollback.
            if (!captured.Entries.All(entry => JsonSerializer.Serialize(entry.Snapshot) == JsonSerializer.Serialize(current[TargetIdentity(entry.Path, entry.ValueName)].Snapshot)))
                return ValueTask.FromResult(OperationResult.Blocked("Selected values differ from the backup and were preserved. Exact recovery remains unavailable; no writes were performed."));
        }
        catch (Exception)
        {
            // Any failure while reading or comparing becomes a Fail result rather than an
            // exception.
            return ValueTask.FromResult(OperationResult.Fail("Read-only comparison could not be completed; no writes were performed and recovery remains unverified."));
        }
        return ValueTask.FromResult(OperationResult.Ok("Selected values already match the backup; no writes were performed. Container, historical context and runtime recovery are not verified."));
    }

    internal RegistryOverrideSnapshot ReadValidatedBackup(BackupArtifact backup)
    {
        // Only schema version 1 backups that belong to this tweak's id and have a non-blank
        // payload are accepted.
        if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 1 || string.IsNullOrWhiteSpace(backup.PayloadJson))
            throw new InvalidDataException("The Registry recovery backup identity/schema is invalid.");
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            // RequireFields demands exactly the named fields, so an extra root property such as a
            // comment field makes the backup invalid.
            RequireFields(document.RootElement, "Entries");
            var entriesElement = document.RootElement.GetProperty("Entries");
            // The entry count must equal the target count; which targets the entries name is
            // checked later by ValidateSelection.
            if (entriesElement.ValueKind != JsonValueKind.Array || entriesElement.GetArrayLength() != _targets.Count)
                throw new InvalidDataException("The Registry recovery backup does not cover its declared targets.");
            foreach (var entry in entriesElement.EnumerateArray())
            {
                RequireFields(entry, "Path", "ValueName", "Snapshot");
                if (entry.GetProperty("Path").ValueKind != JsonValueKind.String || entry.GetProperty("ValueName").ValueKind != JsonValueKind.String)
                    throw new InvalidDataException("A Registry recovery target identity is incomplete.");
                var snapshot = entry.GetProperty("Snapshot");
                RequireFields(snapshot, "Existed", "Kind", "Value");
                var existed = snapshot.GetProperty("Existed").ValueKind;
                if (existed != JsonValueKind.True && existed != JsonValueKind.False)
                    throw new InvalidDataException("Registry value presence was not acquired.");
                var captured = snapshot.GetProperty("Value");
                // Value may be JSON null (an absent value); otherwise it must be an object with
                // exactly the five material fields.
                if (captured.ValueKind != JsonValueKind.Null)
                    RequireFields(captured, "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
            }
            // Deserialization runs only after the structural pass, and its result still goes
            // through identity and material validation.
            var state = JsonSerializer.Deserialize<RegistryOverrideSnapshot>(backup.PayloadJson) ?? throw new InvalidDataException("The Registry recovery backup could not be read.");
            return ValidateSelection(state);
        }
        catch (JsonException exception) { throw new InvalidDataException("The Registry recovery backup is malformed or incomplete.", exception); }
    }

    private RegistryOverrideSnapshot ReadSelection() => ValidateSelection(_capture(_targets));
    private RegistryOverrideSnapshot ValidateSelection(RegistryOverrideSnapshot state)
    {
        // With the count equal, every entry inside the expected set and no duplicates allowed, the
        // entries cover each declared target exactly once.
        if (state is null || state.Entries is null || state.Entries.Count != _targets.Count)
            throw new InvalidDataException("The Registry snapshot does not cover the declared selection.");
        var expected = _targets.Select(static t => TargetIdentity(t.Path, t.ValueName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in state.Entries)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.ValueName)
                || entry.Path.Contains('\0') || entry.ValueName.Contains('\0') || !expected.Contains(TargetIdentity(entry.Path, entry.ValueName))
                || !observed.Add(TargetIdentity(entry.Path, entry.ValueName)) || entry.Snapshot is null)
                throw new InvalidDataException("Registry recovery targets are missing, duplicated or outside the declared selection.");
            ValidateMaterial(entry.Snapshot);
        }
        return state;
    }
    /// <summary>
    /// An absent value carries neither kind nor data; a present one carries its kind and data in
    /// exactly the one field that kind uses.
    /// </summary>
    private static void ValidateMaterial(RegistryValueSnapshot snapshot)
    {
        if (!snapshot.Existed)
        {
            if (snapshot.Kind is not null || snapshot.Value is not null)
                throw new InvalidDataException("An absent Registry recovery value has contradictory material.");
            return;
        }
        var value = snapshot.Value ?? throw new InvalidDataException("A present Registry recovery value has no material.");
        // Counts the non-null material fields; exactly one is allowed, so a DWord with both
        // DWordValue and an empty StringValue is rejected.
        var populated = (value.StringValue is not null ? 1 : 0) + (value.DWordValue is not null ? 1 : 0) +
            (value.QWordValue is not null ? 1 : 0) + (value.MultiStringValue is not null ? 1 : 0) + (value.BinaryBase64 is not null ? 1 : 0);
        // ExpandString shares StringValue with String, MultiString also rejects null elements, and
        // a null or other kind never matches.
        var matches = snapshot.Kind switch
        {
            Microsoft.Win32.RegistryValueKind.String or Microsoft.Win32.RegistryValueKind.ExpandString => value.StringValue is not null,
            Microsoft.Win32.RegistryValueKind.DWord => value.DWordValue is not null,
            Microsoft.Win32.RegistryValueKind.QWord => value.QWordValue is not null,
            Microsoft.Win32.RegistryValueKind.MultiString => value.MultiStringValue is not null && !value.MultiStringValue.Contains(null),
            Microsoft.Win32.RegistryValueKind.Binary => value.BinaryBase64 is not null,
            _ => false,
        };
        if (!matches || populated != 1)
            throw new InvalidDataException("A present Registry recovery value has ambiguous or unsupported material.");
    }

    /// <summary>
    /// Because NUL is rejected in both parts, "a"+"bc" and "ab"+"c" produce different identities.
    /// </summary>
    private static string TargetIdentity(string path, string name) => path + "\0" + name;
    /// <summary>
    /// Names must match exactly (ordinal). A repeated property is rejected, and the final count
    /// check catches any named field that is missing.
    /// </summary>
    private static void RequireFields(JsonElement item, params string[] names)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A Registry recovery backup object is incomplete.");
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in item.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !observed.Add(property.Name))
                throw new InvalidDataException("A Registry recovery backup contains unexpected or duplicate fields.");
        }
        if (observed.Count != names.Length)
            throw new InvalidDataException("A Registry recovery backup contains missing fields.");
    }
}
