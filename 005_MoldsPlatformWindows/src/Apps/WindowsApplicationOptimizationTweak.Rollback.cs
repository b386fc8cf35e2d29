/*
 * Undoes an application optimization from its saved backup artifact, after checking that backup
 * against this tweak's declared scope. RollbackAsync first hands bound file, INI and quarantine
 * recipes to their own restorers. Otherwise it loads the backup through ReadScopedRollbackBackup,
 * which reparses the raw payload JSON and throws InvalidDataException for any Registry, service,
 * task, browser-policy or INI entry outside the declarations. It then reads the prepared attempt
 * stored in the shared _pendingBackups map for this transaction to learn which members were
 * written. Only those members are compensated, each is verified by reading it back, and members
 * that were never attempted or were changed externally are reported separately.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Expected per-member exceptions are caught and turned into labels in one of two lists,
    /// failures or changedOutside. The final Ok or Fail result is chosen from those lists, the
    /// restored count and the unattempted counters. Exceptions from loading or scope validation are
    /// not caught here.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backupArtifact, CancellationToken cancellationToken)
    {
        // The bound recipes are checked in a fixed order: file recipe, then INI transport, then
        // quarantine transport. Only the first match runs, and the generic restore below is
        // skipped.
        if (IsBoundFileRecipe)
        {
            return RestoreBoundFileRecipeAsync(context, backupArtifact);
        }

        if (_boundIniTransport is not null)
        {
            return RestoreBoundIniAsync(context, backupArtifact);
        }
        if (_boundQuarantineTransport is not null)
        {
            return RestoreBoundQuarantineAsync(context, backupArtifact);
        }
        // Historical scope is allowed here, so values written under older declaration sets still
        // validate when they are rolled back.
        ApplicationOptimizationBackup backup = ReadScopedRollbackBackup(backupArtifact);
        if (backup.BrowserPolicyOriginal is not null)
        {
            // No write happens on this path; the saved browser original stays in the artifact for
            // a later consumer.
            return ValueTask.FromResult(OperationResult.Blocked("Contextual browser policy recovery requires the mixed resource ownership consumer. Saved originals remain preserved; the legacy Registry restore was not entered."));
        }
        ValidateServiceTransportScope(backup);
        // The guard flag only affects service restores below.
        bool guard = GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context);
        // These sets stay null when no prepared attempt exists for this transaction. In that case
        // every captured member is treated as attempted and goes through compensation, and the
        // quarantine check further down relies on attemptedRegistry being null.
        HashSet<int>? attemptedRegistry = null;
        HashSet<string>? attemptedServices = null;
        HashSet<string>? attemptedTasks = null;
        HashSet<int>? attemptedIni = null;
        // The state check and the copying of attempt lists happen under the same lock that guards
        // _pendingBackups. The copies let the loops below run without holding it.
        lock (_pendingBackups)
        {
            if (_pendingBackups.TryGetValue(context.TransactionId, out PreparedApplicationAttempt prepared))
            {
                // Only a Rejected or Completed attempt whose serialized original equals this
                // backup may be compensated; any other state or any byte difference in the JSON
                // fails without touching resources.
                if (prepared.State is not (PreparedApplicationAttemptState.Rejected
                    or PreparedApplicationAttemptState.Completed) ||
                    prepared.BackupJson != JsonSerializer.Serialize(backup))
                {
                    return ValueTask.FromResult(OperationResult.Fail("Application recovery was not started because the live attempt or exact original does not match."));
                }
                // A Rejected attempt made no writes, so success is reported without reading or
                // touching anything.
                if (prepared.State == PreparedApplicationAttemptState.Rejected)
                {
                    return ValueTask.FromResult(OperationResult.Ok("No application writes were attempted; current resources were left unchanged, not restored."));
                }
                // Registry and INI attempts are tracked by position in the backup lists. Services
                // and tasks are tracked by name, compared ignoring case.
                attemptedRegistry = new HashSet<int>(prepared.RegistryMutationAttempts);
                attemptedServices = new HashSet<string>(prepared.ServiceMutationAttempts, StringComparer.OrdinalIgnoreCase);
                attemptedTasks = new HashSet<string>(prepared.TaskMutationAttempts, StringComparer.OrdinalIgnoreCase);
                attemptedIni = new HashSet<int>(prepared.IniMutationAttempts);
            }
        }
        // These count members that are only observed and never rewritten; they change the wording
        // of the final success message.
        int registryUnattempted = 0, serviceUnattempted = 0, taskUnattempted = 0, iniUnattempted = 0;
        List<string> changedOutside = [];
        List<string> failures = [];
        int restored = 0;

        for (int index = 0; index < backup.Registry.Count; index++)
        {
            ApplicationRegistrySnapshot snapshot = backup.Registry[index];
            // An unattempted value is only read. If it differs from its captured original, it is
            // preserved as an external change.
            if (attemptedRegistry is not null && !attemptedRegistry.Contains(index))
            {
                registryUnattempted++;
                try
                {
                    if (!_rollbackRegistryMatchesSnapshot(snapshot))
                    {
                        changedOutside.Add($"Registry:{snapshot.ValueName}");
                    }
                }
                catch (Exception caught) when (IsExpectedMutationException(caught))
                {
                    failures.Add($"Registry:{snapshot.ValueName}:unattempted-read:{caught.GetType().Name}");
                }
                continue;
            }
            try
            {
                // A value already at its original needs no write and does not count as restored.
                if (_rollbackRegistryMatchesSnapshot(snapshot))
                {
                    continue;
                }

                // Only a value still holding the desired value is treated as owned and rewritten.
                // Any third value is kept as an external change.
                if (!_rollbackRegistryEqualsDesired(snapshot))
                {
                    changedOutside.Add($"Registry:{snapshot.ValueName}");
                }
                else
                {
                    // start lets a restore be counted only if neither the write nor the readback
                    // added a failure. Example: if the write throws but the readback happens to
                    // match, the write's failure stays and restored is not incremented.
                    int start = failures.Count;
                    try
                    {
                        _rollbackRestoreRegistry(snapshot);
                    }
                    catch (Exception caught) when (IsExpectedMutationException(caught))
                    {
                        failures.Add($"Registry:{snapshot.ValueName}:{caught.GetType().Name}");
                    }
                    try
                    {
                        if (!_rollbackRegistryMatchesSnapshot(snapshot))
                        {
                            failures.Add($"Registry:{snapshot.ValueName}");
                        }
                        else if (failures.Count == start)
                        {
                            restored++;
                        }
                    }
                    catch (Exception caught) when (IsExpectedMutationException(caught))
                    {
                        failures.Add($"Registry:{snapshot.ValueName}:readback:{caught.GetType().Name}");
                    }
                }
            }
            catch (Exception caught) when (IsExpectedMutationException(caught))
            {
                failures.Add($"Registry:{snapshot.ValueName}:{caught.GetType().Name}");
            }
        }

        foreach (ApplicationServiceSnapshot snapshot in backup.Services)
        {
            if (attemptedServices is not null && !attemptedServices.Contains(snapshot.ServiceName))
            {
                serviceUnattempted++;
                try
                {
                    // An unattempted service is only checked through ValidateServiceOriginal, and
                    // nothing is written. InvalidDataException is caught along with the expected
                    // mutation exceptions and recorded as an unattempted-state failure.
                    ValidateServiceOriginal(snapshot, CancellationToken.None);
                }
                catch (Exception caught) when (IsExpectedMutationException(caught) ||
                    caught is InvalidDataException)
                {
                    failures.Add($"Service:{snapshot.ServiceName}:unattempted-state:{caught.GetType().Name}");
                }
                continue;
            }
            try
            {
                // Only these three outcomes add a label; every other outcome counts as a silent
                // success and does not increase restored.
                ApplicationServiceRestoreOutcome outcome = RestoreCapturedService(snapshot, guard);
                if (outcome == ApplicationServiceRestoreOutcome.ExternalStatePreserved)
                {
                    changedOutside.Add($"Service:{snapshot.ServiceName}");
                }
                else if (outcome == ApplicationServiceRestoreOutcome.VerificationFailed)
                {
                    failures.Add($"Service:{snapshot.ServiceName}");
                }
                else if (outcome == ApplicationServiceRestoreOutcome.ConfigurationTransportUnavailable)
                {
                    failures.Add($"Service:{snapshot.ServiceName}:SCM-recovery-transport-unavailable");
                }
            }
            catch (Exception caught) when (IsExpectedMutationException(caught))
            {
                failures.Add($"Service:{snapshot.ServiceName}:{caught.GetType().Name}");
            }
        }

        foreach (ApplicationTaskSnapshot snapshot in backup.Tasks)
        {
            if (attemptedTasks is not null && !attemptedTasks.Contains(snapshot.TaskPath))
            {
                taskUnattempted++;
                try
                {
                    bool? current = _taskOperations.ReadEnabled(snapshot.TaskPath);
                    // Unlike Registry values and INI files, an unattempted task whose state
                    // differs from its capture is a failure, not a preserved external change.
                    if (current != snapshot.WasEnabled)
                    {
                        failures.Add($"Task:{snapshot.TaskPath}:unattempted-state");
                    }
                }
                catch (Exception caught) when (IsExpectedMutationException(caught))
                {
                    failures.Add($"Task:{snapshot.TaskPath}:unattempted-read:{caught.GetType().Name}");
                }
                continue;
            }
            try
            {
                bool? current = _taskOperations.ReadEnabled(snapshot.TaskPath);
                // A task whose enabled state cannot be read is never rewritten.
                if (!current.HasValue)
                {
                    failures.Add($"Task:{snapshot.TaskPath}:state-unavailable");
                }
                else if (current == snapshot.WasEnabled)
                {
                    // No rewrite.
                }
                else if (current is true)
                {
                    // current differs from WasEnabled here, so true means the task was captured
                    // disabled and is now enabled. That was not this tweak's write, so it is kept.
                    changedOutside.Add($"Task:{snapshot.TaskPath}");
                }
                else if (!_taskOperations.SetEnabled(snapshot.TaskPath, snapshot.WasEnabled) ||
                         _taskOperations.ReadEnabled(snapshot.TaskPath) != snapshot.WasEnabled)
                {
                    // Reached when the task was captured enabled and is now disabled. It is
                    // re-enabled, and landing here means SetEnabled returned false or the readback
                    // still differs.
                    failures.Add($"Task:{snapshot.TaskPath}");
                }
            }
            catch (Exception caught) when (IsExpectedMutationException(caught))
            {
                failures.Add($"Task:{snapshot.TaskPath}:{caught.GetType().Name}");
            }
        }

        // INI snapshots are walked from last to first. Labels use the capture index rather than
        // the file path.
        for (int index = backup.IniFiles.Count - 1; index >= 0; index--)
        {
            ApplicationIniFileSnapshot snapshot = backup.IniFiles[index];
            if (attemptedIni is not null && !attemptedIni.Contains(index))
            {
                iniUnattempted++;
                try
                {
                    if (!IniMatchesBase64(snapshot.FilePath, snapshot.OriginalBase64))
                    {
                        changedOutside.Add($"Preference#{index}");
                    }
                }
                catch (Exception caught) when (IsExpectedMutationException(caught) ||
                    caught is OperationCanceledException)
                {
                    failures.Add($"Preference#{index}:unattempted-read:{caught.GetType().Name}");
                }
                continue;
            }
            try
            {
                if (snapshot.FileBinding is not null)
                {
                    // Snapshots carrying a FileBinding are never restored on this path; each one
                    // is recorded as a failure.
                    failures.Add($"Preference#{index}:qualified-context-recovery-unavailable");
                    continue;
                }

                if (IniMatchesBase64(snapshot.FilePath, snapshot.OriginalBase64))
                {
                    continue;
                }

                // Same ownership rule as for Registry values: only a file still byte-equal to the
                // desired content is rewritten.
                if (!IniMatchesBase64(snapshot.FilePath, snapshot.DesiredBase64))
                {
                    changedOutside.Add($"Preference#{index}");
                    continue;
                }
                if (!_iniMutationSupported)
                {
                    failures.Add($"Preference#{index}:native-recovery-transport-unavailable");
                    continue;
                }

                // The whole original content is decoded and written in one call, then compared
                // again against the stored base64 original.
                _writeIniBytes(snapshot.FilePath, DecodeCanonicalIniBytes(snapshot.OriginalBase64));
                if (!IniMatchesBase64(snapshot.FilePath, snapshot.OriginalBase64))
                {
                    failures.Add($"Preference#{index}");
                }
            }
            catch (Exception caught) when (IsExpectedMutationException(caught) ||
                caught is OperationCanceledException)
            {
                // Cancellation during an INI read or write is recorded as a failure for that file,
                // and the loop moves on to the next file.
                failures.Add($"Preference#{index}:{caught.GetType().Name}");
            }
        }

        // Quarantine counts as untouched only when no prepared attempt exists and every item lacks
        // both a file original and a tree original. Example: two items, both without originals,
        // and no prepared attempt, gives true.
        bool quarantineUntouched = attemptedRegistry is null && backup.Quarantine.Count > 0 &&
            backup.Quarantine.All(static item => item.FileOriginal is null && item.TreeOriginal is null);
        if (backup.Quarantine.Count > 0 && !quarantineUntouched)
        {
            // Any other quarantine content blocks a successful result, because there is no saved
            // content to restore it from.
            failures.Add($"Quarantine:unverified-content-ownership:{backup.Quarantine.Count}");
        }
        if (quarantineUntouched && failures.Count == 0)
        {
            // The wording follows the count: 1 gives "1 quarantined path was left", 2 gives "2
            // quarantined paths were left".
            string note = $"{backup.Quarantine.Count} quarantined path{(backup.Quarantine.Count == 1 ? " was" : "s were")} left at both locations: without a saved content original they are neither moved back nor deleted.";
            // This branch returns Ok even when externally changed values were kept. The message
            // picks one of three cases: values were restored, only external changes were seen, or
            // nothing needed a write.
            return ValueTask.FromResult(OperationResult.Ok(restored > 0
                ? $"The application Registry values MOLDS still owned were restored and verified ({restored} restored, {changedOutside.Count} changed outside MOLDS afterwards kept). {note}"
                : changedOutside.Count > 0
                    ? $"Restore skipped: {changedOutside.Count} value(s) of this earlier MOLDS receipt were changed outside MOLDS afterwards and kept; nothing was written. {note}"
                    : "No application value needed a restore write. " + note));
        }
        // Outside the untouched-quarantine case, any failure or preserved external change makes
        // the whole rollback fail, even if other members were restored.
        if (failures.Count > 0 || changedOutside.Count > 0)
        {
            return ValueTask.FromResult(OperationResult.Fail($"Exact application restore is incomplete: {string.Join(", ", failures)}. Preserved external changes: {changedOutside.Count}."));
        }

        // The partial message appears when a prepared attempt left some members unattempted. Those
        // members were only observed at their captured state.
        return ValueTask.FromResult(OperationResult.Ok(
            registryUnattempted > 0 || serviceUnattempted > 0 || taskUnattempted > 0 || iniUnattempted > 0
                ? $"Attempted application changes were compensated and verified. {registryUnattempted} Registry value(s), {serviceUnattempted} service(s), {taskUnattempted} task(s) and {iniUnattempted} preference file(s) were unattempted, observed at their captured state and left unchanged."
                : $"The exact pre-{backup.Level} application state was restored and verified. Previously running applications are not relaunched automatically."));
    }

    /// <summary>
    /// Historical declarations are accepted as extra scope. This is the loader RollbackAsync uses.
    /// </summary>
    internal ApplicationOptimizationBackup ReadScopedRollbackBackup(BackupArtifact artifact) =>
        ReadScopedBackup(artifact, allowHistoricalScope: true);

    /// <summary>
    /// Returns the typed backup unchanged after validating the raw payload separately, so JSON
    /// kinds, ranges and duplicates are checked field by field. Every rejection throws
    /// InvalidDataException. Required arrays that are missing throw from GetProperty.
    /// </summary>
    private ApplicationOptimizationBackup ReadScopedBackup(BackupArtifact artifact, bool allowHistoricalScope)
    {
        ApplicationOptimizationBackup backup = ReadRollbackBackup(artifact, Metadata.Id);
        // The legacy Adobe allowance applies only with historical scope, the Adobe tweak id and
        // Maximum level. It widens the service and task checks below.
        bool legacyAdobeMaximumHistoricalWrite = allowHistoricalScope &&
            string.Equals(Metadata.Id, "apps.optimize-adobe", StringComparison.Ordinal) &&
            backup.Level == ApplicationOptimizationLevel.Maximum;
        using JsonDocument document = JsonDocument.Parse(artifact.PayloadJson);
        if (backup.BrowserPolicyOriginal is { } browserOriginal)
        {
            // Browser policy originals are accepted only for the Edge and Brave tweaks, and only
            // when the raw payload also contains the property.
            if ((Metadata.Id != "apps.optimize-edge" &&
                 Metadata.Id != "apps.optimize-brave") ||
                !document.RootElement.TryGetProperty("BrowserPolicyOriginal", out JsonElement original))
            {
                throw new InvalidDataException("Contextual browser policy original is outside the selected application.");
            }
            // Both sides must carry the exact read-only scope string and literal JSON false for
            // all three authority flags. A missing property throws from GetProperty.
            foreach (string side in new[] { "FileBefore", "FileAfter" })
            {
                JsonElement file = original.GetProperty(side);
                if (file.GetProperty("ContextScope").GetString() !=
                        "apps-read-only-logical-host-account-domain-v1" ||
                    file.GetProperty("PhysicalMachineIdentityObserved").ValueKind != JsonValueKind.False ||
                    file.GetProperty("InteractiveAccountIdentityObserved").ValueKind != JsonValueKind.False ||
                    file.GetProperty("MutationQualified").ValueKind != JsonValueKind.False)
                {
                    throw new InvalidDataException("Read-only browser context provenance cannot claim stronger authority.");
                }
            }
            ApplicationBrowserPolicyOriginalCapture contract = Metadata.Id == "apps.optimize-edge"
                ? ApplicationBrowserPolicyOriginalCapture.EdgeForOriginalValidation(
                    backup.Level,
                    backup.EdgeAdDomainJoined)
                : ApplicationBrowserPolicyOriginalCapture.Native(backup.Level);
            if (Metadata.Id == "apps.optimize-edge" &&
                backup.EdgeBrowserVersions is { } receiptVersions)
            {
                EdgeBrowserPolicyQualification.ValidateCapturedMetadata(receiptVersions);
            }
            contract.ValidateFileOriginal(browserOriginal);
            // The projection and the stored Registry list are compared as serialized strings, so
            // any difference in order or value rejects the backup.
            if (JsonSerializer.Serialize(contract.Project(browserOriginal.Registry)) !=
                JsonSerializer.Serialize(backup.Registry))
            {
                throw new InvalidDataException("Contextual browser original and Registry projection differ.");
            }
        }
        List<ApplicationRegistrySnapshot> observedRegistry = [];
        int registryIndex = 0;
        // Raw element i is paired with backup.Registry[i], so the raw array and the typed list are
        // validated in the same order.
        foreach (JsonElement snapshot in document.RootElement.GetProperty("Registry").EnumerateArray())
        {
            JsonElement hive = RequireRegistryField(snapshot, "Hive");
            JsonElement keyPath = RequireRegistryField(snapshot, "KeyPath");
            JsonElement valueName = RequireRegistryField(snapshot, "ValueName");
            JsonElement desired = RequireRegistryField(snapshot, "DesiredValue");
            // Hive must be a number naming a defined RegistryHive value. KeyPath must be a
            // non-empty string, ValueName a string, and DesiredValue an Int32 number.
            if (hive.ValueKind != JsonValueKind.Number || !hive.TryGetInt32(out int hiveValue) ||
                !Enum.IsDefined(typeof(RegistryHive), hiveValue) ||
                keyPath.ValueKind != JsonValueKind.String || keyPath.GetString() is not { Length: > 0 } ||
                valueName.ValueKind != JsonValueKind.String ||
                desired.ValueKind != JsonValueKind.Number || !desired.TryGetInt32(out int desiredValue))
            {
                throw new InvalidDataException("A captured Registry identity or requested value is invalid.");
            }
            ApplicationRegistrySnapshot target = backup.Registry[registryIndex++];
            // Duplicates are found by a linear scan over the members already seen, using
            // SameRegistryMember.
            if (observedRegistry.Any(previous => SameRegistryMember(previous, target)))
            {
                throw new InvalidDataException("The captured Registry members are duplicated.");
            }
            observedRegistry.Add(target);
            // A declaration matches on the same hive, key path and value name (ignoring case) with
            // a minimum level at or below the backup's level. Historical declarations are added
            // only when allowHistoricalScope is true.
            ApplicationRegistryTarget[] declared = (!allowHistoricalScope
                    ? _rollbackRegistryDeclarations as IEnumerable<ApplicationRegistryTarget>
                    : _rollbackRegistryDeclarations.Concat(_historicalRegistryDeclarations))
                .Where(item => item is not null && item.Hive == target.Hive &&
                               string.Equals(item.KeyPath, target.KeyPath, StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(item.ValueName, target.ValueName, StringComparison.OrdinalIgnoreCase) &&
                               item.MinimumLevel <= backup.Level)
                .ToArray();
            // Every match must have defined enum values, and all matches must share one support
            // boundary; otherwise the scope is ambiguous.
            if (declared.Length == 0 || declared.Any(item =>
                    !Enum.IsDefined(item.MinimumLevel) || !Enum.IsDefined(item.SupportBoundary)) ||
                declared.Select(item => item.SupportBoundary).Distinct().Count() != 1)
            {
                throw new InvalidDataException("The captured Registry member has no unambiguous declared scope.");
            }
            // The desired value must come from the highest matching level. Example: a lower level
            // declares 0 and Maximum declares 1; for a Maximum backup the captured desired value
            // must be 1, and 0 is rejected.
            ApplicationOptimizationLevel highestLevel = declared.Max(item => item.MinimumLevel);
            int[] highestDesiredValues = declared
                .Where(item => item.MinimumLevel == highestLevel)
                .Select(item => item.DesiredValue)
                .Distinct()
                .ToArray();
            if (highestDesiredValues.Length != 1 || highestDesiredValues[0] != desiredValue)
            {
                throw new InvalidDataException("The captured Registry recipe does not match the declared level.");
            }
            // The original-value part of the raw element is checked only after its identity and
            // scope pass.
            ValidateRegistryOriginalMaterial(snapshot);
        }

        HashSet<string> observedServices = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement snapshot in document.RootElement.GetProperty("Services").EnumerateArray())
        {
            JsonElement serviceNameElement = RequireServiceField(snapshot, "ServiceName");
            JsonElement startValueExisted = RequireServiceField(snapshot, "StartValueExisted");
            JsonElement startValue = RequireServiceField(snapshot, "StartValue");
            JsonElement wasRunning = RequireServiceField(snapshot, "WasRunning");
            // If StartValueExisted is true, StartValue must be 0 through 4. If it is false,
            // StartValue must be exactly 3. Example: false with 3 passes, false with 2 throws.
            if (serviceNameElement.ValueKind != JsonValueKind.String ||
                !IsValidServiceName(serviceNameElement.GetString()) ||
                startValueExisted.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                wasRunning.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                startValue.ValueKind != JsonValueKind.Number || !startValue.TryGetInt32(out int captured) ||
                startValueExisted.GetBoolean() && (captured is < 0 or > 4) ||
                !startValueExisted.GetBoolean() && captured != 3)
            {
                throw new InvalidDataException("The captured service original material is invalid.");
            }
            string serviceName = serviceNameElement.GetString()!;
            if (!observedServices.Add(serviceName))
            {
                throw new InvalidDataException("The captured service members are duplicated.");
            }
            // Because && binds tighter than ||, the backup is rejected if any declaration is
            // malformed. It is also rejected if no declaration at this level matches the name,
            // unless the legacy Adobe allowance covers AGMService or AGSService.
            if (_rollbackServiceDeclarations.Any(declaration =>
                    declaration is null || !IsValidServiceName(declaration.NamePattern) ||
                    !Enum.IsDefined(declaration.MinimumLevel)) ||
                !_rollbackServiceDeclarations.Any(declaration =>
                    declaration.MinimumLevel <= backup.Level &&
                    Matches(declaration.NamePattern, serviceName)) &&
                (!legacyAdobeMaximumHistoricalWrite ||
                 (!string.Equals(serviceName, "AGMService", StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(serviceName, "AGSService", StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidDataException("The captured service member has no declared scope at its level.");
            }
        }

        HashSet<string> observedTasks = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement snapshot in document.RootElement.GetProperty("Tasks").EnumerateArray())
        {
            if (snapshot.ValueKind != JsonValueKind.Object ||
                !snapshot.TryGetProperty("TaskPath", out JsonElement taskPath) ||
                taskPath.ValueKind != JsonValueKind.String ||
                !snapshot.TryGetProperty("WasEnabled", out JsonElement wasEnabled) ||
                wasEnabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new InvalidDataException("The captured task original material is incomplete or invalid.");
            }
            // observedTasks is shared with the unreadable-path pass below, so a path cannot appear
            // both as a captured task and as an unreadable one.
            ValidateCapturedTaskPath(taskPath.GetString(), backup.Level, observedTasks,
                legacyAdobeMaximumHistoricalWrite);
        }

        // UnreadableTaskPaths is optional. When present, every entry must be a string that passes
        // the same task scope check.
        if (document.RootElement.TryGetProperty("UnreadableTaskPaths", out JsonElement unreadable))
        {
            foreach (JsonElement path in unreadable.EnumerateArray())
            {
                if (path.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("The unreadable task identity is invalid.");
                }
                ValidateCapturedTaskPath(path.GetString(), backup.Level, observedTasks,
                    legacyAdobeMaximumHistoricalWrite);
            }
        }

        // IniFiles is optional in the raw payload; each capture is checked against the level, with
        // duplicates detected case-insensitively.
        if (document.RootElement.TryGetProperty("IniFiles", out JsonElement iniCaptures))
        {
            HashSet<string> observedIni = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonElement capture in iniCaptures.EnumerateArray())
            {
                ValidateCapturedIniMaterial(capture, backup.Level, observedIni);
            }
        }

        // The INI transport check runs on the typed backup after all the raw checks above have
        // passed.
        ValidateIniTransportScope(backup);

        return backup;
    }
}
