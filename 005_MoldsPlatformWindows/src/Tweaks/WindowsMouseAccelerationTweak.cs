/*
 * Manages the user pointer-acceleration tuple (two thresholds and a level) through a detect,
 * backup, apply, verify and rollback sequence. Both the public and the reader-based constructors
 * assign a MouseAccelerationMutationHandler, and while it is non-null every ITweak method forwards
 * to it. The three-delegate constructor leaves it null, so calls run the in-class path instead.
 * That path reads through an injected capture delegate, writes through an injected setter, and
 * ties each step to the scope identity, transaction, OS version and architecture recorded at
 * backup. CaptureBackupAsync must precede ApplyAsync, which must precede VerifyAsync, and
 * RollbackAsync writes only after this instance attempted the change.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Input;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Read-only by default; compare-once apply and compare-once restore for the user pointer-acceleration tuple only.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsMouseAccelerationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Target tuple written by ApplyAsync and expected by VerifyAsync; RollbackAsync also requires
    /// the live tuple to equal it before writing the original back, so it only reverses the exact
    /// value this instance wrote.
    /// </summary>
    private static readonly MouseAccelerationState DisabledState = new(0, 0, 0);
    /// <summary>
    /// Shared refusal text, returned or thrown whenever no scope identity can be read or a prepared
    /// binding no longer matches.
    /// </summary>
    private const string UnqualifiedScope =
        "The SPI logical mouse tuple is readable, but caller/session scope and persistent-preference recovery are not qualified. This operation cannot claim exact restoration of the persisted representation. No mouse setting was changed.";
    private readonly Func<MouseAccelerationState> _capture;
    private readonly Action<MouseAccelerationState> _set;
    private readonly Func<string?> _scopeIdentity;
    /// <summary>
    /// When non-null, every ITweak method forwards here and the fields below stay unused.
    /// </summary>
    private readonly MouseAccelerationMutationHandler? _compound;
    /// <summary>
    /// Binding created by a successful CaptureBackupAsync; PreparedMatches and ScopeMatches compare
    /// later calls against it.
    /// </summary>
    private PreparedState? _prepared;
    /// <summary>
    /// Set once ApplyAsync passes its checks, so a second apply with the same backup is blocked and
    /// VerifyAsync is allowed to run.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Set just before the setter is called, so an attempt stays recorded even if the write throws;
    /// with _recovered false it blocks any new backup.
    /// </summary>
    private bool _attempted;
    /// <summary>
    /// Becomes true only when rollback finds or restores the backed-up tuple under the prepared
    /// binding; once true it stops a second restore write.
    /// </summary>
    private bool _recovered;

    /// <summary>
    /// Initial metadata; both constructors that assign the handler may replace it through a
    /// with-expression before use.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "input.windows-mouse-acceleration",
        Name = "Disable Windows mouse acceleration",
        Description =
            "Studies the Windows pointer-acceleration tuple. " +
            "Exact caller scope and persisted-preference recovery require qualification before changes are available.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence =
        [
            "https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfoa",
            "https://learn.microsoft.com/windows/win32/dxtecharts/taking-advantage-of-high-dpi-mouse-movement",
        ],
    };

    public WindowsMouseAccelerationTweak() : this(
        MouseAccelerationStore.Capture,
        MouseAccelerationStore.Set,
        () => null)
    {
        // The description is rewritten before CreateNative runs, so the handler receives the
        // updated metadata.
        if (NativeFamilyQualifications.MouseTransport == null)
        {
            Metadata = Metadata with
            {
                Reversibility = Reversibility.Simple,
                Description =
                    "Turns off Windows pointer acceleration (Enhance pointer precision): the live mouse tuple " +
                    "and the three stored mouse preferences are set to 0. Games using raw input may already " +
                    "ignore it. Restore returns the saved originals."
            };
        }
        // The base constructor passed a scope delegate returning null, so without this handler the
        // in-class path would block every call as unqualified.
        _compound = MouseAccelerationMutationHandler.CreateNative(Metadata);
    }

    /// <summary>
    /// Chains to the public constructor first, then replaces the native handler with a testing
    /// handler built from the supplied reader and writers.
    /// </summary>
    internal WindowsMouseAccelerationTweak(
        MouseAccelerationNativeStateReader reader,
        Action<MouseAccelerationState> setLogical,
        Action<CurrentUserRegistryPreferenceContext, string, RegistryValueSnapshot> writePersistent)
        : this()
    {
        Metadata = Metadata with { Reversibility = Reversibility.Simple };
        _compound = MouseAccelerationMutationHandler.CreateForTesting(
            Metadata,
            reader,
            setLogical,
            writePersistent,
            false);
    }

    /// <summary>
    /// Reports false whenever no handler is present.
    /// </summary>
    public bool SupportsResourceMutationEvidence => _compound?.SupportsResourceMutationEvidence ?? false;

    /// <summary>
    /// Builds a separate ITweak from the current metadata; it does not touch this instance's state.
    /// </summary>
    internal ITweak CreateWindowsDefaultReset() =>
        MouseAccelerationMutationHandler.CreateNativeWindowsDefaultReset(Metadata);

    internal WindowsMouseAccelerationTweak(
        Func<MouseAccelerationState> capture,
        Action<MouseAccelerationState> set,
        Func<string?> scopeIdentity)
    {
        // Leaves _compound null, so all ITweak calls on this instance use the delegates checked
        // here.
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _set = set ?? throw new ArgumentNullException(nameof(set));
        _scopeIdentity = scopeIdentity ?? throw new ArgumentNullException(nameof(scopeIdentity));
    }

    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        var compound = _compound;
        if (compound != null)
        {
            return compound.DetectAsync(context, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A null or blank scope identity blocks detection before the tuple is read.
        if (ReadScopeIdentity() == null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(UnqualifiedScope));
        }

        var state = CaptureValidated();
        // The fingerprint is what CaptureBackupAsync and ApplyAsync later compare ordinally; for
        // example a tuple of 6, 10 and 1 formats as "thresholds=6/10;level=1".
        var fingerprint = Format(state);
        return ValueTask.FromResult(state.IsEnabled
            ? TweakDetection.Applicable(
                $"Windows mouse acceleration is enabled ({fingerprint}). " +
                "Applications using raw input may ignore this setting.",
                fingerprint)
            : TweakDetection.AlreadyCompliant(
                $"Windows mouse acceleration is disabled ({fingerprint}).",
                fingerprint));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        var compound = _compound;
        if (compound != null)
        {
            return compound.CaptureBackupAsync(context, detection, cancellationToken);
        }

        // After an apply attempt that was never recovered, a fresh backup would overwrite the
        // original tuple this instance still owns, so it is refused.
        if (_attempted && !_recovered)
        {
            throw new InvalidOperationException("An unresolved mouse-setting attempt must be reviewed before a new backup.");
        }

        // Cleared before any check, so every early throw below leaves no usable binding behind.
        _prepared = null;
        cancellationToken.ThrowIfCancellationRequested();
        // Blocked or other detections carry no fingerprint to bind to.
        if (detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidOperationException("An admissible detection is required before mouse backup.");
        }
        var scopeIdentity = ReadScopeIdentity()
            ?? throw new InvalidOperationException(UnqualifiedScope);
        // PreparedMatches compares transaction ids, so an empty id would let unrelated empty-id
        // contexts pass.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("A nonempty transaction identity is required for mouse backup.");
        }

        var state = CaptureValidated();
        // Re-reads the tuple so the backup matches what detection saw; any change in between
        // aborts without preparing.
        if (!string.Equals(detection.StateFingerprint, Format(state), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The logical mouse tuple changed after detection; no backup authority was prepared.");
        }
        // Reading the scope on both sides of the capture shows the tuple was read under one caller
        // scope.
        if (!string.Equals(ReadScopeIdentity(), scopeIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The caller scope changed while reading the mouse tuple; no backup authority was prepared.");
        }

        // Default serializer options keep the property names Threshold1, Threshold2 and
        // AccelerationLevel, which ParseBackup matches exactly under schema version 1.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(state),
        };
        // Last cancellation point before the binding is committed, so a cancelled call returns no
        // artifact and leaves _prepared null.
        cancellationToken.ThrowIfCancellationRequested();
        _prepared = new(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            scopeIdentity,
            state);
        // A new binding starts with no apply, attempt or recovery recorded.
        _applyStarted = false;
        _attempted = false;
        _recovered = false;
        return ValueTask.FromResult(artifact);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        var compound = _compound;
        if (compound != null)
        {
            return compound.ApplyAsync(context, detection, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The pattern binds first, so this reads as (Applicable or AlreadyCompliant) and the
        // fingerprint test; with no binding the fingerprint test is skipped and PreparedMatches
        // below blocks instead.
        var detectionMatches = detection.Applicability is
            Applicability.Applicable or
            Applicability.AlreadyCompliant &&
            (_prepared == null ||
            string.Equals(
                detection.StateFingerprint,
                Format(_prepared.Original),
                StringComparison.Ordinal));
        if (!detectionMatches)
        {
            // After an attempt the binding is kept, because rollback needs it to prove ownership
            // of the written value.
            if (!_attempted)
            {
                _prepared = null;
            }
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an admissible detection bound to the prepared mouse tuple; no state was read or written."));
        }
        // PreparedMatches also fails when _prepared is null, which makes the null-forgiving access
        // below hold.
        if (!PreparedMatches(context) || _applyStarted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an unused backup bound to the observed caller scope and transaction. " + UnqualifiedScope));
        }
        var current = CaptureValidated();
        // Even with a matching fingerprint, the live tuple must still equal the backed-up
        // original, or the backup would no longer describe what gets overwritten.
        if (current != _prepared!.Original)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The three-value mouse state changed after backup; no setting was written."));
        }
        // Scope is read again after the capture, for the same reason as in CaptureBackupAsync.
        if (!PreparedMatches(context))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The caller scope changed while reading the mouse tuple; no setting was written."));
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Marked started before the early return, so an already-disabled tuple still counts as
        // applied for VerifyAsync while _attempted stays false.
        _applyStarted = true;
        if (current == DisabledState)
        {
            return ValueTask.FromResult(OperationResult.Ok(
                "The prepared mouse tuple was already disabled; no write or ownership was acquired."));
        }
        // Attempt flags are set before the write; if _set throws, rollback can still claim the
        // change and a new backup is refused.
        _recovered = false;
        _attempted = true;
        _set(DisabledState);
        return ValueTask.FromResult(OperationResult.Ok("Windows mouse acceleration was disabled."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        var compound = _compound;
        if (compound != null)
        {
            return compound.VerifyAsync(context, detection, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Verification only covers an apply started under the same transaction and scope; the
        // detection argument is not consulted.
        if (!PreparedMatches(context) || !_applyStarted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Verification requires this prepared, attempted caller scope; persisted representation remains unqualified."));
        }
        var state = CaptureValidated();
        if (!PreparedMatches(context))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The caller scope changed during mouse verification; no verified state was claimed."));
        }
        // Only the exact tuple of three zeros passes; any other value is reported through the
        // formatted fingerprint.
        return ValueTask.FromResult(state == DisabledState
            ? OperationResult.Ok("The disabled logical SPI tuple was verified; persistent representation and application effect are not demonstrated.")
            : OperationResult.Fail($"Mouse acceleration verification returned {Format(state)}."));
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        var compound = _compound;
        if (compound != null)
        {
            return compound.RollbackAsync(context, backup, cancellationToken);
        }

        // Malformed, foreign or out-of-range backups throw here, before any state is read.
        var original = ParseBackup(backup, Metadata.Id);
        var scopeIdentity = ReadScopeIdentity();
        if (scopeIdentity == null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Historical mouse backup retained; the actual caller scope cannot be proven. " + UnqualifiedScope));
        }

        var current = CaptureValidated();
        // A scope change between the two reads returns Blocked and leaves every flag as it was.
        if (!string.Equals(ReadScopeIdentity(), scopeIdentity, StringComparison.Ordinal))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The caller scope changed during mouse restore acquisition; no setting was written and owned recovery was retained."));
        }
        // No write is needed here, so this Ok does not depend on ownership; recovery is marked
        // only when the binding matches this backup and scope, and an earlier true value is kept.
        if (current == original)
        {
            _recovered = _recovered ||
                (_prepared is { } prepared &&
                prepared.Original == original &&
                ScopeMatches(context, prepared, scopeIdentity));
            return ValueTask.FromResult(OperationResult.Ok(
                "The original logical SPI tuple is already present; no write was required. Persistent representation remains unqualified."));
        }
        // Writing requires ownership: an unrecovered attempt by this instance whose prepared
        // original equals the backup's tuple under the same scope, build and architecture.
        if (_recovered || _prepared is null || !_attempted ||
            _prepared.Original != original || !ScopeMatches(context, _prepared, scopeIdentity))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The original tuple is retained, but this instance has no verified ownership/context for its restoration; no write was made."));
        }
        // Any live value other than the one this instance wrote is treated as an outside change
        // and left in place.
        if (current != DisabledState)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The fresh mouse tuple changed externally or is indeterminate after a partial attempt. It was preserved; exact tuple recovery is incomplete."));
        }
        _set(original);
        // Restoration is judged by a fresh read, not by the setter returning.
        var restored = CaptureValidated();
        // A scope that fails to match after the write returns Fail and leaves _recovered false, so
        // a later rollback can try again.
        if (_prepared == null || !ScopeMatches(context, _prepared, ReadScopeIdentity()))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "The restored mouse tuple could not be verified in the prepared caller scope; owned recovery remains pending."));
        }
        _recovered = restored == original;
        return ValueTask.FromResult(restored == original
            ? OperationResult.Ok("The original logical SPI tuple was restored and verified in the prepared caller scope; no full persisted-representation recovery is claimed.")
            : OperationResult.Fail($"Mouse acceleration restore verification returned {Format(restored)}."));
    }

    /// <summary>
    /// Produces the fingerprint string compared ordinally across detection, backup and apply.
    /// </summary>
    private static string Format(MouseAccelerationState state) =>
        $"thresholds={state.Threshold1}/{state.Threshold2};level={state.AccelerationLevel}";

    private string? ReadScopeIdentity()
    {
        var identity = _scopeIdentity();
        // Empty or whitespace identities count as missing, so they block like null.
        return string.IsNullOrWhiteSpace(identity) ? null : identity;
    }

    private MouseAccelerationState CaptureValidated()
    {
        // A null capture throws rather than being treated as a zero tuple.
        var state = _capture()
            ?? throw new InvalidDataException("The mouse tuple was not acquired.");
        ValidateState(state);
        return state;
    }

    /// <summary>
    /// Reads the scope afresh, so a change of caller scope after backup makes every later check
    /// fail.
    /// </summary>
    private bool PreparedMatches(TweakExecutionContext context)
    {
        var prepared = _prepared;
        return prepared != null &&
            context.TransactionId == prepared.TransactionId &&
            ScopeMatches(context, prepared, ReadScopeIdentity());
    }

    /// <summary>
    /// A null scope never matches; the OS version and architecture are compared as strings against
    /// the values recorded at backup.
    /// </summary>
    private static bool ScopeMatches(
        TweakExecutionContext context,
        PreparedState prepared,
        string? scope) =>
        scope != null &&
        string.Equals(scope, prepared.ScopeIdentity, StringComparison.Ordinal) &&
        string.Equals(context.System.OperatingSystemVersion.ToString(), prepared.Build, StringComparison.Ordinal) &&
        string.Equals(context.System.Architecture, prepared.Architecture, StringComparison.Ordinal);

    internal static MouseAccelerationState ParseBackup(BackupArtifact backup, string tweakId)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Only schema version 1 is accepted, and the tweak id must match exactly.
        if (backup.TweakId != tweakId || backup.SchemaVersion != 1)
        {
            throw new InvalidDataException("The mouse backup identity or schema is invalid.");
        }
        if (string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The mouse backup payload is empty.");
        }
        // JsonDocument.Parse throws on malformed JSON, so invalid text fails before the object
        // checks.
        using var document = System.Text.Json.JsonDocument.Parse(backup.PayloadJson);
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new InvalidDataException("The mouse backup payload is not an object.");
        }

        // Duplicate detection ignores case and covers every property, so Threshold1 and threshold1
        // together are rejected even though only the exact-case names are read.
        var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!propertyNames.Add(property.Name))
            {
                throw new InvalidDataException("The mouse backup contains duplicate fields.");
            }
            // Names are matched case-sensitively; other fields are ignored, so a lone lowercase
            // threshold1 is skipped and fails the count check below.
            if (property.Name is nameof(MouseAccelerationState.Threshold1) or
                nameof(MouseAccelerationState.Threshold2) or
                nameof(MouseAccelerationState.AccelerationLevel))
            {
                // Strings, fractions such as 1.5 and values beyond Int32 such as 3000000000 are
                // rejected.
                if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out var value))
                {
                    throw new InvalidDataException("The mouse backup tuple requires three exact integers.");
                }
                values.Add(property.Name, value);
            }
        }
        // With duplicates excluded, a count of three means all three names are present; for
        // example a payload with only Threshold1 and Threshold2 counts 2 and throws.
        if (values.Count != 3)
        {
            throw new InvalidDataException("The mouse backup tuple is incomplete; missing fields cannot be replaced with zero.");
        }

        var state = new MouseAccelerationState(
            values[nameof(MouseAccelerationState.Threshold1)],
            values[nameof(MouseAccelerationState.Threshold2)],
            values[nameof(MouseAccelerationState.AccelerationLevel)]);
        // The same range rule used for live reads is applied, so a backup cannot restore a value
        // capture would reject.
        ValidateState(state);
        return state;
    }

    private static void ValidateState(MouseAccelerationState state)
    {
        // Thresholds must be non-negative and the level 0, 1 or 2; for example a level of 3
        // throws.
        if (state.Threshold1 < 0 || state.Threshold2 < 0 ||
            state.AccelerationLevel is < 0 or > 2)
        {
            throw new InvalidDataException("The mouse tuple is outside the supported logical API range.");
        }
    }

    /// <summary>
    /// Binds a backup to its transaction, build string, architecture, scope identity and original
    /// tuple; apply, verify and rollback all compare against these fields.
    /// </summary>
    private sealed record PreparedState(
        Guid TransactionId,
        string Build,
        string Architecture,
        string ScopeIdentity,
        MouseAccelerationState Original);
}
