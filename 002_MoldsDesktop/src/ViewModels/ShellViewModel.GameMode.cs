/*
 * Manages the Game Mode side of the shell view model. It loads the stored profiles, per-profile
 * policy settings, session draft, process session and recovery journal once, and reconciles them:
 * orphans are dropped, gaps are filled, and stale session files are deleted unless recovery
 * material must be kept. User commands add, confirm, remove and prepare profiles and sessions.
 * Each of these sets IsGameModeSetupBusy, resets it in a finally block and ends with
 * RaiseGameModeProperties. The commands share the in-memory session fields and two suppression
 * flags with the selection and persistence code. Recovery runs as a single in-flight task that
 * concurrent callers join.
 */
using Molds.Core.Gaming;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Runs its body only until _gameModeProfilesLoaded is set. The flag is set on both the success
    /// and failure paths, so a storage failure is reported once and not retried on every call.
    /// </summary>
    private async Task EnsureGameModeProfilesLoadedAsync()
    {
        if (_gameModeProfilesLoaded)
        {
            return;
        }

        try
        {
            var document = await _gameModeProfileStore.LoadProfilesAsync(CancellationToken.None);
            GameModeProfiles.Clear();
            // Profiles are listed by display name, ignoring case, so "alpha" sorts before "Beta"
            // regardless of the stored order.
            foreach (var profile in document.Profiles.OrderBy(
                static profile => profile.DisplayName,
                StringComparer.OrdinalIgnoreCase))
            {
                GameModeProfiles.Add(profile);
            }

            var policyDocument = await _gameModeProfileStore.LoadProfilePoliciesAsync(CancellationToken.None);
            _gameModeProfilePolicies.Clear();
            // Only settings whose ProfileId belongs to a loaded profile are kept. If an id appears
            // twice, the indexer assignment keeps the later entry.
            foreach (var settings in policyDocument.Settings
                .Where(settings => GameModeProfiles.Any(profile => profile.ProfileId == settings.ProfileId)))
            {
                _gameModeProfilePolicies[settings.ProfileId] = settings;
            }

            // Example: three stored settings where one belongs to a deleted profile leaves two
            // kept entries. The counts differ, so the flag becomes true and the store is
            // rewritten. Duplicate ids shrink the count in the same way.
            var policyStoreNeedsNormalization =
                policyDocument.Settings.Count != _gameModeProfilePolicies.Count;
            foreach (var profile in GameModeProfiles)
            {
                // Every profile without settings gets the "supervised-baseline" preset, and the
                // store is rewritten so the file matches memory.
                if (!_gameModeProfilePolicies.ContainsKey(profile.ProfileId))
                {
                    _gameModeProfilePolicies[profile.ProfileId] =
                        GameModePresetCatalog.CreateSettings(
                            profile.ProfileId,
                            "supervised-baseline",
                            DateTimeOffset.UtcNow);
                    policyStoreNeedsNormalization = true;
                }
            }

            if (policyStoreNeedsNormalization)
            {
                await SaveGameModeProfilePoliciesAsync();
            }

            // Stays set until the finally block clears it. The restored selection falls back to
            // the first profile when the stored id is missing or no longer matches, and to null
            // when there are no profiles.
            _suppressGameModeProfilePersistence = true;
            SelectedGameProfile = document.SelectedProfileId is { } selectedId
                ? GameModeProfiles.FirstOrDefault(profile => profile.ProfileId == selectedId)
                    ?? GameModeProfiles.FirstOrDefault()
                : GameModeProfiles.FirstOrDefault();

            var recoveryJournal = await _gameModeProfileStore.LoadRecoveryJournalAsync(CancellationToken.None);
            _gameModeRecoveryJournal = recoveryJournal;

            var processSession = await _gameModeProfileStore.LoadProcessSessionAsync(CancellationToken.None);
            // Decided before any deletion below. When true, a draft or process session that fails
            // its match checks is kept on disk, and the process session is also kept in memory.
            var preserveRecoveryMaterial = GameModeRecoveryJournalPlanner.RequiresMaterialPreservation(
                recoveryJournal,
                processSession);
            var draft = await _gameModeProfileStore.LoadSessionDraftAsync(CancellationToken.None);
            var selectedProfile = SelectedGameProfile;
            // A draft matches only when the profile id, the normalized full path (ignoring case)
            // and the SHA-256 all agree. GetFullPath makes "C:\Games\..\Games\x.exe" equal
            // "C:\Games\x.exe". It can throw on an invalid path, which the outer catch handles.
            var draftMatchesProfile = draft is not null
                && selectedProfile is not null
                && draft.ProfileId == selectedProfile.ProfileId
                && Path.GetFullPath(draft.ExecutablePath)
                    .Equals(Path.GetFullPath(selectedProfile.ExecutablePath), StringComparison.OrdinalIgnoreCase)
                && draft.ExecutableSha256.Equals(selectedProfile.ExecutableSha256, StringComparison.OrdinalIgnoreCase);
            _gameModeSessionDraft = draftMatchesProfile ? draft : null;
            // A mismatched draft is always dropped from memory, but its file is deleted only when
            // no recovery material has to be preserved.
            if (draft is not null && !draftMatchesProfile && !preserveRecoveryMaterial)
            {
                await _gameModeProfileStore.DeleteSessionDraftAsync(CancellationToken.None);
            }

            // The process session must point at the kept draft's SessionId and carry the same
            // profile, path and hash. If the draft was discarded above, this is false.
            var processMatchesDraft = processSession is not null
                && _gameModeSessionDraft is not null
                && processSession.DraftSessionId == _gameModeSessionDraft.SessionId
                && processSession.ProfileId == _gameModeSessionDraft.ProfileId
                && Path.GetFullPath(processSession.ExecutablePath)
                    .Equals(Path.GetFullPath(_gameModeSessionDraft.ExecutablePath), StringComparison.OrdinalIgnoreCase)
                && processSession.ExecutableSha256.Equals(
                    _gameModeSessionDraft.ExecutableSha256,
                    StringComparison.OrdinalIgnoreCase);
            // A process session survives when it matches the draft or when recovery material is
            // preserved, even without a matching draft.
            _gameModeProcessSession = processMatchesDraft || preserveRecoveryMaterial
                ? processSession
                : null;
            _gameModeSessionFromEarlierRun = _gameModeProcessSession is not null;
            _gameModeProcessProgress = null;
            // The restored session's choices are written straight into the backing fields. The
            // finally block's RaiseGameModeProperties call then refreshes the bindings.
            if (_gameModeProcessSession is { } restoredProcessSession)
            {
                // An unknown preset id maps to the "custom" option instead of leaving the preset
                // unset.
                _selectedGameModePreset = GameModePresetOptions.FirstOrDefault(
                    option => option.Value.Equals(restoredProcessSession.PresetId, StringComparison.Ordinal))
                    ?? GameModePresetOptions.First(option => option.Value.Equals("custom", StringComparison.Ordinal));
                // Each policy mapping recognizes one non-default enum value. Every other mode
                // becomes "windows-managed", and the same pattern is used for power and network
                // below.
                var requestedCpuSetValue =
                    restoredProcessSession.RequestedCpuSetPolicyMode == GameModeCpuSetPolicyMode.PreferPerformanceCores
                        ? "prefer-performance"
                        : "windows-managed";
                _selectedGameModeCpuSetPolicy = GameModeCpuSetPolicyOptions.First(
                    option => option.Value.Equals(requestedCpuSetValue, StringComparison.Ordinal));
                var requestedPowerValue =
                    restoredProcessSession.RequestedPowerPolicyMode == GameModePowerPolicyMode.MoldsPerformanceAc
                        ? "molds-performance-ac"
                        : "windows-managed";
                _selectedGameModePowerPolicy = GameModePowerPolicyOptions.First(
                    option => option.Value.Equals(requestedPowerValue, StringComparison.Ordinal));
                var requestedNetworkValue =
                    restoredProcessSession.RequestedNetworkPolicyMode == GameModeNetworkPolicyMode.MoldsGameTrafficPriority
                        ? "molds-game-traffic-priority"
                        : "windows-managed";
                _selectedGameModeNetworkPolicy = GameModeNetworkPolicyOptions.First(
                    option => option.Value.Equals(requestedNetworkValue, StringComparison.Ordinal));
            }

            // Tests the loaded processSession rather than the field, because the field is already
            // null in exactly this case. The file is removed only when it is neither matched nor
            // preserved.
            if (processSession is not null && !processMatchesDraft && !preserveRecoveryMaterial)
            {
                await _gameModeProfileStore.DeleteProcessSessionAsync(CancellationToken.None);
            }

            // The latest evidence and telemetry reports are reloaded, while their path fields are
            // reset to null.
            _lastGameModeSessionEvidenceReport = await _gameModeProfileStore.LoadLatestSessionEvidenceReportAsync(CancellationToken.None);
            _lastGameModeSessionEvidencePath = null;
            _lastGameModeFrameTelemetryReport = await _gameModeProfileStore.LoadLatestFrameTelemetryReportAsync(CancellationToken.None);
            _lastGameModeFrameTelemetryPath = null;
            _gameModeFrameTelemetryCollectorStatus = _gameModeFrameTelemetryCollector.GetStatus();
            await LoadGameModePresetBenchmarkStateAsync();

            // A process session that is still monitoring, or that failed with live policy still
            // unrestored, but has no journal, is turned into an imported journal.
            // Without this step it would never reach the interrupted-marking step below, and no
            // recovery would be offered.
            if (_gameModeRecoveryJournal is null
                && _gameModeProcessSession is { } migratedSession
                && (migratedSession.State is GameModeProcessSessionState.Monitoring
                    || migratedSession is { State: GameModeProcessSessionState.Failed, HasUnrestoredLivePolicy: true }))
            {
                var migratedJournal = _gameModeRecoveryJournalPlanner.CreateImportedJournal(
                    migratedSession,
                    DateTimeOffset.UtcNow,
                    "Existing supervised process state migrated into the current recovery journal.");
                _gameModeRecoveryJournal = migratedJournal;
            }

            // Any journal that still requires recovery, whether loaded or migrated just above, is
            // marked interrupted and saved. This is also the only point where a migrated journal
            // reaches storage.
            if (_gameModeRecoveryJournal is { RequiresRecovery: true } recovery)
            {
                var interruptedJournal = _gameModeRecoveryJournalPlanner.MarkInterrupted(
                    recovery,
                    DateTimeOffset.UtcNow,
                    "MOLDS started with a Game Mode session that did not record verified closure.");
                await _gameModeProfileStore.SaveRecoveryJournalAsync(interruptedJournal, CancellationToken.None);
                _gameModeRecoveryJournal = interruptedJournal;
            }

            // The status is chosen in priority order: pending recovery, no profiles, restored
            // monitoring session, other restored session, no draft, then restored draft.
            _gameModeProfilesLoaded = true;
            GameModeSetupStatus = HasPendingGameModeRecovery
                ? "Recovery required: a previous supervised session did not close normally. The game will not be terminated; verify timer inactivity, exact priority/CPU Set restoration, temporary QoS deletion, and temporary power-plan closure before continuing."
                : GameModeProfiles.Count == 0
                    ? "Select the exact game executable to create a safe local profile."
                    : _gameModeProcessSession?.State is GameModeProcessSessionState.Monitoring
                        ? "An interrupted supervised monitor was restored from local MOLDS data. Recovery is required before another session; the previous timer lease is inactive, but priority, CPU Set, QoS-policy, or power-plan restoration may still require verification."
                        : _gameModeProcessSession is not null
                            ? "The previous supervised process-session result was restored from local MOLDS data. Its timer, process-priority, and CPU Set restore state is shown below."
                            : _gameModeSessionDraft is null
                                ? "Saved game profiles loaded. No live Game Mode policy is active."
                                : "Your prepared session was restored. Start monitoring, then launch the game normally.";
            await RefreshSelectedGameIdentityAsync(SelectedGameProfile);
        }
        catch (Exception exception)
        {
            // Failure still counts as loaded so the guard at the top holds. Only the exception
            // type name is shown, not its message.
            _gameModeProfilesLoaded = true;
            GameModeSetupStatus = $"Game profile storage unavailable ({exception.GetType().Name}).";
        }
        finally
        {
            _suppressGameModeProfilePersistence = false;
            RaiseGameModeProperties();
        }

        // Runs outside the try, so recovery errors are not reported as storage failures. It is
        // attempted at most once per instance, and it is fire-and-forget;
        // RecoverGameModeSessionAsync handles its own listed exception types.
        if (!_gameModeAutoRecoveryAttempted
            && HasPendingGameModeRecovery
            && (CanDispatchGameModeRecovery || HasTimerResidueOfEarlierRun))
        {
            _gameModeAutoRecoveryAttempted = true;
            _ = RecoverGameModeSessionAsync();
        }
    }

    /// <summary>
    /// Re-inspects the executable and records the user's confirmation of its new identity. It then
    /// discards every session, journal and benchmark-workflow state tied to the old identity, in
    /// memory and in the store. The assessment is recomputed against the confirmed profile, so it
    /// should no longer report a change. The reason string depends on whether the change looked
    /// like a game update.
    /// </summary>
    private async Task ConfirmSelectedGameIdentityAsync()
    {
        if (!CanConfirmSelectedGameIdentity || SelectedGameProfile is not { } profile)
        {
            return;
        }

        IsGameModeSetupBusy = true;
        try
        {
            var inspection = _gameExecutableInspector.Inspect(profile.ExecutablePath);
            var assessment = _gameModeProfilePlanner.AssessExecutableIdentity(profile, inspection);
            var confirmed = _gameModeProfilePlanner.ConfirmExecutableIdentity(
                profile,
                inspection,
                DateTimeOffset.UtcNow,
                assessment.Kind == GameExecutableIdentityChangeKind.LikelyGameUpdate
                    ? "User confirmed a likely game update after reviewing the exact executable identity."
                    : "User reviewed and explicitly confirmed the changed exact executable identity.");
            // Replaced first so the selected profile and its policy settings already point at the
            // confirmed identity before state is cleared and saved.
            ReplaceGameModeProfile(profile, confirmed);
            _gameModeSessionDraft = null;
            _gameModeProcessSession = null;
            _gameModeProcessProgress = null;
            _gameModeRecoveryJournal = null;
            _gameModePresetBenchmarkWorkflow = null;
            await DeleteGameModeSessionStateSafeAsync();
            await _gameModeProfileStore.DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken.None);
            await SaveGameModeProfilesAsync();
            _selectedGameIdentityAssessment = _gameModeProfilePlanner.AssessExecutableIdentity(confirmed, inspection);
            await LoadGameModeCompatibilityStateAsync(confirmed);
            // The message differs only by whether stored benchmark data exists for this executable
            // path. Either way that benchmark cannot be applied to the new build.
            GameModeSetupStatus = LatestBenchmarkMatchesExecutablePath(confirmed)
                ? "New executable identity confirmed. Previous benchmark evidence remains preserved as legacy data and cannot be applied to this build; capture a new baseline before using a recommendation."
                : "New executable identity confirmed. No benchmark recommendation exists for this build; capture a baseline before using benchmark guidance.";
        }
        catch (Exception exception)
        {
            GameModeSetupStatus = "The executable identity was not confirmed: " + exception.Message;
            // On failure the original profile's identity is refreshed so the displayed assessment
            // reflects the executable as it is now.
            await RefreshSelectedGameIdentityAsync(profile);
        }
        finally
        {
            IsGameModeSetupBusy = false;
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Swaps a profile in the observable collection and, if it was selected, re-selects the
    /// replacement through the backing field and an explicit notification instead of the
    /// SelectedGameProfile setter. Selection is compared by ProfileId, while the list position
    /// comes from IndexOf. The binding-suppression flag is raised around the indexer set only for
    /// the selected item and is always cleared afterwards.
    /// </summary>
    private void ReplaceGameModeProfile(GameModeProfile previous, GameModeProfile replacement)
    {
        var wasSelected = _selectedGameProfile?.ProfileId == previous.ProfileId;
        var index = GameModeProfiles.IndexOf(previous);
        if (index >= 0)
        {
            _suppressGameModeProfileSelectionBinding = wasSelected;
            try
            {
                GameModeProfiles[index] = replacement;
            }
            finally
            {
                _suppressGameModeProfileSelectionBinding = false;
            }
        }

        if (wasSelected)
        {
            _selectedGameProfile = replacement;
            OnPropertyChanged(nameof(SelectedGameProfile));
            ApplyGameModeProfilePolicySettings(replacement);
        }
    }

    /// <summary>
    /// Refuses while setup is busy, a session or benchmark is running, recovery is pending, or a
    /// compatibility check is running. A cancelled picker returns without changing anything.
    /// </summary>
    private async Task AddGameProfileAsync()
    {
        if (IsGameModeSetupBusy
            || IsGameModeProcessSessionRunning
            || HasPendingGameModeRecovery
            || IsGameModePresetBenchmarkActive
            || IsGameModeCompatibilityCheckRunning)
        {
            return;
        }

        var executablePath = _gameExecutablePicker.PickExecutable();
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        IsGameModeSetupBusy = true;
        try
        {
            var inspection = _gameExecutableInspector.Inspect(executablePath);
            // An existing profile is matched by normalized full path, ignoring case, not by hash.
            var existing = GameModeProfiles.FirstOrDefault(profile =>
                Path.GetFullPath(profile.ExecutablePath).Equals(
                    Path.GetFullPath(inspection.ExecutablePath),
                    StringComparison.OrdinalIgnoreCase));
            GameModeProfile profile;
            if (existing is not null)
            {
                var assessment = _gameModeProfilePlanner.AssessExecutableIdentity(existing, inspection);
                _selectedGameIdentityAssessment = assessment;
                // A changed identity only selects the existing profile and shows the summary.
                // Replacing it is left to the explicit confirmation command.
                if (assessment.Kind != GameExecutableIdentityChangeKind.Unchanged)
                {
                    _suppressGameModeProfilePersistence = true;
                    try
                    {
                        SelectedGameProfile = existing;
                    }
                    finally
                    {
                        _suppressGameModeProfilePersistence = false;
                    }
                    GameModeSetupStatus = assessment.Summary;
                    return;
                }

                // Identity unchanged, so the stored verification is refreshed in place. A path
                // with no profile creates a new one.
                profile = _gameModeProfilePlanner.RefreshVerifiedIdentity(existing, inspection, DateTimeOffset.UtcNow);
                ReplaceGameModeProfile(existing, profile);
            }
            else
            {
                profile = _gameModeProfilePlanner.CreateProfile(inspection, DateTimeOffset.UtcNow);
                GameModeProfiles.Add(profile);
            }

            // Existing policy settings for the profile are kept, and the defaults are filled in
            // only when missing. The save below runs either way.
            if (!_gameModeProfilePolicies.ContainsKey(profile.ProfileId))
            {
                _gameModeProfilePolicies[profile.ProfileId] =
                    GameModePresetCatalog.CreateSettings(
                        profile.ProfileId,
                        "supervised-baseline",
                        DateTimeOffset.UtcNow);
            }

            await SaveGameModeProfilePoliciesAsync();
            // Any draft, process session or journal is discarded in memory and in the store. The
            // guard above already excluded running sessions and pending recovery.
            _gameModeSessionDraft = null;
            _gameModeProcessSession = null;
            _gameModeProcessProgress = null;
            _gameModeRecoveryJournal = null;
            await _gameModeProfileStore.DeleteSessionDraftAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteProcessSessionAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteRecoveryJournalAsync(CancellationToken.None);
            // The selection is made under persistence suppression, and the profile document is
            // then saved explicitly once.
            _suppressGameModeProfilePersistence = true;
            try
            {
                SelectedGameProfile = profile;
            }
            finally
            {
                _suppressGameModeProfilePersistence = false;
            }

            await SaveGameModeProfilesAsync();
            GameModeSetupStatus = profile.DisplayName +
                " was added using its exact path, size, timestamp, and SHA-256 identity.";
        }
        catch (Exception exception)
        {
            GameModeSetupStatus = "Game could not be added: " + exception.Message;
        }
        finally
        {
            IsGameModeSetupBusy = false;
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// Uses the same refusal guards as adding, plus the requirement of a selection. The document
    /// planner computes both the remaining profiles and the next selection.
    /// </summary>
    private async Task RemoveSelectedGameProfileAsync()
    {
        if (SelectedGameProfile is not { } selectedProfile
            || IsGameModeSetupBusy
            || IsGameModeProcessSessionRunning
            || HasPendingGameModeRecovery
            || IsGameModePresetBenchmarkActive
            || IsGameModeCompatibilityCheckRunning)
        {
            return;
        }

        IsGameModeSetupBusy = true;
        try
        {
            var removedName = selectedProfile.DisplayName;
            var current = new GameModeProfileDocument
            {
                SelectedProfileId = selectedProfile.ProfileId,
                Profiles = GameModeProfiles.ToArray()
            };
            var planned = _gameModeProfileDocumentPlanner.RemoveProfile(current, selectedProfile.ProfileId);

            // Both flags are held while the collection is rebuilt and the selection is assigned
            // through the backing field. Policy settings are applied for the new selection, which
            // may be null.
            _suppressGameModeProfilePersistence = true;
            _suppressGameModeProfileSelectionBinding = true;
            try
            {
                GameModeProfiles.Clear();
                foreach (var profile in planned.Profiles)
                {
                    GameModeProfiles.Add(profile);
                }

                _selectedGameProfile = planned.SelectedProfileId is { } selectedId
                    ? GameModeProfiles.FirstOrDefault(profile => profile.ProfileId == selectedId)
                    : null;
                OnPropertyChanged(nameof(SelectedGameProfile));
                ApplyGameModeProfilePolicySettings(_selectedGameProfile);
            }
            finally
            {
                _suppressGameModeProfileSelectionBinding = false;
                _suppressGameModeProfilePersistence = false;
            }

            // Saves the planned document directly, then drops the removed profile's policy entry
            // and rewrites the policy store.
            await _gameModeProfileStore.SaveProfilesAsync(planned, CancellationToken.None);
            _gameModeProfilePolicies.Remove(selectedProfile.ProfileId);
            await SaveGameModeProfilePoliciesAsync();
            _gameModeSessionDraft = null;
            _gameModeProcessSession = null;
            _gameModeProcessProgress = null;
            _gameModeRecoveryJournal = null;
            await _gameModeProfileStore.DeleteSessionDraftAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteProcessSessionAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteRecoveryJournalAsync(CancellationToken.None);
            _selectedGameIdentityAssessment = null;
            // The identity assessment and compatibility state belonged to the removed profile. The
            // next selection's identity is refreshed fire-and-forget.
            ClearGameModeCompatibilityState();
            if (_selectedGameProfile is not null)
            {
                _ = RefreshSelectedGameIdentityAsync(_selectedGameProfile);
            }

            GameModeSetupStatus = removedName + " was removed from local MOLDS Game Mode profiles.";
        }
        catch (Exception exception)
        {
            GameModeSetupStatus = "The selected game profile could not be removed: " + exception.Message;
        }
        finally
        {
            IsGameModeSetupBusy = false;
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// The Premium tier gate is checked first, before any guard or file access.
    /// </summary>
    private async Task PrepareGameModeSessionAsync()
    {
        if (OpenUpgradeIfBelow(Application.Licensing.MoldsTier.Premium, "Play · Game Mode"))
        {
            return;
        }

        if (SelectedGameProfile is not { } profile
            || IsGameModeSetupBusy
            || IsGameModeProcessSessionRunning
            || HasPendingGameModeRecovery
            || IsGameModePresetBenchmarkActive
            || IsGameModeCompatibilityCheckRunning
            || !IsGameModeSessionCompatibilityAllowed)
        {
            return;
        }

        // A missing executable refuses the command before the busy flag is set.
        if (RefuseMissingGameExecutable(profile.ExecutablePath))
        {
            return;
        }

        IsGameModeSetupBusy = true;
        try
        {
            var inspection = _gameExecutableInspector.Inspect(profile.ExecutablePath);
            var assessment = _gameModeProfilePlanner.AssessExecutableIdentity(profile, inspection);
            _selectedGameIdentityAssessment = assessment;
            // Any identity change stops preparation. The draft is only built against an executable
            // that still matches the stored path, hash and metadata.
            if (assessment.Kind != GameExecutableIdentityChangeKind.Unchanged)
            {
                GameModeSetupStatus = assessment.Summary;
                return;
            }

            var policySettings = GetSelectedGameModePolicySettings();
            var draft = _gameModeProfilePlanner.PrepareSessionDraft(
                profile,
                inspection,
                policySettings,
                DateTimeOffset.UtcNow);
            // The draft is saved and the old process session and journal are deleted, leaving the
            // new draft as the only session state on disk.
            await _gameModeProfileStore.SaveSessionDraftAsync(draft, CancellationToken.None);
            await _gameModeProfileStore.DeleteProcessSessionAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteRecoveryJournalAsync(CancellationToken.None);
            _gameModeSessionDraft = draft;
            _gameModeProcessSession = null;
            _gameModeProcessProgress = null;
            _gameModeRecoveryJournal = null;
            GameModeSetupStatus = "Session draft ready. Selected policies activate only after the exact game process is verified.";
        }
        catch (Exception exception)
        {
            // On failure the session state is cleared in memory, and stored session state is
            // deleted through the helper.
            _gameModeSessionDraft = null;
            _gameModeProcessSession = null;
            _gameModeProcessProgress = null;
            await DeleteGameModeSessionStateSafeAsync();
            GameModeSetupStatus = "Session draft could not be prepared: " + exception.Message;
        }
        finally
        {
            IsGameModeSetupBusy = false;
            RaiseGameModeProperties();
        }
    }

    /// <summary>
    /// True only while a published recovery task exists and has not completed.
    /// </summary>
    public bool IsGameModeRecoveryRunning =>
        _gameModeRecoveryInFlight is { IsCompleted: false };

    /// <summary>
    /// Keeps recovery single-flight: a caller arriving during a running recovery awaits that same
    /// task. A recovery that completes synchronously is awaited without being published, so its
    /// exceptions reach the caller directly.
    /// </summary>
    private async Task RecoverGameModeSessionAsync()
    {
        var running = _gameModeRecoveryInFlight;
        if (running is not null && !running.IsCompleted)
        {
            await running;
            return;
        }

        var recovery = RecoverGameModeSessionWhenIdleAsync();
        if (recovery.IsCompleted)
        {
            await recovery;
            return;
        }

        // Published before the await so IsGameModeRecoveryRunning reads true while
        // RaisePlayProperties updates the bindings.
        _gameModeRecoveryInFlight = recovery;
        RaisePlayProperties();
        try
        {
            await recovery;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or UnauthorizedAccessException or
                InvalidDataException)
        {
            GameModeSetupStatus = "The interrupted Game Mode session could not be recovered: " + exception.Message;
        }
        finally
        {
            // Cleared only if the field still holds this task, so a newer recovery published
            // meanwhile is not erased.
            if (ReferenceEquals(_gameModeRecoveryInFlight, recovery))
            {
                _gameModeRecoveryInFlight = null;
            }
            RaisePlayProperties();
        }
    }

}
