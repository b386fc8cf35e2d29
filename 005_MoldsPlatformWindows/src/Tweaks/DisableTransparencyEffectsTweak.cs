/*
 * Disables the current user's Windows transparency effects by holding the EnableTransparency value
 * under the Personalize key at DWORD 0, and keeps enough state to undo the change. The public
 * constructor and the testing factory send every lifecycle call to a shared registry-preference
 * tweak. The internal delegate constructor instead runs this file's own detect, backup, apply,
 * verify and rollback logic over injected capture, write and compare functions. On that delegate
 * path the calls must come in order: DetectAsync yields a fingerprint, CaptureBackupAsync checks
 * it and stores a prepared record, ApplyAsync writes at most once, and VerifyAsync needs an
 * earlier apply.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Presentation;
using Molds.Platform.Windows.Registry;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Tweaks;

[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class DisableTransparencyEffectsTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// The exact target state: the key exists and the value is a DWORD of 0. Verification needs a
    /// fingerprint match with it, and rollback requires the live state to still equal it before
    /// writing.
    /// </summary>
    private static readonly TransparencyEffectsState DisabledState =
        new(
            true,
            ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord, 0));

    /// <summary>
    /// Non-null when built by the public constructor or the testing factory. It is null only after
    /// the delegate constructor, and then each lifecycle method uses the four delegates below.
    /// </summary>
    private readonly CurrentUserRegistryPreferenceTweak? _contextual;
    private readonly Func<TransparencyEffectsState> _capture;
    private readonly Action _disable;
    private readonly Action<TransparencyEffectsState> _restore;
    private readonly Func<TransparencyEffectsState, bool> _matches;
    /// <summary>
    /// Cleared at the start of each delegate-path backup and set only once that backup passes every
    /// check. ApplyAsync and VerifyAsync are blocked unless the caller's context and detection
    /// match it.
    /// </summary>
    private PreparedState? _prepared;
    /// <summary>
    /// Makes apply one-shot per backup. It is set before the write, so a disable that throws still
    /// blocks a second apply, and VerifyAsync refuses to run until it is true.
    /// </summary>
    private bool _applyAttempted;

    /// <summary>
    /// Builds a store over the single transparency target, so every call goes through the
    /// contextual path.
    /// </summary>
    public DisableTransparencyEffectsTweak()
        : this(new CurrentUserRegistryPreferenceGroupStore(TransparencyTargets()))
    {
    }

    /// <summary>
    /// Auto-property initializers run before any constructor body, so the private constructor can
    /// already pass Metadata to the shared tweak.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "ui.disable-transparency-effects",
        Name = "Disable Windows transparency effects",
        Description = "Turns off the documented current-user transparency preference to reduce optional Windows visual effects. This is a visual preference, not a guaranteed FPS or latency improvement.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence = ["https://learn.microsoft.com/windows/apps/develop/settings/settings-common"]
    };

    private DisableTransparencyEffectsTweak(CurrentUserRegistryPreferenceGroupStore store)
    {
        // Besides the three detection and apply messages, it passes ReadBackup as the backup
        // reader and a mapping from a parsed backup to the targets plus the one-key preference
        // state.
        _contextual = new CurrentUserRegistryPreferenceTweak(
            Metadata,
            store,
            "Windows transparency effects are already disabled for the current user.",
            "Windows transparency effects are enabled or not explicitly disabled for the current user.",
            "Windows transparency effects were disabled for the current user.",
            null,
            null,
            null,
            backup => ReadBackup(backup),
            null,
            backup => (TransparencyTargets(), ToPreferenceState(ReadBackup(backup))));
    }

    /// <summary>
    /// Converts the flat state into the group store's shape: one Personalize key whose existence
    /// flag is copied, holding one EnableTransparency value snapshot.
    /// </summary>
    private static CurrentUserRegistryPreferenceState ToPreferenceState(
        TransparencyEffectsState state) =>
        new(
            [
                new CurrentUserRegistryKeyState(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    state.KeyExisted,
                    [
                        new CurrentUserRegistryValueState(
                            "EnableTransparency",
                            state.EnableTransparency)
                    ])
            ]);

    /// <summary>
    /// Rejects any null delegate before the store is built, then wraps the injected registry
    /// functions so tests exercise the contextual path without touching the real registry.
    /// </summary>
    internal static DisableTransparencyEffectsTweak CreateContextualForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return new DisableTransparencyEffectsTweak(
            new CurrentUserRegistryPreferenceGroupStore(
                TransparencyTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Returns a new one-element array on each call, naming the Personalize key, the
    /// EnableTransparency value and the desired value 0.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] TransparencyTargets() =>
    [
        new(
            "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
            "EnableTransparency",
            0)
    ];

    /// <summary>
    /// Reports the same single HKCU value whatever the context holds.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(
        TweakExecutionContext context) =>
        [
            MutationTarget.RegistryValue(
                "HKCU",
                "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                "EnableTransparency")
        ];

    /// <summary>
    /// Leaves _contextual null, which switches every lifecycle method to the delegate-driven
    /// branch.
    /// </summary>
    internal DisableTransparencyEffectsTweak(
        Func<TransparencyEffectsState> capture,
        Action disable,
        Action<TransparencyEffectsState> restore,
        Func<TransparencyEffectsState, bool> matches)
    {
        _capture = capture;
        _disable = disable;
        _restore = restore;
        _matches = matches;
    }

    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (_contextual is not null)
        {
            return _contextual.DetectAsync(context, cancellationToken);
        }

        // The fingerprint returned with the detection is what CaptureBackupAsync and ApplyAsync
        // later compare against fresh captures.
        cancellationToken.ThrowIfCancellationRequested();
        var state = _capture();
        return ValueTask.FromResult(
            state.IsDisabled
                ? TweakDetection.AlreadyCompliant(
                    "Windows transparency effects are already disabled for the current user.",
                    Fingerprint(state))
                : TweakDetection.Applicable(
                    "Windows transparency effects are enabled or not explicitly disabled for the current user.",
                    Fingerprint(state)));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_contextual is not null)
        {
            return _contextual.CaptureBackupAsync(context, detection, cancellationToken);
        }

        // Reset first, so a backup that throws partway leaves no preparation that a later apply
        // could use.
        _prepared = null;
        _applyAttempted = false;
        cancellationToken.ThrowIfCancellationRequested();
        // An empty transaction id or blank architecture would make the later PreparedMatches
        // comparison meaningless, so both are refused here along with any detection that is
        // neither applicable nor already compliant.
        if (context.TransactionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(context.System.Architecture) ||
            detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidOperationException(
                "An admissible detection, nonempty transaction and architecture are required for transparency backup.");
        }

        var current = _capture();
        // A fresh capture must hash to the detection's fingerprint, which ties the backup to the
        // exact state that was detected.
        if (!string.Equals(detection.StateFingerprint, Fingerprint(current), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The complete transparency representation changed between detection and backup.");
        }

        // The payload is the default JSON serialization of the captured state; ReadBackup later
        // requires exactly the property names of this state and its value snapshot.
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(current),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\EnableTransparency"
            }
        };
        // A cancellation here still leaves _prepared null, because the record is stored only on
        // the next step.
        cancellationToken.ThrowIfCancellationRequested();
        // Reading the just-built artifact back through ReadBackup means a payload the parser would
        // reject throws now, before any preparation is recorded.
        _prepared = new PreparedState(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            detection.StateFingerprint,
            ReadBackup(backup));

        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_contextual is not null)
        {
            return _contextual.ApplyAsync(context, detection, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Blocks when the context or detection differs from the backup, or when this backup was
        // already used for an apply.
        if (!PreparedMatches(context, detection) || _applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an unused transparency backup from the same admissible detection, transaction, build and architecture."));
        }

        var current = _capture();
        // A third capture guards the gap between backup and write; a different hash means
        // something else changed the value, so nothing is written.
        if (!string.Equals(Fingerprint(current), _prepared!.Fingerprint, StringComparison.Ordinal))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The complete transparency representation changed after backup; no setting was written."));
        }

        cancellationToken.ThrowIfCancellationRequested();
        _applyAttempted = true;
        // An already compliant state counts as the single attempt but needs no write.
        if (current.IsDisabled)
        {
            return ValueTask.FromResult(OperationResult.Ok(
                "Transparency was already disabled; no write was required."));
        }

        _disable();
        return ValueTask.FromResult(OperationResult.Ok(
            "Windows transparency effects were disabled for the current user."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_contextual is not null)
        {
            return _contextual.VerifyAsync(context, detection, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Verification is meaningful only after ApplyAsync marked an attempt for this same
        // prepared context.
        if (!PreparedMatches(context, detection) || !_applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Verification requires a transparency attempt from the same prepared detection and context."));
        }

        var observed = _capture();
        // Exact fingerprint equality means any other kind, value or key-existence flag fails, for
        // example a QWORD 0 or a missing key, and the failure message then shows the observed
        // state.
        return ValueTask.FromResult(
            string.Equals(Fingerprint(observed), Fingerprint(DisabledState), StringComparison.Ordinal)
            ? OperationResult.Ok("The disabled Windows transparency state was verified.")
            : OperationResult.Fail($"Windows transparency verification returned {Format(observed)}."));
    }

    /// <summary>
    /// All conditions must hold: a stored preparation, a non-empty matching transaction id, an
    /// admissible applicability, the same fingerprint, and the same OS version string and
    /// architecture.
    /// </summary>
    private bool PreparedMatches(TweakExecutionContext context, TweakDetection detection) =>
        _prepared is { } prepared &&
        context.TransactionId != Guid.Empty &&
        context.TransactionId == prepared.TransactionId &&
        detection.Applicability is Applicability.Applicable or Applicability.AlreadyCompliant &&
        string.Equals(detection.StateFingerprint, prepared.Fingerprint, StringComparison.Ordinal) &&
        string.Equals(context.System.OperatingSystemVersion.ToString(), prepared.Build, StringComparison.Ordinal) &&
        string.Equals(context.System.Architecture, prepared.Architecture, StringComparison.Ordinal);

    /// <summary>
    /// Hashes the state's JSON with SHA-256 and returns uppercase hex, so two states match only
    /// when they serialize identically.
    /// </summary>
    private static string Fingerprint(TransparencyEffectsState state) =>
        Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state))));

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        if (_contextual is not null)
        {
            return _contextual.RollbackAsync(context, backup, cancellationToken);
        }

        // Rollback relies only on the backup artifact and not on _prepared, so it can run in a
        // later instance. A malformed backup throws here, before the try block.
        var original = ReadBackup(backup);
        try
        {
            // A preexisting target state is not proof that this operation caused it. Among other
            // states, an originally present EnableTransparency value can be equal to the reviewed
            // disabled value and, combined with an absent or empty parent key, resembles a state
            // MOLDS created. Deleting it by exact equality alone could erase an external write made
            // in the application-to-recovery window.
            if (_matches(original))
            {
                return ValueTask.FromResult(OperationResult.Ok(
                    "The previous Windows transparency state is already present; no restore write was required."));
            }

            // With the original not present, a restore is allowed only when the live state still
            // equals the disabled state.
            if (!string.Equals(
                    Fingerprint(_capture()),
                    Fingerprint(DisabledState),
                    StringComparison.Ordinal))
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Restore blocked before mutation because the current transparency state no longer matches the MOLDS-applied state; the external change was preserved and the original state was not restored."));
            }
        }
        catch (Exception exception)
        {
            // A failure while reading or comparing is reported as blocked and no restore is
            // written.
            return ValueTask.FromResult(OperationResult.Blocked(
                $"The fresh transparency state could not be compared ({exception.GetType().Name}); no restore write was made."));
        }

        // A failed write is recorded rather than returned, so the final state is still checked and
        // both outcomes are reported.
        string? writeFailure = null;
        try
        {
            _restore(original);
        }
        catch (Exception exception)
        {
            writeFailure = exception.GetType().Name;
        }

        bool matches;
        try
        {
            // Re-reads the live state after the write attempt; a throw here is reported together
            // with the write outcome.
            matches = _matches(original);
        }
        catch (Exception exception)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Windows transparency restore could not be verified ({exception.GetType().Name}); write outcome: {writeFailure ?? "completed"}."));
        }

        // A write failure is reported as a failure even when the final state happens to match.
        if (writeFailure is not null)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Windows transparency restoration reported a write failure ({writeFailure}); exact final state matched: {matches}."));
        }

        return ValueTask.FromResult(matches
            ? OperationResult.Ok("The exact previous Windows transparency state was restored and verified.")
            : OperationResult.Fail("The exact previous Windows transparency state could not be restored."));
    }

    /// <summary>
    /// Reads a schema-1 transparency backup of this tweak: the key-existence flag and the exact
    /// EnableTransparency snapshot, each field present exactly once and well formed. An absent key
    /// cannot hold a value.
    /// </summary>
    private TransparencyEffectsState ReadBackup(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Identity, schema 1, the exact scope string and a non-blank payload are checked before
        // any JSON parsing.
        if (backup.SchemaVersion != 1 ||
            !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) ||
            backup.Metadata is null ||
            !backup.Metadata.TryGetValue("scope", out var scope) ||
            scope != @"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\EnableTransparency" ||
            string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The transparency backup identity, schema or scope is unsupported.");
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        var keyExisted = RequireBoolean(root, "KeyExisted");
        var snapshotElement = RequireProperty(root, "EnableTransparency");
        var existed = RequireBoolean(snapshotElement, "Existed");
        var kindElement = RequireProperty(snapshotElement, "Kind");
        // The kind must be null or a JSON number that fits an Int32 and names a defined
        // RegistryValueKind; a string or an undefined number is rejected.
        RegistryValueKind? kind = kindElement.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.Number when kindElement.TryGetInt32(out var number) && Enum.IsDefined((RegistryValueKind)number) => (RegistryValueKind)number,
            _ => throw new InvalidDataException("The transparency backup has a malformed value kind."),
        };
        var valueElement = RequireProperty(snapshotElement, "Value");
        RegistryCapturedValue? value = null;
        // A null Value is accepted as is; an object must carry all five captured-value fields,
        // each exactly once.
        if (valueElement.ValueKind != JsonValueKind.Null)
        {
            // Accepts only null or a JSON string, so a number in a text field is rejected rather
            // than converted.
            string? Text(string name)
            {
                var field = RequireProperty(valueElement, name);
                return field.ValueKind switch
                {
                    JsonValueKind.Null => null,
                    JsonValueKind.String => field.GetString(),
                    _ => throw new InvalidDataException("The transparency backup has a malformed text field."),
                };
            }

            // Non-null numeric fields are read with the JsonElement getters, which throw if the
            // element is not a number of the right size.
            var dword = RequireProperty(valueElement, "DWordValue");
            var qword = RequireProperty(valueElement, "QWordValue");
            var multi = RequireProperty(valueElement, "MultiStringValue");
            var binary = Text("BinaryBase64");
            // Binary material must decode as Base64, so a damaged backup fails here instead of
            // during restore.
            if (binary is not null && !ValidBinary(binary))
            {
                throw new InvalidDataException("The transparency backup has malformed binary material.");
            }

            value = new RegistryCapturedValue(
                Text("StringValue"),
                dword.ValueKind == JsonValueKind.Null ? null : dword.GetInt32(),
                qword.ValueKind == JsonValueKind.Null ? null : qword.GetInt64(),
                multi.ValueKind == JsonValueKind.Null ? null : multi.Deserialize<string[]>(),
                binary);
        }

        // Shared snapshot validation runs first; the key-presence rule below is specific to this
        // tweak.
        var snapshot = new RegistryValueSnapshot(existed, kind, value);
        ExactRegistryValueStore.ValidateSnapshot(snapshot);
        if (!keyExisted && snapshot.Existed)
        {
            throw new InvalidDataException("An absent transparency key cannot hold a value.");
        }

        return new TransparencyEffectsState(keyExisted, snapshot);
    }

    private static JsonElement RequireProperty(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The transparency backup is not an object.");
        }

        // JsonDocument keeps duplicate property names, so counting matches catches both a missing
        // name (zero) and a repeated name (two or more).
        var fields = root.EnumerateObject().Where(property => property.NameEquals(name)).ToArray();
        if (fields.Length != 1)
        {
            throw new InvalidDataException("The transparency backup has missing or duplicate material fields.");
        }

        return fields[0].Value;
    }

    private static bool RequireBoolean(JsonElement root, string name)
    {
        var value = RequireProperty(root, name);
        // Only JSON true or false is accepted; strings such as "true" and the numbers 0 or 1
        // throw.
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The transparency backup has a malformed Boolean field.");
        }

        return value.GetBoolean();
    }

    private static bool ValidBinary(string? value)
    {
        // A null string is invalid; decoding is used only as a format check and its bytes are
        // discarded.
        if (value is null)
        {
            return false;
        }

        try
        {
            Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string Format(TransparencyEffectsState state)
    {
        var value = state.EnableTransparency;
        // For example, an existing key with DWORD 1 renders as
        // keyExisted=True;enableTransparency=DWord:1, a string value as String:non-DWORD, and a
        // missing value as absent.
        var rendered = !value.Existed
            ? "absent"
            : $"{value.Kind}:{value.Value?.DWordValue?.ToString() ?? "non-DWORD"}";
        return $"keyExisted={state.KeyExisted};enableTransparency={rendered}";
    }

    /// <summary>
    /// Captures the transaction, build, architecture and fingerprint that later calls must match,
    /// and the parsed original state.
    /// </summary>
    private sealed record PreparedState(
        Guid TransactionId,
        string Build,
        string Architecture,
        string Fingerprint,
        TransparencyEffectsState Original);
}
