/*
 * Disables one current-user Run-key startup value as a transactional tweak and can put it back.
 * Detection captures the value and hashes it into a fingerprint. Backup recaptures it, requires
 * the same fingerprint, writes the definition and snapshot as schema-1 JSON, and records the
 * transaction, build and architecture as prepared state. Apply and then verify run only against
 * that prepared state, and apply runs at most once per backup. Rollback needs only the artifact:
 * it restores the exact snapshot when the value is now absent, then re-reads it to confirm.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Startup;

[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class DisableStartupRegistryEntryTweak : ITweak
{
    /// <summary>
    /// Target of every capture, disable and restore; it is validated in the constructor, so no
    /// instance exists for a non-Run or non-current-user value.
    /// </summary>
    private readonly StartupRegistryEntryDefinition _definition;
    private readonly Func<RegistryValueSnapshot> _capture;
    private readonly Action _disable;
    private readonly Action<RegistryValueSnapshot> _restore;
    private readonly Func<RegistryValueSnapshot, bool> _matches;
    /// <summary>
    /// Cleared at the start of each backup and set only when that backup succeeds; apply and verify
    /// compare their context and detection with it.
    /// </summary>
    private PreparedState? _prepared;
    /// <summary>
    /// Set once apply passes its checks, so a second apply with the same backup is blocked and
    /// verify refuses to run before any apply.
    /// </summary>
    private bool _applyAttempted;

    /// <summary>
    /// Binds all four Registry delegates to one store built from the same definition.
    /// </summary>
    public DisableStartupRegistryEntryTweak(StartupRegistryEntryDefinition definition)
        : this(definition, new StartupRegistryEntryStore(definition))
    {
    }

    private DisableStartupRegistryEntryTweak(
        StartupRegistryEntryDefinition definition,
        StartupRegistryEntryStore store)
        : this(definition, store.Capture, store.Disable, store.Restore, store.Matches)
    {
    }

    /// <summary>
    /// Takes any capture, disable, restore and match functions, but still validates the definition
    /// first, so every construction path enforces the same target rules.
    /// </summary>
    internal DisableStartupRegistryEntryTweak(
        StartupRegistryEntryDefinition definition,
        Func<RegistryValueSnapshot> capture,
        Action disable,
        Action<RegistryValueSnapshot> restore,
        Func<RegistryValueSnapshot, bool> matches)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _definition.Validate();
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _disable = disable ?? throw new ArgumentNullException(nameof(disable));
        _restore = restore ?? throw new ArgumentNullException(nameof(restore));
        _matches = matches ?? throw new ArgumentNullException(nameof(matches));
        // Metadata.Id is the definition Id, which rollback and backup reading compare against the
        // artifact.
        Metadata = new TweakMetadata
        {
            Id = _definition.Id,
            Name = "Disable startup entry: " + _definition.DisplayName,
            Description = "Removes one explicitly selected current-user Run entry while preserving its exact Registry value for rollback.",
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "The entry was enumerated from the current-user Windows Run key.",
                "MOLDS startup policy requires explicit selection, exact backup, verification, and restore support."
            ]
        };
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Reports Applicable when the value exists and AlreadyCompliant when it is absent; both
    /// results carry the fingerprint that backup and apply later compare exactly.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RegistryValueSnapshot current = _capture();
        return ValueTask.FromResult(current.Existed
            ? TweakDetection.Applicable(
                "The selected startup value is present in the current-user Run key; effective launch behavior and other startup sources are not verified.",
                Fingerprint(current))
            : TweakDetection.AlreadyCompliant(
                "The selected startup entry is already absent from the current-user Run key.",
                Fingerprint(current)));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Reset before any check can throw, so a failed backup leaves no stale prepared state and
        // a later apply is blocked.
        _prepared = null;
        _applyAttempted = false;
        cancellationToken.ThrowIfCancellationRequested();
        if (context.TransactionId == Guid.Empty || string.IsNullOrWhiteSpace(context.System.Architecture) ||
            detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidOperationException("An admissible detection, transaction and architecture are required for startup backup.");
        }

        RegistryValueSnapshot captured = _capture();
        // The backup must hold exactly the value detection saw; if the value's data changed in
        // between, the two hashes differ and no backup is produced.
        if (!string.Equals(detection.StateFingerprint, Fingerprint(captured), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The exact startup value changed between detection and backup.");
        }

        BackupArtifact backup = new()
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new StartupRegistryEntryBackup(_definition, captured))
        };
        backup = backup with
        {
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "CurrentUserStartupRegistry",
                ["source"] = _definition.Source
            }
        };
        // Reading the fresh artifact back through the same validation as rollback means the
        // prepared snapshot is what rollback would see; a payload that fails validation throws
        // before any prepared state is set.
        RegistryValueSnapshot backedUp = ReadBackup(backup).Snapshot;
        cancellationToken.ThrowIfCancellationRequested();
        _prepared = new PreparedState(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            detection.StateFingerprint,
            backedUp);
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Blocked when the context or detection differs from the prepared backup, or when apply
        // already ran for it.
        if (!PreparedMatches(context, detection) || _applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an unused startup backup from the same admissible detection, transaction, build and architecture."));
        }
        RegistryValueSnapshot current = _capture();
        // A third capture must still equal the backed-up fingerprint; the null-forgiving access
        // holds because the check above passed only with prepared state present.
        if (!string.Equals(Fingerprint(current), _prepared!.Fingerprint, StringComparison.Ordinal))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The exact startup value changed after backup; no entry was deleted."));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Set before the delete, so a second apply stays blocked even if the disable call throws.
        _applyAttempted = true;
        // An AlreadyCompliant detection reaches here with the value absent, so success is reported
        // without any write.
        if (!current.Existed)
        {
            return ValueTask.FromResult(OperationResult.Ok(
                "The startup value was already absent; no deletion was required."));
        }
        _disable();
        return ValueTask.FromResult(OperationResult.Ok(
            "The selected current-user startup entry was disabled. An already running process is not terminated."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!PreparedMatches(context, detection) || !_applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Verification requires a corresponding prepared startup attempt from the same detection and context."));
        }
        // Success depends only on a fresh read showing the value absent, which also covers the
        // case where apply deleted nothing.
        return ValueTask.FromResult(!_capture().Existed
            ? OperationResult.Ok("The selected startup entry is absent and the change was verified.")
            : OperationResult.Fail("The selected startup entry is still present after the apply step."));
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // Reading the backup checks its schema, structure and snapshot and that it matches the
        // artifact's TweakId; the comparison below then ties it to this tweak's target.
        StartupRegistryEntryBackup prior = ReadBackup(backup);
        if (!string.Equals(prior.Definition.Id, Metadata.Id, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The startup backup belongs to a different target.");
        }

        try
        {
            RegistryValueSnapshot fresh = _capture();
            // When the current value hashes the same as the backed-up one, e.g. the value was
            // absent before and still is, nothing is written.
            if (string.Equals(Fingerprint(fresh), Fingerprint(prior.Snapshot), StringComparison.Ordinal))
            {
                return ValueTask.FromResult(OperationResult.Ok(
                    "The exact previous startup value is already present; no restore write was required."));
            }
            // Restore only fills an absence; a value that is present but different is left as it
            // is.
            if (fresh.Existed)
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "The startup value no longer matches the MOLDS-applied absence; the external replacement was preserved and the original was not restored."));
            }
        }
        catch (Exception ex)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The fresh startup value could not be compared (" + ex.GetType().Name + "); no restore write was made."));
        }

        // A write failure is held rather than returned at once, so the final state is still read
        // and both outcomes go into one result.
        Exception? writeException = null;
        try
        {
            _restore(prior.Snapshot);
        }
        catch (Exception ex)
        {
            writeException = ex;
        }

        bool matches;
        // Checks whether the Registry now holds exactly the backed-up snapshot, whether or not the
        // write reported an error.
        try { matches = _matches(prior.Snapshot); }
        catch (Exception ex)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Startup restoration could not be verified ({ex.GetType().Name}); write outcome: {writeException?.GetType().Name ?? "completed"}."));
        }
        if (writeException is not null)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Startup restoration reported a write failure ({writeException.GetType().Name}); exact final state matched: {matches}."));
        }
        return ValueTask.FromResult(matches
            ? OperationResult.Ok("The exact previous startup Registry value was restored and verified.")
            : OperationResult.Fail("The previous startup Registry value could not be restored exactly."));
    }

    /// <summary>
    /// True only when a backup prepared state, the transaction Id is non-empty and equal, the
    /// detection is admissible with the prepared fingerprint, and the OS version string and
    /// architecture match.
    /// </summary>
    private bool PreparedMatches(TweakExecutionContext context, TweakDetection detection)
    {
        PreparedState? prepared = _prepared;
        bool baseline = prepared is not null &&
                        context.TransactionId != Guid.Empty &&
                        context.TransactionId == prepared.TransactionId &&
                        detection.Applicability is Applicability.Applicable or Applicability.AlreadyCompliant;
        return baseline &&
            string.Equals(detection.StateFingerprint, prepared!.Fingerprint, StringComparison.Ordinal) &&
            string.Equals(context.System.OperatingSystemVersion.ToString(), prepared.Build, StringComparison.Ordinal) &&
            string.Equals(context.System.Architecture, prepared.Architecture, StringComparison.Ordinal);
    }
    /// <summary>
    /// Produces the uppercase hex SHA-256 of the snapshot's JSON form, so two snapshots match only
    /// when they serialize identically, including presence, kind and value.
    /// </summary>
    private static string Fingerprint(RegistryValueSnapshot snapshot)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot)));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Rebuilds a tweak from an artifact alone, taking its target from the stored definition, so
    /// rollback does not need the original instance.
    /// </summary>
    public static DisableStartupRegistryEntryTweak CreateFromBackup(BackupArtifact artifact)
    {
        StartupRegistryEntryBackup backup = ReadBackup(artifact);
        if (!string.Equals(backup.Definition.Id, artifact.TweakId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The startup backup identity is inconsistent.");
        }
        return new DisableStartupRegistryEntryTweak(backup.Definition);
    }

    /// <summary>
    /// Checks the raw JSON shape before deserializing, so missing, duplicated or wrongly typed
    /// fields are rejected instead of defaulting silently.
    /// </summary>
    private static StartupRegistryEntryBackup ReadBackup(BackupArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (artifact.SchemaVersion != 1)
        {
            throw new InvalidDataException("The startup Registry backup schema is unsupported.");
        }

        using JsonDocument document = JsonDocument.Parse(artifact.PayloadJson);
        JsonElement root = document.RootElement;
        JsonElement definition = RequireProperty(root, nameof(StartupRegistryEntryBackup.Definition));
        // Each of the six text fields must appear exactly once as a non-blank JSON string.
        foreach (string field in new[] {
            nameof(StartupRegistryEntryDefinition.Id), nameof(StartupRegistryEntryDefinition.DisplayName),
            nameof(StartupRegistryEntryDefinition.KeyPath), nameof(StartupRegistryEntryDefinition.ValueName),
            nameof(StartupRegistryEntryDefinition.Scope), nameof(StartupRegistryEntryDefinition.Source) })
        {
            JsonElement element = RequireProperty(definition, field);
            if (element.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(element.GetString()))
            {
                throw new InvalidDataException("The startup backup has an incomplete target.");
            }
        }
        // Hive and View only need to be present here; their values are checked by deserialization
        // and then by Validate.
        RequireProperty(definition, nameof(StartupRegistryEntryDefinition.Hive));
        RequireProperty(definition, nameof(StartupRegistryEntryDefinition.View));
        JsonElement original = RequireProperty(root, nameof(StartupRegistryEntryBackup.Snapshot));
        JsonElement existed = RequireProperty(original, nameof(RegistryValueSnapshot.Existed));
        if (existed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The startup original has no explicit presence state.");
        }
        RequireProperty(original, nameof(RegistryValueSnapshot.Kind));
        JsonElement value = RequireProperty(original, nameof(RegistryValueSnapshot.Value));
        // Requiring each property name found exactly once rejects an object whose names repeat.
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty field in value.EnumerateObject())
            {
                RequireProperty(value, field.Name);
            }
        }
        // The same repeat check is applied to every property of the definition, including ones not
        // named above.
        foreach (JsonProperty field in definition.EnumerateObject())
        {
            RequireProperty(definition, field.Name);
        }
        var backup = JsonSerializer.Deserialize<StartupRegistryEntryBackup>(artifact.PayloadJson);
        if (backup is null)
        {
            throw new InvalidDataException("The startup Registry backup could not be read.");
        }
        backup.Definition.Validate();
        if (!string.Equals(backup.Definition.Id, artifact.TweakId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The startup backup identity is inconsistent.");
        }
        ValidateSnapshot(backup.Snapshot);
        return backup;
    }

    /// <summary>An exact snapshot has its data in the one field its kind uses, or none when absent.</summary>
    private static void ValidateSnapshot(RegistryValueSnapshot snapshot) =>
        ExactRegistryValueStore.ValidateSnapshot(snapshot);

    /// <summary>
    /// Matching uses NameEquals, so the name must match exactly; zero or several matches both
    /// throw, as does a non-object root.
    /// </summary>
    private static JsonElement RequireProperty(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The startup backup is not a material object.");
        }
        JsonProperty[] fields = root.EnumerateObject().Where(field => field.NameEquals(name)).ToArray();
        if (fields.Length != 1)
        {
            throw new InvalidDataException("The startup backup has missing or duplicate material fields.");
        }
        return fields[0].Value;
    }

    private static bool ValidBinary(string? value)
    {
        if (value is null) return false;
        try { Convert.FromBase64String(value); return true; }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// Values captured by a successful backup, against which apply and verify check their own
    /// context and detection.
    /// </summary>
    private sealed record PreparedState(Guid TransactionId, string Build, string Architecture, string Fingerprint, RegistryValueSnapshot Original);
}
