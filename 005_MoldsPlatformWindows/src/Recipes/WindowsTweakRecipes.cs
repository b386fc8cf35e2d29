/*
 * Defines two boot-configuration (BCD) controls that Windows tweak recipes can declare.
 * MoldsBcdValueTweak validates its element and value in the constructor. Four catalog IDs are
 * pinned to exact pairs and turned into read-only diagnostics: detection reports the stored value
 * as blocked, backup throws, and apply and verify refuse. Their rollback is handed to
 * BcdOverrideRecoveryTweak. Any other element follows detect, backup, apply through bcdedit,
 * verify and a guarded rollback, with detection able to share one whole-store read per startup
 * session. MoldsBlockedTweak answers every call with a fixed reason and never mutates.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Recovery;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Preserves execution of a catalog-owned startup-diagnostic module that is not safe to execute inside
/// Molds' single-instance desktop process. No current Windows adapter declares that platform action.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsBcdValueTweak : ITweak
{
    /// <summary>
    /// These four IDs are the only ones IsUnqualifiedLaunch recognises. ValidateDeclaration binds
    /// each one to a single element and value pair.
    /// </summary>
    internal const string HypervisorId = "molds.mitigations.hypervisor";
    internal const string ElamId = "molds.mitigations.elam";
    internal const string VsmId = "molds.mitigations.vsm";
    internal const string DynamicTickId = "molds.power.disable-dynamic-tick";
    /// <summary>
    /// ValidateDeclaration substitutes these descriptions for the catalog description when the
    /// metadata ID matches.
    /// </summary>
    internal const string DynamicTickDescription =
        "Stored dynamic-tick request. Exact boot-entry acquisition and recovery are unqualified; this control is read-only.";
    internal const string HypervisorDescription =
        "Stored hypervisor launch request. Current runtime and exact recovery are unqualified; this control is read-only.";
    internal const string ElamDescription =
        "Temporary boot-driver inspection override. Supported use and exact recovery are unqualified; this control is read-only.";
    internal const string VsmDescription =
        "Stored Virtual Secure Mode launch request. Current effective security state and exact recovery are unqualified; this control is read-only.";
    /// <summary>
    /// These statics are shared by every instance. They hold one session key and one in-flight
    /// whole-store capture, so all controls detecting in the same startup session await a single
    /// CaptureAllAsync read instead of each querying the store.
    /// </summary>
    private static readonly object StartupDetectionSync = new();
    private static string? _startupDetectionSession;
    private static Task<BcdOverrideSnapshot>? _startupDetectionSnapshotTask;

    private readonly string _element;
    private readonly string _desiredValue;
    /// <summary>
    /// The public constructor binds these delegates to _store, and the internal constructor accepts
    /// substitutes. Only read-only detection and RollbackAsync go through them; CaptureBackupAsync
    /// and VerifyAsync read _store directly.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, ValueTask<BcdOverrideSnapshot>> _rollbackCaptureAsync;
    private readonly Func<IReadOnlyCollection<string>, BcdOverrideSnapshot, CancellationToken, ValueTask>
        _rollbackRestoreAsync;

    /// <summary>
    /// The check is keyed on the validated metadata ID, not on the element, so any instance
    /// carrying one of the four IDs takes the read-only paths in every method.
    /// </summary>
    private bool IsUnqualifiedLaunch => Metadata.Id is HypervisorId or ElamId or VsmId or DynamicTickId;

    /// <summary>
    /// Protected elements are rejected first, on the trimmed name. A known launch element must then
    /// be owned by its matching ID. The element-to-ID mapping ignores case, so "
    /// HypervisorLaunchType " still requires HypervisorId.
    /// </summary>
    private static TweakMetadata ValidateDeclaration(TweakMetadata metadata, string element, string desiredValue)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var normalized = element?.Trim();
        if (BootIntegrityGuard.IsProtectedBcdElement(normalized))
        {
            throw new ArgumentException("A BCD recipe can never declare a boot device, loader, recovery or boot-order element.",
                nameof(element));
        }

        var requiredId = string.Equals(normalized, "hypervisorlaunchtype", StringComparison.OrdinalIgnoreCase)
            ? HypervisorId
            : string.Equals(normalized, "disableelamdrivers", StringComparison.OrdinalIgnoreCase) ? ElamId
            : string.Equals(normalized, "vsmlaunchtype", StringComparison.OrdinalIgnoreCase) ? VsmId
            : string.Equals(normalized, "disabledynamictick", StringComparison.OrdinalIgnoreCase) ? DynamicTickId
            : null;
        if (requiredId is not null && !string.Equals(metadata.Id, requiredId, StringComparison.Ordinal))
        {
            throw new ArgumentException("A protected launch resource must use its exact catalog owner.", nameof(element));
        }

        // IDs outside the four fall through to the declared pair and return unchanged at the next
        // check. For the four, the pair is fixed.
        var exactPair = metadata.Id switch
        {
            HypervisorId => ("hypervisorlaunchtype", "Off"),
            ElamId => ("disableelamdrivers", "Yes"),
            VsmId => ("vsmlaunchtype", "Off"),
            DynamicTickId => ("disabledynamictick", "Yes"),
            _ => (element, desiredValue)
        };
        if (metadata.Id is not (HypervisorId or ElamId or VsmId or DynamicTickId))
        {
            return metadata;
        }

        // This comparison is ordinal on the untrimmed arguments. "HypervisorLaunchType" therefore
        // passes the ownership check above but fails here, and so does a value of "off" instead of
        // "Off".
        if (!string.Equals(element, exactPair.Item1, StringComparison.Ordinal) ||
            !string.Equals(desiredValue, exactPair.Item2, StringComparison.Ordinal))
        {
            throw new ArgumentException("The selected launch declaration does not match its exact historical resource.");
        }

        // The record is copied and the catalog fields are overridden. Dynamic tick appends its two
        // lines to the existing evidence, while the other three IDs replace their evidence
        // outright.
        return metadata with
        {
            Description = metadata.Id == DynamicTickId
                ? DynamicTickDescription
                : metadata.Id == HypervisorId
                    ? HypervisorDescription
                    : metadata.Id == VsmId ? VsmDescription : ElamDescription,
            Decision = ProductDecision.Diagnostic,
            Classification = TweakClassification.RestartRequired,
            Reversibility = Reversibility.Simple,
            Evidence = metadata.Id == DynamicTickId
                ? [.. metadata.Evidence,
                    "Historical selected dynamic-tick request retained; complete entry identity, original absence and recovery ownership are unqualified.",
                    "This diagnostic surface is read-only; no new mutation or legacy restore is admitted by selected textual data."]
                : ["Historical selected BCD request retained; current entry identity, complete originals and ownership are unqualified.",
                    metadata.Id == ElamId
                        ? "Documented temporary debugging option requires physical startup selection; it is not a persistent performance switch."
                        : "Stored launch configuration does not establish current hypervisor runtime or effective VBS state.",
                    "https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set"]
        };
    }

    private readonly WindowsBcdOverrideStore _store = new();
    private readonly WindowsCommandRunner _runner = new();
    public MoldsBcdValueTweak(TweakMetadata metadata, string element, string desiredValue)
    {
        Metadata = ValidateDeclaration(metadata, element, desiredValue);
        _element = element;
        _desiredValue = desiredValue;
        // Field initializers run before the constructor body, so _store already exists when its
        // methods are bound here.
        _rollbackCaptureAsync = _store.CaptureAsync;
        _rollbackRestoreAsync = _store.RestoreAsync;
    }

    internal MoldsBcdValueTweak(TweakMetadata metadata, string element, string desiredValue,
        Func<IReadOnlyCollection<string>, CancellationToken, ValueTask<BcdOverrideSnapshot>> rollbackCaptureAsync,
        Func<IReadOnlyCollection<string>, BcdOverrideSnapshot, CancellationToken, ValueTask> rollbackRestoreAsync)
    {
        // The substitutes are checked before validation, so a null delegate is reported ahead of
        // any declaration error.
        ArgumentNullException.ThrowIfNull(rollbackCaptureAsync);
        ArgumentNullException.ThrowIfNull(rollbackRestoreAsync);
        Metadata = ValidateDeclaration(metadata, element, desiredValue);
        _element = element;
        _desiredValue = desiredValue;
        _rollbackCaptureAsync = rollbackCaptureAsync;
        _rollbackRestoreAsync = rollbackRestoreAsync;
    }

    public TweakMetadata Metadata { get; }

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        if (IsUnqualifiedLaunch)
        {
            // This path can return without awaiting, so cancellation is checked explicitly before
            // elevation is tested.
            cancellationToken.ThrowIfCancellationRequested();
            // Administrator rights are required to read this elevated store and cannot make the
            // selected entry or a missing value trustworthy. The result is deliberately read-only.
            if (!context.System.IsElevated)
            {
                return TweakDetection.NotApplicable("Administrator rights are required for selected BCD observation.");
            }

            // The read goes through the capture delegate, scoped to this one element, and the
            // scope is validated before anything is reported. The outcome is Blocked whether or
            // not a value came back; only the message differs.
            var historicalSnapshot = await _rollbackCaptureAsync([_element], cancellationToken);
            WindowsBcdOverrideStore.ValidateSnapshotScope([_element], historicalSnapshot);
            return TweakDetection.Blocked(
                (historicalSnapshot.Values.TryGetValue(_element, out var historicalValue)
                    ? $"Selected BCD representation: {_element}={historicalValue}."
                    : "No selected field was returned; complete acquisition and original absence are unverified.") +
                " This is not current runtime or next-boot effect evidence. Entry identity, complete originals and exact recovery ownership are unqualified; no change is admitted.");
        }

        if (!context.System.IsElevated)
        {
            return TweakDetection.NotApplicable("Administrator rights are required for this boot configuration change.");
        }

        // The value may come from the shared session snapshot. Both sides are trimmed and compared
        // ignoring case, so a stored "yes" against a desired "Yes" is AlreadyCompliant. A missing
        // element is reported as Applicable with "absent".
        var snapshot = await CaptureForDetectionAsync(context, cancellationToken);
        return snapshot.Values.TryGetValue(_element, out var current) &&
               string.Equals(Normalize(current), Normalize(_desiredValue), StringComparison.OrdinalIgnoreCase)
            ? TweakDetection.AlreadyCompliant(Metadata.Name + " is already enabled.", current)
            : TweakDetection.Applicable(Metadata.Name + " is available.", snapshot.Values.TryGetValue(_element, out current)
                ? current : "absent");
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (IsUnqualifiedLaunch)
        {
            // Read-only IDs throw instead of returning a result, so callers must stop before
            // backup once detection has blocked them.
            throw new InvalidOperationException(
                "A mutable launch backup requires qualified entry identity, complete originals and recovery ownership. Historical schema1 material remains retained.");
        }

        // The payload is this single-element snapshot as JSON with schema version 1. RollbackAsync
        // reads it back through DeserializeValidatedBackup, checked against this tweak's ID and
        // element.
        var snapshot = await _store.CaptureAsync([_element], cancellationToken);
        return new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(snapshot),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "BCD {current}",
                ["element"] = _element
            }
        };
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (IsUnqualifiedLaunch)
        {
            return OperationResult.Blocked("The selected launch request has no qualified contextual mutation or exact recovery. No change was attempted.");
        }

        if (!context.System.IsElevated)
        {
            return OperationResult.Blocked("Apply blocked before mutation. Administrator rights are required.");
        }

        // bcdedit is resolved from the system directory and writes the element into the {current}
        // entry. An exit code of 0 is the only success signal; otherwise the trimmed standard
        // error becomes the failure text.
        var result = await _runner.RunAsync(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), ["/set", "{current}", _element, _desiredValue], cancellationToken);
        return result.ExitCode == 0 ? OperationResult.Ok($"BCD {_element}={_desiredValue} was applied.") : OperationResult.Fail("BCDEdit failed: " + result.StandardError.Trim());
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (IsUnqualifiedLaunch)
        {
            return OperationResult.Blocked("There is no qualified launch attempt to verify. A stored scalar does not prove runtime, next-boot effect or recovery.");
        }

        // Unlike detection, this is always a fresh single-element read, never the session
        // snapshot. It uses the same trimmed, case-insensitive comparison.
        var snapshot = await _store.CaptureAsync([_element], cancellationToken);
        return snapshot.Values.TryGetValue(_element, out var value) && string.Equals(Normalize(value), Normalize(_desiredValue), StringComparison.OrdinalIgnoreCase)
            ? OperationResult.Ok("The boot configuration value was verified.")
            : OperationResult.Fail("The requested boot configuration value was not verified.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        if (IsUnqualifiedLaunch)
        {
            // Read-only IDs recover through BcdOverrideRecoveryTweak, using the same capture
            // delegate and scope.
            var recovery = new BcdOverrideRecoveryTweak(Metadata, [_element], _rollbackCaptureAsync);
            return await recovery.RollbackAsync(context, backup, cancellationToken);
        }

        // Deserialization runs outside both try blocks, so a backup with the wrong ID, element or
        // content throws out of RollbackAsync instead of producing a result.
        var previous = WindowsBcdOverrideStore.DeserializeValidatedBackup(backup, Metadata.Id, [_element]);
        var scope = Array.AsReadOnly([_element]);
        var attempted = false;
        var conflict = false;
        Exception? failure = null;
        try
        {
            // Both phases use CancellationToken.None, so a caller's cancellation cannot stop a
            // restore between its read and its write.
            var current = await _rollbackCaptureAsync(scope, CancellationToken.None);
            WindowsBcdOverrideStore.ValidateSnapshotScope(scope, current);
            if (!MatchesSelected(current, previous))
            {
                // The owned boot store must still contain exactly the current selected value. Any other
                // value is preserved as an external change.
                if (current.Values.Count is not 1 ||
                    !string.Equals(Normalize(current.Values.Single().Value), Normalize(_desiredValue), StringComparison.OrdinalIgnoreCase))
                {
                    conflict = true;
                }
                else
                {
                    attempted = true;
                    await _rollbackRestoreAsync(scope, previous, CancellationToken.None);
                }
            }
        }
        catch (Exception exception) when (IsRollbackFailure(exception))
        {
            failure = exception;
        }

        var restored = false;
        Exception? finalFailure = null;
        try
        {
            // This second read runs even after a first-phase failure, and it alone decides whether
            // the saved state was reached.
            var finalValue = await _rollbackCaptureAsync(scope, CancellationToken.None);
            WindowsBcdOverrideStore.ValidateSnapshotScope(scope, finalValue);
            restored = MatchesSelected(finalValue, previous);
        }
        catch (Exception exception) when (IsRollbackFailure(exception))
        {
            finalFailure = exception;
        }

        // A final readback is independent correctness evidence, but it cannot erase an earlier material
        // proof failure. Failed proof must remain a failure even when the full operation is idempotent.
        if (failure is not null || finalFailure is not null)
        {
            // Each phase contributes at most one type name. An IOException in the first read and a
            // clean readback give "(IOException)".
            var name = new[] { failure?.GetType().Name, finalFailure?.GetType().Name }
                .Where(value => value is not null);
            return OperationResult.Fail("Selected BCD recovery was incomplete (" + string.Join(", ", name) + "); final equality cannot erase a material failure.");
        }

        // When there was no conflict and no write but the final read differs, the state matched
        // the saved one at first and then changed before readback. That case is reported as
        // Blocked, not Fail.
        return conflict
            ? OperationResult.Blocked("A newer external selected BCD state was preserved; the saved representation was not restored.")
            : restored
                ? OperationResult.Ok("The saved selected BCD representation was verified; entry identity, acquisition completeness and runtime effects remain unqualified.")
                : attempted
                    ? OperationResult.Fail("The selected final BCD representation does not match the saved representation.")
                    : OperationResult.Blocked("The selected BCD representation changed during recovery; no restore write was performed.");
    }

    /// <summary>
    /// Counts must agree and every current key must hold a case-insensitively equal saved value.
    /// Two empty snapshots match, so a saved absence equals a current absence. Values are not
    /// trimmed here, unlike Normalize comparisons.
    /// </summary>
    private static bool MatchesSelected(BcdOverrideSnapshot current, BcdOverrideSnapshot previous)
    {
        return current.Values.Count == previous.Values.Count &&
               current.Values.All(pair =>
                   previous.Values.TryGetValue(pair.Key, out var previousValue) &&
                   string.Equals(pair.Value, previousValue, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// OperationCanceledException and ArgumentException are included, so cancellation inside the
    /// store or a scope validation error becomes a failure result instead of an exception.
    /// </summary>
    private static bool IsRollbackFailure(Exception exception)
    {
        return exception
            is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.SecurityException
            or InvalidOperationException or NotSupportedException or System.Text.Json.JsonException
            or System.ComponentModel.Win32Exception or OperationCanceledException or ArgumentException
            or TimeoutException;
    }

    /// <summary>
    /// Without a non-blank session property, each call reads only its own element. With one, the
    /// first caller for a new session starts a whole-store read under the lock, and later callers
    /// with the same session await that same task.
    /// </summary>
    private async ValueTask<BcdOverrideSnapshot> CaptureForDetectionAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        if (!context.Properties.TryGetValue("molds.startup-detection-session", out var session) ||
            string.IsNullOrWhiteSpace(session))
        {
            return await _store.CaptureAsync([_element], cancellationToken);
        }

        Task<BcdOverrideSnapshot> sharedSnapshot;
        lock (StartupDetectionSync)
        {
            // A different session string replaces the stored task, so only the most recent session
            // is shared.
            if (!string.Equals(_startupDetectionSession, session, StringComparison.Ordinal) ||
                _startupDetectionSnapshotTask is null)
            {
                // The projection read is one best-effort discovery. The captured complete BCD object scopes the
                // snapshot to this session; rollback, revalidation and explicit refresh keep their exact reads.
                _startupDetectionSession = session;
                _startupDetectionSnapshotTask = new WindowsBcdOverrideStore().CaptureAllAsync(cancellationToken).AsTask();
            }

            sharedSnapshot = _startupDetectionSnapshotTask;
        }

        var snapshot = await sharedSnapshot.ConfigureAwait(false);
        // The whole-store result is projected to a snapshot holding just this element, or an empty
        // one, with a case-insensitive dictionary.
        return new BcdOverrideSnapshot(snapshot.Values.TryGetValue(_element, out var value)
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [_element] = value }
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both branches yield the trimmed value, so every comparison through it ignores only
    /// surrounding whitespace.
    /// </summary>
    private static string Normalize(string value) =>
        value.Trim().TrimStart('0', 'x').Equals(string.Empty, StringComparison.Ordinal) ? value.Trim() : value.Trim();
}

/// <summary>
/// Stands in for a control that cannot run on the detected system. Detection reports NotApplicable,
/// apply, verify and rollback return Blocked, and backup throws.
/// </summary>
internal sealed class MoldsBlockedTweak : ITweak
{
    private readonly string _reason;

    public MoldsBlockedTweak(TweakMetadata metadata, string reason)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        // A null or whitespace reason falls back to the generic unsupported-system text, so every
        // result carries a message.
        _reason = string.IsNullOrWhiteSpace(reason)
            ? "This control is not supported on the detected system."
            : reason;
    }

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(TweakDetection.NotApplicable(_reason));
    }

    /// <summary>
    /// The method is neither async nor wrapped in a ValueTask, so the exception is thrown at the
    /// call itself, before any await.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("A blocked MOLDS control cannot create a mutation backup.");

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation. " + _reason));

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked(_reason));

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked(_reason));
}
