/*
 * Detects, backs up, applies and verifies the optimization of one installed application at a
 * selected level, keyed by transaction id. Detection counts the pending Registry, service, task,
 * preference-file, quarantine and process changes. It blocks a level that needs a mutation for
 * which no transport is available. Capture reserves a PreparedApplicationAttempt in
 * _pendingBackups, round-trips the captured state through its serialized artifact, validates it
 * and publishes it. Apply then claims that published plan and either hands it to a bound transport
 * or runs the in-place path, which revalidates each original before it writes. Verify claims the
 * completed attempt, checks every target against its desired state and releases the reservation.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Returns a detection verdict without changing anything. Missing install, missing level
    /// choice, transport gaps and unreadable tasks are checked in that order before compliance is
    /// judged.
    /// </summary>
    private ValueTask<TweakDetection> DetectComplete(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The message strips the "Optimize " prefix from the display name, so "Optimize Foo"
        // becomes "Foo was not detected in an audited install location."
        if (!IsInstalled(cancellationToken))
            return ValueTask.FromResult(TweakDetection.NotApplicable(
                _definition.DisplayName.Replace("Optimize ", string.Empty, StringComparison.Ordinal)
                + " was not detected in an audited install location."));

        // Without an explicit level property nothing is assessed. The application is reported as
        // applicable so the user is prompted to pick a level first.
        if (!context.Properties.ContainsKey("apps.optimization-level"))
            return ValueTask.FromResult(TweakDetection.Applicable(
                "Application detected. Open Optimize to choose Balanced, Aggressive, or Maximum; no startup entry is included."));

        // Balanced is passed as the fallback level for GetSelectedLevel.
        ApplicationOptimizationLevel level = ApplicationOptimizationContext.GetSelectedLevel(
            context.Properties,
            ApplicationOptimizationLevel.Balanced);
        // The assessment carries per-category counts of pending changes for the chosen level. All
        // later gates and the summary text read from it.
        ApplicationOptimizationAssessment assessment = Assess(level, context.TransactionId);
        // The three transport gates run before the properties JSON is built, so a blocked level
        // reports no counts.
        if (assessment.QuarantinePending > 0)
            return ValueTask.FromResult(TweakDetection.Blocked(
                "This selection includes file quarantine without a qualified content-identity and recovery manifest. Choose a level without quarantine; no files have been moved."));
        if (assessment.IniPending > 0 && !_iniMutationSupported)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                "This level requires preference-file changes without a qualified native write and recovery transport. Choose a level that needs no preference-file changes."));
        }
        if (assessment.ServicePending > 0 && !_serviceOperations.ConfigurationMutationSupported)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                "This level requires service changes without a qualified SCM configuration and recovery transport. Choose a level that needs no service changes."));
        }

        // These anonymous-object member names become the property keys attached to the
        // AlreadyCompliant and Applicable results. The preference-file count is published under
        // "files".
        var properties = JsonSerializer.Serialize(new
        {
            level,
            registry = assessment.RegistryPending,
            services = assessment.ServicePending,
            tasks = assessment.TaskPending,
            files = assessment.IniPending,
            unreadableTasks = assessment.UnreadableTasks,
            quarantine = assessment.QuarantinePending,
            processes = assessment.ProcessesRunning
        });
        // Even one unreadable matching task blocks the whole level, because the counts would
        // describe only part of the targets.
        if (assessment.UnreadableTasks > 0)
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"{assessment.UnreadableTasks} matching scheduled task(s) could not be read. MOLDS will not report or apply a partial optimization."));
        // When no target for the level exists at all, the result is AlreadyCompliant. The wording
        // differs from the case where targets exist and already match.
        if (!assessment.HasRelevantSurface)
            return ValueTask.FromResult(TweakDetection.AlreadyCompliant(
                $"No installed {level} target currently requires a persistent change. Startup behavior remains separate.",
                properties));

        // IsDesired chooses both the wording and the verdict. For example, 2 Registry values and 1
        // service pending yields "Balanced selected: 2 Registry, 1 service, 0 task, …" with
        // Applicable.
        var summary = assessment.IsDesired
            ? $"The detected {level} application targets already match the requested state."
            : $"{level} selected: {assessment.RegistryPending} Registry, {assessment.ServicePending} service, "
              + $"{assessment.TaskPending} task, {assessment.IniPending} application-preference file, "
              + $"{assessment.QuarantinePending} quarantined-item, and {assessment.ProcessesRunning} running-process change(s) are pending.";
        return ValueTask.FromResult(assessment.IsDesired
            ? TweakDetection.AlreadyCompliant(summary, properties)
            : TweakDetection.Applicable(summary, properties));
    }

    /// <summary>
    /// Reserves the transaction, captures the live state and round-trips it through the artifact
    /// payload. After validating the decoded copy it publishes that copy as the plan ApplyAsync
    /// will claim. On any failure it withdraws its own reservation.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // A cancelled call still invalidates an unentered preparation for this transaction before
        // it throws.
        if (cancellationToken.IsCancellationRequested)
            InvalidateUnenteredPreparation(context.TransactionId);
        cancellationToken.ThrowIfCancellationRequested();
        // An injected capture delegate bypasses the native-forward availability check; otherwise
        // an unavailable reason aborts capture.
        if (!_injectedBackupCapture && _nativeForwardUnavailableReason is not null)
            throw new InvalidOperationException(_nativeForwardUnavailableReason);
        var preparation = new PreparedApplicationAttempt();
        // The lock makes replacing an old reservation and adding the new one a single step with
        // respect to the other stages.
        lock (_pendingBackups)
        {
            if (_pendingBackups.TryGetValue(context.TransactionId, out var existing))
            {
                // An existing reservation is replaced only while it is still in its prepared
                // state. An attempt that has been claimed, or that is awaiting verification, is
                // never discarded by a new capture.
                if (!existing.TryInvalidatePrepared())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new InvalidOperationException(
                        "Application capture cannot replace an acquisition or an attempted plan awaiting verification.");
                }
                _pendingBackups.TryRemove(context.TransactionId, out _);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // TryAdd can fail here only if another entry appeared for the same id, which the lock
            // excludes for code that also takes it.
            if (!_pendingBackups.TryAdd(context.TransactionId, preparation))
                throw new InvalidOperationException("Application capture could not reserve its transaction.");
        }

        try
        {
            var level = ApplicationOptimizationContext.GetSelectedLevel(
                context.Properties,
                ApplicationOptimizationLevel.Balanced);
            // A bound file-recipe capture receives the cancellation token. The delegate path
            // captures without it.
            var state = _boundFileRecipeCapture is null
                ? _captureBackupState(level, context.TransactionId)
                : _boundFileRecipeCapture.Capture(level, context.TransactionId, cancellationToken);
            // The transport scope is checked on the live state before serialization, and again on
            // the decoded copy below.
            ValidateIniTransportScope(state);
            ValidateServiceTransportScope(state);
            var artifact = new BackupArtifact
            {
                TweakId = Metadata.Id,
                SchemaVersion = BackupSchemaVersion,
                CapturedAtUtc = DateTimeOffset.UtcNow,
                PayloadJson = JsonSerializer.Serialize(state),
                Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["scope"] = "ApplicationOptimization",
                    ["application"] = _definition.DisplayName,
                    ["level"] = level.ToString(),
                    ["quarantine"] = _boundQuarantineTransport is null
                        ? "Path mapping only; content identity and recovery ownership are not established"
                        : "Acquired tree namespace/content; Core ownership and separate native recovery qualification required"
                }
            };
            // The returned artifact is part of the audited attempt. Decode the
            // same payload that fallback can replay instead of keeping the live
            // state, and keep this staged state off Core durable storage until
            // ownership/recovery semantics are accepted separately.
            var published = ReadScopedBackup(artifact, allowHistoricalScope: false);
            // Without a quarantine transport, quarantine entries must meet the recovery
            // requirement. With one, the captured tree originals are validated instead.
            if (_boundQuarantineTransport is null)
                RequireQualifiedQuarantineRecovery(published);
            else
                ValidateTreeOriginals(published, cancellationToken);
            ValidateIniTransportScope(published);
            ValidateServiceTransportScope(published);
            // The decoded payload is checked against fresh preference-file encoding, bound
            // originals, recipe processes and the Edge version. This ensures the plan matches the
            // machine as well as the capture.
            ValidateFreshIniEncoding(published, cancellationToken);
            if (_boundIniTransport is not null)
                ValidateBoundOriginals(published, cancellationToken);
            if (IsBoundFileRecipe)
                ValidateFileRecipeProcesses(published, cancellationToken);
            ValidateEdgeBrowserVersion(published, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The stored copy gets its own read-only metadata dictionary, so edits the caller
            // makes to the returned artifact's Metadata cannot reach it.
            var captureArtifact = _boundIniTransport is not null || _boundQuarantineTransport is not null
                ? artifact with { Metadata = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(artifact.Metadata, StringComparer.Ordinal)) }
                : null;
            lock (_pendingBackups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Publishing succeeds only if the reservation is still this exact preparation and
                // TryPublish accepts the decoded plan. A concurrent replacement makes this capture
                // fail.
                if (!_pendingBackups.TryGetValue(context.TransactionId, out var current) || !ReferenceEquals(current, preparation) || !preparation.TryPublish(published))
                    throw new InvalidOperationException("Application capture lost its transaction reservation.");
                // The same copy is stored in whichever slot has a bound transport; the slot
                // without one stays null.
                preparation.IniArtifact = _boundIniTransport is null ? null : captureArtifact;
                preparation.TreeArtifact = _boundQuarantineTransport is null ? null : captureArtifact;
            }
            return ValueTask.FromResult(artifact);
        }
        catch
        {
            // Cleanup cancels this capture and removes the map entry only while it still points at
            // this preparation. A newer reservation from another capture is left in place.
            lock (_pendingBackups)
            {
                preparation.TryCancelCapture();
                if (_pendingBackups.TryGetValue(context.TransactionId, out var current) && ReferenceEquals(current, preparation))
                    _pendingBackups.TryRemove(context.TransactionId, out _);
            }
            // The original exception is rethrown after cleanup, so callers see the real cause.
            throw;
        }
    }

    /// <summary>
    /// Claims the published plan for the transaction and dispatches it to a bound file-recipe,
    /// preference-file or quarantine handler, or runs the in-place path here. Every in-place exit
    /// completes the claimed attempt, marking whether mutation was entered.
    /// </summary>
    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PreparedApplicationAttempt preparation;
        ApplicationOptimizationBackup plan;
        // Only a plan handed out by TryClaimApply proceeds. Without one the result is Blocked and
        // nothing is touched.
        lock (_pendingBackups)
        {
            // Revalidation may have been the last caller-controlled boundary.
            // The pending transition and commit-side stop-check are serialized.
            cancellationToken.ThrowIfCancellationRequested();
            if (!_pendingBackups.TryGetValue(context.TransactionId, out preparation!) || !preparation.TryClaimApply(out plan!))
                return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation because an unclaimed exact application backup is not available."));
        }

        // The native check follows the claim, so the claimed attempt can be closed as rejected
        // before mutation rather than left claimed.
        if (_nativeForwardUnavailableReason is { } nativeReason)
        {
            lock (_pendingBackups)
                preparation.TryCompleteApply(rejectedBeforeMutation: true);
            return ValueTask.FromResult(OperationResult.Blocked(nativeReason));
        }

        // Dispatch order is file recipe, browser-policy rejection, bound preference-file
        // transport, bound quarantine transport, then the in-place path below.
        if (IsBoundFileRecipe)
            return ApplyBoundFileRecipeAsync(context, plan, preparation, cancellationToken);

        if (plan.BrowserPolicyOriginal is not null)
        {
            lock (_pendingBackups)
                preparation.TryCompleteApply(rejectedBeforeMutation: true);
            return ValueTask.FromResult(OperationResult.Blocked(
                "Contextual browser policy originals require the mixed resource mutation and recovery consumer. The legacy Registry writer was not entered."));
        }

        if (_boundIniTransport is not null)
            return ApplyBoundIniAsync(context, plan, preparation, cancellationToken);

        if (_boundQuarantineTransport is not null)
            return ApplyBoundQuarantineAsync(context, plan, preparation, cancellationToken);

        // fallbackConsumed is passed to TryCompleteApply in the finally block as
        // rejectedBeforeMutation. Every early Blocked return and every cancellation during the
        // pre-checks sets it. Once the write loops begin it stays false, so the attempt is
        // recorded as having entered mutation.
        var fallbackConsumed = false;
        try
        {
            if (plan.IniFiles.Any(file => file.FileBinding is not null))
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because acquired file bindings require a qualified context and ownership consumer."));
            }
            // Only files whose desired bytes differ from the captured original need a write. A
            // plan with identical pairs passes this gate.
            if (!_iniMutationSupported
                && plan.IniFiles.Any(file => !string.Equals(file.OriginalBase64, file.DesiredBase64, StringComparison.Ordinal)))
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because preference-file changes require a qualified native write and recovery transport."));
            }
            if (RequiresUnavailableServiceMutation(plan))
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because this selection requires a qualified SCM service configuration and recovery transport."));
            }
            try
            {
                // Cancellation here is rethrown, after the attempt is marked as rejected. An
                // expected failure becomes Blocked with the exception type name in the message.
                ValidateEdgeBrowserVersion(plan, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                fallbackConsumed = true;
                throw;
            }
            catch (Exception ex) when (IsExpectedMutationException(ex) || ex is InvalidDataException)
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because Edge browser support changed or could not be revalidated ("
                    + ex.GetType().Name + ")."));
            }
            if (plan.Quarantine.Count > 0)
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because file quarantine has no qualified content-identity and recovery manifest."));
            }
            ValidateIniTransportScope(plan);
            ValidateServiceTransportScope(plan);
            if (plan.UnreadableTaskPaths.Count > 0)
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    $"Apply blocked before mutation because {plan.UnreadableTaskPaths.Count} matching scheduled task(s) could not be captured exactly."));
            }
            // Revalidate every captured original immediately before each
            // write. A selected-level plan is an all-or-specific-failure unit;
            // a concurrent change blocks the entire plan without entering the
            // mutation boundary.
            try
            {
                // This first pass checks every Registry, service and task original before any
                // write. A change in the last item therefore blocks the plan before the first item
                // is touched.
                foreach (var registry in plan.Registry)
                    ValidateRegistryOriginal(registry, cancellationToken);
                foreach (var service in plan.Services)
                    ValidateServiceOriginal(service, cancellationToken);
                foreach (var task in plan.Tasks)
                    ValidateTaskOriginal(task, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                fallbackConsumed = true;
                throw;
            }
            catch (Exception ex) when (IsExpectedMutationException(ex) || ex is InvalidDataException)
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because a captured Registry, service or task original changed or could not be read ("
                    + ex.GetType().Name + ")."));
            }
            try
            {
                foreach (var file in plan.IniFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each preference file must still hold exactly its captured bytes. Any
                    // difference blocks the plan before mutation.
                    if (!IniMatchesBase64(file.FilePath, file.OriginalBase64))
                    {
                        fallbackConsumed = true;
                        return ValueTask.FromResult(OperationResult.Blocked(
                            "Apply blocked before mutation because an application preference file changed or is unavailable since backup."));
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                fallbackConsumed = true;
                throw;
            }
            catch (Exception ex) when (IsExpectedMutationException(ex))
            {
                fallbackConsumed = true;
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Apply blocked before mutation because an application preference original could not be read ("
                    + ex.GetType().Name + ")."));
            }

            // An index loop is used so the plan index can be recorded in RegistryMutationAttempts
            // before the write. A write that throws is therefore still listed as attempted.
            for (var index = 0; index < plan.Registry.Count; index++)
            {
                var snapshot = plan.Registry[index];
                // Each original is checked again immediately before its own write, narrowing the
                // window after the first pass.
                ValidateRegistryOriginal(snapshot, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                lock (_pendingBackups)
                    preparation.RegistryMutationAttempts.Add(index);
                _applyWriteRegistry(snapshot);
            }
            foreach (var service in plan.Services)
            {
                ValidateServiceOriginal(service, cancellationToken);
                // A service whose start value already equals the disabled value and that was not
                // running is skipped, and no attempt is recorded for it.
                if (service.StartValueExisted && service.StartValue == DisabledServiceStartValue && !service.WasRunning)
                    continue;
                cancellationToken.ThrowIfCancellationRequested();
                lock (_pendingBackups)
                    preparation.ServiceMutationAttempts.Add(service.ServiceName);
                // The order is disable startup, request a stop only if it is running, then wait
                // for the stopped state. A timeout throws, which the outer handler turns into Fail
                // if it is an expected exception.
                _serviceOperations.WriteStart(service.ServiceName, DisabledServiceStartValue);
                if (_serviceOperations.ReadRunning(service.ServiceName))
                    _serviceOperations.RequestRuntime(service.ServiceName, false);
                if (!_serviceOperations.WaitForState(service.ServiceName, false))
                    throw new InvalidOperationException($"Service '{service.ServiceName}' did not stop after its startup state was disabled.");
            }
            foreach (var task in plan.Tasks)
            {
                ValidateTaskOriginal(task, cancellationToken);
                // Tasks that were already disabled at capture are skipped without recording an
                // attempt.
                if (!task.WasEnabled)
                    continue;
                cancellationToken.ThrowIfCancellationRequested();
                lock (_pendingBackups)
                    preparation.TaskMutationAttempts.Add(task.TaskPath);
                // Success requires both the set call and a read-back of false. A null read-back
                // counts as failure and falls through to the throw.
                if (_taskOperations.SetEnabled(task.TaskPath, false)
                    && _taskOperations.ReadEnabled(task.TaskPath) is false)
                    continue;
                throw new InvalidOperationException($"Scheduled task '{task.TaskPath}' could not be disabled and verified.");
            }
            // Processes are closed only when the plan requires it and the preference-file
            // transport is not synthetic. The closed count goes into the success message.
            var closed = RequiresProcessClosure(plan) && !_syntheticIniTransport
                ? StopProcesses(cancellationToken)
                : 0;
            if (RequiresProcessClosure(plan) && !_syntheticIniTransport)
            {
                // Running process names are read again after stopping. Any survivor aborts before
                // preference files are written.
                var remaining = GetRunningProcessNames();
                if (remaining.Count > 0)
                    throw new InvalidOperationException(
                        "Application process closure could not be verified: " + string.Join(", ", remaining) + ".");
            }
            // Preference files are written only after the process closure. Each is rechecked
            // against its original, and newer content causes a throw instead of being overwritten.
            for (var fileIndex = 0; fileIndex < plan.IniFiles.Count; fileIndex++)
            {
                var file = plan.IniFiles[fileIndex];
                cancellationToken.ThrowIfCancellationRequested();
                if (!IniMatchesBase64(file.FilePath, file.OriginalBase64))
                    throw new InvalidOperationException("An application preference file changed before its write; newer content was preserved.");
                cancellationToken.ThrowIfCancellationRequested();
                if (!string.Equals(file.OriginalBase64, file.DesiredBase64, StringComparison.Ordinal))
                {
                    // The file index is recorded before the write, matching the Registry pattern.
                    lock (_pendingBackups)
                        preparation.IniMutationAttempts.Add(fileIndex);
                    _writeIniBytes(file.FilePath, DecodeCanonicalIniBytes(file.DesiredBase64));
                }
            }
            foreach (var item in plan.Quarantine)
                MoveToQuarantine(item);

            // The counts reported are plan totals, including items skipped because they were
            // already in the desired state.
            return ValueTask.FromResult(OperationResult.Ok(
                $"{_definition.DisplayName} {plan.Level} applied: {closed} process(es) closed; {plan.Registry.Count} Registry value(s), {plan.Services.Count} service(s), {plan.Tasks.Count} task(s), {plan.IniFiles.Count} exact application-preference file(s), and {plan.Quarantine.Count} quarantine target(s) handled."));
        }
        catch (Exception ex) when (IsExpectedMutationException(ex))
        {
            // A failure after mutation began returns Fail with fallbackConsumed still false, so
            // the recorded attempts mark the transaction as entered.
            return ValueTask.FromResult(OperationResult.Fail(
                "The application optimization could not be completed (" + ex.GetType().Name + "). Automatic rollback will use the captured exact state."));
        }
        finally
        {
            lock (_pendingBackups)
                preparation.TryCompleteApply(fallbackConsumed);
        }
    }

    /// <summary>
    /// Claims a completed attempt and checks every target against its desired state. All mismatches
    /// are collected into one failure list. The transaction's reservation is released when done.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PreparedApplicationAttempt preparation;
        ApplicationOptimizationBackup backup;
        lock (_pendingBackups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Verification requires TryClaimVerification to hand back the plan of a completed
            // attempt. Without it the result is Fail, not Blocked.
            if (!_pendingBackups.TryGetValue(context.TransactionId, out preparation!) || !preparation.TryClaimVerification(out backup!))
                return ValueTask.FromResult(OperationResult.Fail(
                    "Verification requires a completed application attempt with its transaction-scoped plan."));
        }

        // After a successful claim the attempt is completed before returning Blocked, so it does
        // not stay in the verifying state.
        if (_nativeForwardUnavailableReason is { } nativeReason)
        {
            lock (_pendingBackups)
                preparation.TryCompleteVerification();
            return ValueTask.FromResult(OperationResult.Blocked(nativeReason));
        }

        // The dispatch order mirrors ApplyAsync, so each plan is verified by the same kind of
        // handler that applied it.
        if (IsBoundFileRecipe)
            return VerifyBoundFileRecipeAsync(context, backup, preparation, cancellationToken);

        if (backup.BrowserPolicyOriginal is not null)
        {
            lock (_pendingBackups)
                preparation.TryCompleteVerification();
            return ValueTask.FromResult(OperationResult.Blocked(
                "Contextual browser policy verification requires the mixed resource consumer; legacy scalar checks were not used."));
        }

        if (_boundIniTransport is not null)
            return VerifyBoundIniAsync(context, backup, preparation, cancellationToken);

        if (_boundQuarantineTransport is not null)
            return VerifyBoundQuarantineAsync(context, backup, preparation, cancellationToken);

        try
        {
            ValidateIniTransportScope(backup);
            ValidateServiceTransportScope(backup);
            ValidateIniTransportScope(backup);
            ValidateServiceTransportScope(backup);
            // Checks continue past the first mismatch, so one message lists every failing target.
            var failures = new List<string>();
            foreach (var registry in backup.Registry)
            {
                if (!_rollbackRegistryEqualsDesired(registry))
                    failures.Add("Registry:" + registry.ValueName);
            }
            foreach (var service in backup.Services)
            {
                // A service must read as disabled and not running. Services skipped during apply
                // are checked as well.
                if (_serviceOperations.ReadStart(service.ServiceName) != DisabledServiceStartValue
                    || _serviceOperations.ReadRunning(service.ServiceName))
                    failures.Add("Service:" + service.ServiceName);
            }
            foreach (var task in backup.Tasks)
            {
                // An unreadable task (null) counts as a failure, the same as one that is still
                // enabled.
                var enabled = _taskOperations.ReadEnabled(task.TaskPath);
                if (enabled is null || enabled.Value)
                    failures.Add("Task:" + task.TaskPath);
            }
            foreach (var file in backup.IniFiles)
            {
                // Bound preference files cannot be checked here, so each one adds a generic
                // failure entry.
                if (file.FileBinding is not null)
                    failures.Add("Preference:qualified-context-consumer-unavailable");
                else if (!IniMatchesBase64(file.FilePath, file.DesiredBase64))
                    failures.Add("Preference:" + Path.GetFileName(file.FilePath));
            }
            foreach (var item in backup.Quarantine)
            {
                // A quarantine item passes only if its original path is gone and its quarantine
                // path exists.
                if (PathExists(item.OriginalPath) || !PathExists(item.QuarantinePath))
                    failures.Add("Quarantine:" + Path.GetFileName(item.OriginalPath));
            }
            if (RequiresProcessClosure(backup) && !_syntheticIniTransport)
            {
                failures.AddRange(GetRunningProcessNames().Select(static name => "Process:" + name));
            }

            // For example, one enabled task and one running process give "Application verification
            // failed for: Task:\X, Process:Y."
            return ValueTask.FromResult(failures.Count == 0
                ? OperationResult.Ok(
                    $"{_definition.DisplayName} {backup.Level} was applied and every persistent target was verified.")
                : OperationResult.Fail(
                    "Application verification failed for: " + string.Join(", ", failures) + "."));
        }
        finally
        {
            // Whatever the outcome, verification is completed and the map entry is removed only
            // while it still refers to this attempt.
            lock (_pendingBackups)
            {
                preparation.TryCompleteVerification();
                if (_pendingBackups.TryGetValue(context.TransactionId, out var current) && ReferenceEquals(current, preparation))
                    _pendingBackups.TryRemove(context.TransactionId, out _);
            }
        }
    }
}
