/*
 * Applies and restores one registry value or one service setting, checking each change against
 * independent reads of the original and the desired state. The public entry points wrap a write or
 * restore action and choose their match predicates: without evidence they compare fields directly,
 * and with evidence they delegate to the evidence object, which must come paired with a context
 * reader. With evidence, each write is preceded by persisted intent, a fresh re-read and a head
 * confirmation, and followed by an observation. A failure before that point marks the surface
 * uncertain. The phase variants split a service change into a Startup step and then a Runtime
 * step, each with its own evidence.
 */
using Molds.Platform.Windows.Registry;
using System.Text.Json;

namespace Molds.Platform.Windows.Privacy;

internal static class CompatibilityTelemetryRegistryServiceSteps
{
    /// <summary>
    /// Serializes a snapshot to JSON so that two snapshots are compared by the text of their
    /// content rather than by reference. Equal values therefore only compare equal when
    /// serialization produces identical text for them.
    /// </summary>
    private static string Snapshot(RegistryValueSnapshot value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Surface id and key existence must match exactly, while key path and value name are compared
    /// ordinal and case-insensitive, so "SOFTWARE\X" equals "software\x". The stored value is
    /// compared through its JSON text.
    /// </summary>
    private static bool RegistrySame(CompatibilityTelemetryRegistryState a,
        CompatibilityTelemetryRegistryState b) => a.SurfaceId == b.SurfaceId
            && a.KeyExisted == b.KeyExisted
            && string.Equals(a.KeyPath, b.KeyPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.ValueName, b.ValueName, StringComparison.OrdinalIgnoreCase)
            && Snapshot(a.Snapshot) == Snapshot(b.Snapshot);
    /// <summary>
    /// Service name is compared case-insensitively, and start type and state code must match
    /// exactly. Delayed auto-start is compared through its JSON text, like registry snapshots.
    /// </summary>
    private static bool ServiceSame(CompatibilityTelemetryServiceState a,
        CompatibilityTelemetryServiceState b) => a.SurfaceId == b.SurfaceId
            && string.Equals(a.ServiceName, b.ServiceName, StringComparison.OrdinalIgnoreCase)
            && a.Exists == b.Exists && a.StartType == b.StartType
            && a.StateCode == b.StateCode
            && Snapshot(a.DelayedAutoStart) == Snapshot(b.DelayedAutoStart);

    /// <summary>
    /// Adapts a synchronous registry write to the token-taking shape that ApplyAsync expects. The
    /// lambdas that use evidence! and context!() are built before ApplyAsync checks the pairing,
    /// but they only run after that check passes. The observe lambda is only invoked when evidence
    /// is present.
    /// </summary>
    internal static ValueTask ApplyRegistryAsync(
        CompatibilityTelemetryRegistryState original,
        Func<CancellationToken, ValueTask<CompatibilityTelemetryRegistryState>> read,
        Action write,
        CancellationToken token,
        CompatibilityTelemetryRegistryServiceEvidence? evidence = null,
        Func<string>? context = null) => ApplyAsync(original.SurfaceId, read,
            _ =>
        {
            // The write ignores the token, so cancellation is only observed by ApplyAsync before
            // and after this call.
            write();
            return ValueTask.CompletedTask;
        }, current => evidence is null
                ? RegistrySame(current, original) && current.KeyExisted == original.KeyExisted
                : evidence.RegistryOriginalMatches(current, context!()),
            current => evidence is null
                ? RegistrySame(current, CompatibilityTelemetryRegistryServiceEvidence.Desired(original))
                : evidence.RegistryAppliedMatches(current, context!()),
            current => evidence!.AfterWriteAsync(current, context!()), token, evidence, context);

    /// <summary>
    /// Passes the service write through unchanged, so unlike the registry path the write itself
    /// receives the cancellation token.
    /// </summary>
    internal static ValueTask ApplyServiceAsync(
        CompatibilityTelemetryServiceState original,
        Func<CancellationToken, ValueTask<CompatibilityTelemetryServiceState>> read,
        Func<CancellationToken, ValueTask> write,
        CancellationToken token,
        CompatibilityTelemetryRegistryServiceEvidence? evidence = null,
        Func<string>? context = null) => ApplyAsync(original.SurfaceId, read, write,
            current => evidence is null
                ? ServiceSame(current, original)
                : evidence.ServiceOriginalMatches(current, context!()),
            current => evidence is null
                ? ServiceSame(current, CompatibilityTelemetryRegistryServiceEvidence
                    .Desired(original))
                : evidence.ServiceAppliedMatches(current, context!()),
            current => evidence!.AfterWriteAsync(current, context!()), token, evidence, context);

    /// <summary>
    /// The shared apply sequence is: confirm the original state, optionally persist intent and
    /// re-verify, write, read back and require the desired state, and then record the observation
    /// when evidence is present.
    /// </summary>
    private static async ValueTask ApplyAsync<T>(string id,
        Func<CancellationToken, ValueTask<T>> read, Func<CancellationToken, ValueTask> write,
        Func<T, bool> original, Func<T, bool> applied, Func<T, ValueTask> observe,
        CancellationToken token,
        CompatibilityTelemetryRegistryServiceEvidence? evidence,
        Func<string>? context)
    {
        // Evidence and context must be both null or both non-null, otherwise the predicates would
        // dereference a null context reader.
        if ((evidence is null) != (context is null))
        {
            throw new InvalidDataException(
                "Component evidence and fresh context reader must be paired.");
        }
        token.ThrowIfCancellationRequested();
        // This first read honours the token, so a cancellation can stop the operation before
        // anything changes.
        var before = await read(token).ConfigureAwait(false);
        if (!original(before))
        {
            throw new InvalidDataException(
                "The selected component changed before its operation.");
        }
        // Records whether the observation succeeded. A failure or cancellation after that point
        // must not mark the surface uncertain, because the write has already been recorded.
        var verified = false;
        try
        {
            if (evidence is not null)
            {
                // Intent is persisted first, and then the state is read again, because it may have
                // changed while the intent was being stored.
                await evidence.BeforeWriteAsync(id, context!(), token).ConfigureAwait(false);
                before = await read(token).ConfigureAwait(false);
                if (!original(before))
                {
                    throw new InvalidDataException(
                        "The selected component changed during intent persistence.");
                }
                // The head is confirmed only after the re-read still matches the original, so
                // confirmation always follows a verified original state.
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            await write(token).ConfigureAwait(false);
            // Without evidence, a cancellation right after the write aborts before readback. With
            // evidence, readback continues so that a completed write still gets observed.
            if (evidence is null)
            {
                token.ThrowIfCancellationRequested();
            }
            // Once evidence is in use, the readback ignores cancellation, because skipping it
            // would leave a write unrecorded.
            var rereadCancellation = evidence is null
                ? token
                : CancellationToken.None;
            var current = await read(rereadCancellation).ConfigureAwait(false);
            if (!applied(current))
            {
                throw new InvalidDataException(
                    "Independent component readback differs from the requested selected state.");
            }
            if (evidence is not null)
            {
                await observe(current).ConfigureAwait(false);
                verified = true;
            }
            // Cancellation is still reported after a verified write, but the catch block will not
            // mark it uncertain because verified is already true.
            token.ThrowIfCancellationRequested();
        }
        catch (Exception error)
        {
            // Marks the surface uncertain only when evidence is present and the observation has
            // not completed. Without evidence, the error is simply rethrown.
            if (evidence is not null && !verified)
            {
                try
                {
                    await evidence.MarkUncertainAsync(id).ConfigureAwait(false);
                }
                catch (Exception evidenceError)
                {
                    // If marking also fails, both errors are reported together. Otherwise the bare
                    // throw rethrows the original error with its stack intact.
                    throw new AggregateException(
                        "Component operation and resource evidence failed.", error,
                        evidenceError);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Restore takes no cancellation token, and every read inside RestoreAsync uses
    /// CancellationToken.None, so once a restore has started it runs to an outcome or an exception.
    /// </summary>
    internal static ValueTask<CompatibilityTelemetryComponentRestoreOutcome> RestoreRegistryAsync(
        CompatibilityTelemetryRegistryState original,
        Func<CancellationToken, ValueTask<CompatibilityTelemetryRegistryState>> read,
        Action restore,
        CompatibilityTelemetryRegistryServiceEvidence? evidence = null,
        Func<string>? context = null) => RestoreAsync(original.SurfaceId, read,
            _ =>
        {
            restore();
            return ValueTask.CompletedTask;
        }, current => evidence is null
                ? RegistrySame(current, original)
                : evidence.RegistryOriginalMatches(current, context!()),
            current => evidence is null
                ? RegistrySame(current, CompatibilityTelemetryRegistryServiceEvidence.Desired(original))
                : evidence.RegistryAppliedMatches(current, context!()),
            current => evidence!.CanRestoreAsync(current, context!()),
            current => evidence!.BeforeRestoreAsync(current, context!()),
            current => evidence!.ObserveOriginalAsync(current, context!()), evidence, context);
    /// <summary>
    /// Same predicates as RestoreRegistryAsync, built from service comparisons, with the restore
    /// action passed through directly.
    /// </summary>
    internal static ValueTask<CompatibilityTelemetryComponentRestoreOutcome> RestoreServiceAsync(
        CompatibilityTelemetryServiceState original,
        Func<CancellationToken, ValueTask<CompatibilityTelemetryServiceState>> read,
        Func<CancellationToken, ValueTask> restore,
        CompatibilityTelemetryRegistryServiceEvidence? evidence = null,
        Func<string>? context = null) => RestoreAsync(original.SurfaceId, read, restore,
            current => evidence is null
                ? ServiceSame(current, original)
                : evidence.ServiceOriginalMatches(current, context!()),
            current => evidence is null
                ? ServiceSame(current, CompatibilityTelemetryRegistryServiceEvidence
                    .Desired(original))
                : evidence.ServiceAppliedMatches(current, context!()),
            current => evidence!.CanRestoreAsync(current, context!()),
            current => evidence!.BeforeRestoreAsync(current, context!()),
            current => evidence!.ObserveOriginalAsync(current, context!()), evidence, context);

    /// <summary>
    /// Decides in order. A state already matching the original returns AlreadyOriginal. A state
    /// matching neither the original nor the desired state returns ExternalPreserved and is left
    /// untouched. A missing write record returns MissingWriteEvidence. Only a confirmed applied
    /// state is restored.
    /// </summary>
    private static async ValueTask<CompatibilityTelemetryComponentRestoreOutcome>
        RestoreAsync<T>(string id, Func<CancellationToken, ValueTask<T>> read,
            Func<CancellationToken, ValueTask> restore, Func<T, bool> original,
            Func<T, bool> applied, Func<T, ValueTask<bool>> canRestore,
            Func<T, ValueTask> beforeRestore, Func<T, ValueTask> observe,
            CompatibilityTelemetryRegistryServiceEvidence? evidence,
            Func<string>? context)
    {
        if ((evidence is null) != (context is null))
        {
            throw new InvalidDataException(
                "Component evidence and fresh context reader must be paired.");
        }
        var current = await read(CancellationToken.None).ConfigureAwait(false);
        if (original(current))
        {
            return CompatibilityTelemetryComponentRestoreOutcome.AlreadyOriginal;
        }
        if (!applied(current))
        {
            return CompatibilityTelemetryComponentRestoreOutcome.ExternalPreserved;
        }
        // canRestore is consulted only with evidence. Without it, any applied state is restored.
        if (evidence is not null && !await canRestore(current).ConfigureAwait(false))
        {
            return CompatibilityTelemetryComponentRestoreOutcome.MissingWriteEvidence;
        }
        try
        {
            if (evidence is not null)
            {
                await beforeRestore(current).ConfigureAwait(false);
                // After restore intent is stored, the component must still be in the applied
                // state, otherwise restoring would overwrite a newer change.
                current = await read(CancellationToken.None).ConfigureAwait(false);
                if (!applied(current))
                {
                    throw new InvalidDataException(
                        "Component changed after its restore intent.");
                }
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            }
            await restore(CancellationToken.None).ConfigureAwait(false);
            current = await read(CancellationToken.None).ConfigureAwait(false);
            // Success requires that an independent read after the restore matches the saved
            // original.
            if (!original(current))
            {
                throw new InvalidDataException(
                    "Independent component recovery differs from its saved original.");
            }
            if (evidence is not null)
            {
                await observe(current).ConfigureAwait(false);
            }
            return CompatibilityTelemetryComponentRestoreOutcome.Restored;
        }
        catch (Exception error)
        {
            // Unlike ApplyAsync, any failure inside the try block marks the surface uncertain when
            // evidence is present, including a failure in observe itself.
            if (evidence is not null)
            {
                try
                {
                    await evidence.MarkUncertainAsync(id).ConfigureAwait(false);
                }
                catch (Exception evidenceError)
                {
                    throw new AggregateException(
                        "Component recovery and resource evidence failed.", error,
                        evidenceError);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Evidence and context are required here and checked for null, so every phase is recorded. The
    /// token is honoured up to each phase write.
    /// </summary>
    internal static async ValueTask ApplyServicePhasesAsync(
        CompatibilityTelemetryServiceState original,
        Func<CancellationToken, ValueTask<CompatibilityTelemetryServiceState>> read,
        CompatibilityTelemetryServicePhases phases, CancellationToken token,
        CompatibilityTelemetryRegistryServiceEvidence evidence,
        Func<string> context)
    {
        ArgumentNullException.ThrowIfNull(read); ArgumentNullException.ThrowIfNull(phases);
        ArgumentNullException.ThrowIfNull(evidence); ArgumentNullException.ThrowIfNull(context);
        token.ThrowIfCancellationRequested();
        // Rejects originals whose recovery sequence is unsupported before any read or write
        // happens.
        if (!CompatibilityTelemetryServicePhases.HasSupportedRecoverySequence(original))
        {
            throw new InvalidDataException(
                "The original running-disabled service requires a different prepared recovery sequence.");
        }
        var before = await read(token).ConfigureAwait(false);
        if (!evidence.ServiceOriginalMatches(before, context()))
        {
            throw new InvalidDataException(
                "The selected service changed before its phase operations.");
        }
        // Phases always run in this fixed order: Startup, then Runtime.
        foreach (var phase in new[] {
            CompatibilityTelemetryServicePhase.Startup,
            CompatibilityTelemetryServicePhase.Runtime })
        {
            // A phase runs only if the service existed and its field differs from the target. For
            // example, an original with StartType 2 and StateCode 4 runs both phases, while one
            // with StartType 4 and StateCode 1 runs neither.
            if (original.Exists && (phase == CompatibilityTelemetryServicePhase.Startup
                ? original.StartType != 4
                : original.StateCode != 1))
            {
                // done is tracked per phase, so a failure marks only the phase currently in
                // progress.
                var done = false;
                try
                {
                    var current = await read(token).ConfigureAwait(false);
                    // The apply-phase requirement is called on a read before intent is persisted,
                    // and twice on the fresh read, around the head confirmation.
                    evidence.RequireServiceApplyPhase(current, phase, context());
                    await evidence.BeforeServicePhaseWriteAsync(original.SurfaceId, phase,
                        context(), token).ConfigureAwait(false);
                    before = await read(token).ConfigureAwait(false);
                    var fresh = before;
                    evidence.RequireServiceApplyPhase(fresh, phase, context());
                    await evidence.ConfirmHeadAsync().ConfigureAwait(false);
                    evidence.RequireServiceApplyPhase(fresh, phase, context());
                    token.ThrowIfCancellationRequested();
                    // Picks the write delegate for the phase and passes it the original state and
                    // the token.
                    await (phase == CompatibilityTelemetryServicePhase.Startup
                        ? phases.ApplyStartup : phases.ApplyRuntime)(original, token)
                        .ConfigureAwait(false);
                    // Reads after the write with CancellationToken.None, so that a cancelled token
                    // cannot prevent the completed phase write from being recorded.
                    var changed = await read(CancellationToken.None).ConfigureAwait(false);
                    await evidence.AfterServicePhaseWriteAsync(changed, phase, context())
                        .ConfigureAwait(false);
                    done = true;
                    // Cancellation after the phase is recorded still throws, but it no longer
                    // marks that phase uncertain.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception error)
                {
                    if (!done)
                    {
                        try
                        {
                            await evidence.MarkServicePhaseUncertainAsync(original.SurfaceId,
                                phase).ConfigureAwait(false);
                        }
                        catch (Exception evidenceError)
                        {
                            throw new AggregateException("Service phase and evidence failed.",
                                error, evidenceError);
                        }
                    }
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Restores each phase independently and collects errors instead of stopping, so Runtime is
    /// still attempted after Startup fails. attempted counts only the phases restored successfully.
    /// </summary>
    internal static async ValueTask<CompatibilityTelemetryComponentRestoreOutcome> RestoreServicePhasesAsync(
        CompatibilityTelemetryServiceState original,
        Func<CancellationToken, ValueTask<CompatibilityTelemetryServiceState>> read,
        CompatibilityTelemetryServicePhases phases,
        CompatibilityTelemetryRegistryServiceEvidence evidence,
        Func<string> context)
    {
        ArgumentNullException.ThrowIfNull(read); ArgumentNullException.ThrowIfNull(phases);
        ArgumentNullException.ThrowIfNull(evidence); ArgumentNullException.ThrowIfNull(context);
        var errors = new List<Exception>(); var attempted = 0;
        var phaseOrder = new[] {
            CompatibilityTelemetryServicePhase.Startup,
            CompatibilityTelemetryServicePhase.Runtime };
        for (var i = 0; i < phaseOrder.Length; i++)
        {
            var phase = phaseOrder[i];
            try
            {
                var current = await read(CancellationToken.None).ConfigureAwait(false);
                // A phase that already matches its original is skipped and not counted.
                if (evidence.ServicePhaseOriginalMatches(current, phase, context()))
                {
                    continue;
                }
                await evidence.BeforeServicePhaseRestoreAsync(current, phase, context())
                    .ConfigureAwait(false);
                var before = await read(CancellationToken.None).ConfigureAwait(false);
                evidence.ServicePhaseOriginalMatches(before, phase, context());
                // Compares the service material before and after intent persistence, so that any
                // change made in between aborts this phase.
                if (evidence.ServiceMaterial(before) != evidence.ServiceMaterial(current))
                {
                    throw new InvalidDataException(
                        "The service changed during phase restore intent persistence.");
                }
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
                evidence.ServicePhaseOriginalMatches(before, phase, context());
                await (phase == CompatibilityTelemetryServicePhase.Startup
                    ? phases.RestoreStartup : phases.RestoreRuntime)(original, CancellationToken.None)
                    .ConfigureAwait(false);
                var result = await read(CancellationToken.None).ConfigureAwait(false);
                // The expected result is the pre-restore state with only this phase's field reset.
                // For example, restoring Startup from StartType 4 and StateCode 1 with an original
                // StartType of 2 expects StartType 2 and StateCode 1, so any change to another
                // field fails verification.
                var donePhase = phase == CompatibilityTelemetryServicePhase.Startup ? current with
                {
                    StartType = original.StartType } : current with { StateCode = original.StateCode };
                if (!evidence.ServicePhaseOriginalMatches(result, phase, context()) ||
                    evidence.ServiceMaterial(result) != evidence.ServiceMaterial(donePhase))
                {
                    throw new InvalidDataException(
                        "The service phase original or its other acquired fields are unverified.");
                }
                await evidence.ObserveServicePhaseOriginalAsync(result, phase, context())
                    .ConfigureAwait(false);
                attempted++;
            }
            catch (Exception error)
            {
                // Every failure marks the phase uncertain. If marking fails too, both errors are
                // combined before being collected, and the loop moves on to the next phase.
                try
                {
                    await evidence.MarkServicePhaseUncertainAsync(original.SurfaceId, phase)
                        .ConfigureAwait(false);
                }
                catch (Exception evidenceError)
                {
                    error = new AggregateException(
                        "Service phase recovery and evidence failed.", error, evidenceError);
                }
                errors.Add(error);
                continue;
            }
        }
        // A final independent read must match the whole original whatever happened in the phases.
        // A failure of the read itself is also collected.
        try
        {
            var evidenceReader = evidence;
            var current = await read(CancellationToken.None).ConfigureAwait(false);
            if (!evidenceReader.ServiceOriginalMatches(current, context()))
            {
                errors.Add(new InvalidDataException(
                    "Independent final service read differs from its acquired original."));
            }
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
        // Any collected error causes all of them to be thrown together, so an outcome is returned
        // only when every phase and the final check succeeded.
        if (errors.Count > 0)
        {
            throw new AggregateException(
                "Selected service phase recovery is incomplete.", errors);
        }
        // If no phase needed restoring, for example when both matched at first read, the result is
        // AlreadyOriginal.
        return attempted == 0
            ? CompatibilityTelemetryComponentRestoreOutcome.AlreadyOriginal
            : CompatibilityTelemetryComponentRestoreOutcome.Restored;
    }
}
