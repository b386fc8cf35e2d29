/*
 * Drives the shell's pre-flight checklist and its personal profile vault. Pre-flight reads run
 * each pending checklist tweak's detection off the UI thread. Boost and Restore then walk the
 * checklist cards one at a time through the same toggle transition, collecting tier-locked cards
 * for one status line and one upgrade prompt. The vault exports the cards active now into a
 * document and imports one back. An import is sorted into ready, already active, skipped and
 * manual buckets, and Apply works through the ready cards in turn. IsPreFlightBusy and
 * _isApplyingProfile stop a second run from starting, and every change to _importedAnalysis must
 * be followed by RaiseImportedProfileProperties so the bound text and commands update.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Core.Contracts;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Security;
using Application = System.Windows.Application;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Fills _preFlightReads with a card contract for each checklist tweak that still needs a read.
    /// It returns at once if a pass is already running or no system profile is known, and its
    /// finally clears the flag and calls RefreshPreFlight even when a read throws.
    /// </summary>
    private async Task EnsurePreFlightReadsAsync()
    {
        if (_isPreFlightReadRunning || _currentSystemProfile is not { } systemProfile)
        {
            return;
        }

        // Definitions are matched to loaded tweaks by case-insensitive id, and OfType drops the
        // nulls that FirstOrDefault gives for a definition with no tweak. So reads can be shorter
        // than the list of matched definitions.
        ITweak[] reads = PreFlightDefinitions
            .Where(definition => _cardsById.TryGetValue(definition.Id, out var card)
                && PreFlightItemViewModel.NeedsChecklistRead(card))
            .Select(definition => _tweaks.FirstOrDefault(tweak =>
                string.Equals(tweak.Metadata.Id, definition.Id, StringComparison.OrdinalIgnoreCase)))
            .OfType<ITweak>()
            .ToArray();
        if (reads.Length == 0)
        {
            return;
        }

        _isPreFlightReadRunning = true;
        try
        {
            // This one dictionary is handed to every context in the pass, so all reads share one
            // session id. Each context still gets its own id and timestamp.
            var properties = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["molds.startup-detection-session"] = Guid.NewGuid().ToString("N"),
                ["molds.startup-detection-lane"] = "Play checklist"
            };
            foreach (ITweak tweak in reads)
            {
                TweakDetection detection;
                try
                {
                    var context = new TweakExecutionContext(
                        Guid.NewGuid(), DateTimeOffset.UtcNow, systemProfile, properties);
                    // Each tweak has its own 30-second budget. The token goes to both Task.Run and
                    // DetectAsync, so a cancel before or during detection ends up in the catch
                    // below as an exception.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    // A settings provider can wait on input-latency work of its own, which never
                    // stays on a window's dispatcher thread - read PC state off-thread.
                    detection = await Task.Run(() => tweak.DetectAsync(context, timeout.Token).AsTask(), timeout.Token);
                }
                catch (Exception ex)
                {
                    // Any failure, a timeout included, becomes a Blocked detection naming only the
                    // exception type, so one failing tweak doesn't stop the rest of the pass.
                    detection = TweakDetection.Blocked("Detection failed (" + ex.GetType().Name + ").");
                }

                // The indexer replaces any earlier read stored for the same id.
                _preFlightReads[tweak.Metadata.Id] = new TweakCardContractFactory().Create(tweak.Metadata, detection);
            }
        }
        finally
        {
            _isPreFlightReadRunning = false;
            RefreshPreFlight();
        }
    }

    /// <summary>
    /// Either command may not have been created yet, hence the null checks.
    /// </summary>
    private void RaisePreFlightCommands()
    {
        _boostPreFlightCommand?.RaiseCanExecuteChanged();
        _restorePreFlightCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// "Boost me" over the pre-flight list: each setting MOLDS recognizes on this PC is turned on
    /// one at a time. A setting whose tier is above the local license is counted instead of changed.
    /// </summary>
    private async Task BoostPreFlightAsync()
    {
        if (IsPreFlightBusy)
        {
            return;
        }

        // The license gate runs before the busy flag is set, so sending the person to the upgrade
        // page leaves the pre-flight state untouched.
        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · System Pre-Flight Check"))
        {
            return;
        }

        IsPreFlightBusy = true;
        int applied = 0;
        var locked = new List<TweakCardViewModel>();
        // The restart batch opens before the loop. Complete feeds the status line and Dispose runs
        // in the finally, even when a toggle throws.
        NetworkAdapterRestartBatch adapterRestarts = NetworkAdapterRestartBatch.Begin();
        try
        {
            // ToArray fixes the card list before the first await, so the loop walks the cards as
            // they stood when Boost began.
            foreach (TweakCardViewModel card in PreFlightBoostCards().ToArray())
            {
                // Locked cards aren't touched; they feed the trailing status sentence and the
                // single upgrade prompt in the finally.
                if (IsTierLocked(card))
                {
                    locked.Add(card);
                    continue;
                }

                if (!CanRequestGeneralSafeAction(card))
                {
                    continue;
                }

                PreFlightStatus = $"Applying {card.DisplayTitle}…";
                await RunCardToggleTransitionAsync(
                    card, true, () => RequestGeneralSafeActionAsync(card));
                // Success is read from the card's toggle after the transition, not from a return
                // value. Worked example: five cards, one locked, three end up on gives "3
                // setting(s) applied with a saved original. Restore puts them back." followed by
                // the one-card locked sentence.
                if (card.ToggleIsOn)
                {
                    applied++;
                }

                // An open execution overlay stops the run after the current card, and the counts
                // so far still go into the status.
                if (IsExecutionOverlayOpen)
                {
                    break;
                }
            }

            PreFlightStatus = (applied == 0
                    ? "Nothing was changed."
                    : $"{applied} setting(s) applied with a saved original. Restore puts them back.")
                + LockedPreFlightStatus(locked)
                + AdapterRestartStatus(adapterRestarts.Complete());
        }
        finally
        {
            adapterRestarts.Dispose();
            IsPreFlightBusy = false;
            RefreshPreFlight();
            // The upgrade prompt opens only after the busy flag is cleared and the list refreshed,
            // at most once per run.
            OpenUpgradeForLocked(locked);
        }
    }

    /// <summary>
    /// "Restore everything": each backed-up setting gets its saved original back, one at a time.
    /// </summary>
    private async Task RestorePreFlightAsync()
    {
        if (IsPreFlightBusy)
        {
            return;
        }

        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Play · System Pre-Flight Check"))
        {
            return;
        }

        IsPreFlightBusy = true;
        int restored = 0;
        var locked = new List<TweakCardViewModel>();
        NetworkAdapterRestartBatch adapterRestarts = NetworkAdapterRestartBatch.Begin();
        try
        {
            foreach (TweakCardViewModel card in PreFlightRestoreCards().ToArray())
            {
                if (IsTierLocked(card))
                {
                    locked.Add(card);
                    continue;
                }

                // A card is restored only if it has a restorable history entry and allows an
                // inline restore. Otherwise it is skipped without being counted.
                GeneralSafeActionHistoryItemViewModel? item = FindRestorableHistoryForCard(card);
                if (item is null || !CanRequestInlineGeneralRestore(card))
                {
                    continue;
                }

                PreFlightStatus = $"Restoring {card.DisplayTitle}…";
                await RunCardToggleTransitionAsync(card, false, () => RequestGeneralRestoreAsync(item, true));
                // A restore counts only if the card's toggle ends up off after the transition.
                if (!card.ToggleIsOn)
                {
                    restored++;
                }

                if (IsExecutionOverlayOpen)
                {
                    break;
                }
            }

            PreFlightStatus = (restored == 0 ? "Nothing to restore." : $"{restored} setting(s) restored to the originals MOLDS saved.")
                + LockedPreFlightStatus(locked)
                + AdapterRestartStatus(adapterRestarts.Complete());
        }
        finally
        {
            adapterRestarts.Dispose();
            IsPreFlightBusy = false;
            RefreshPreFlight();
            OpenUpgradeForLocked(locked);
        }
    }

    /// <summary>
    /// Returns an empty string when nothing is locked, so appending it adds nothing. The text
    /// starts with a space so it can follow the main sentence, and it names the tier with the
    /// highest enum value among the locked cards. Example with one card: " 1 setting needs
    /// &lt;product&gt; and was left unchanged."
    /// </summary>
    private static string LockedPreFlightStatus(IReadOnlyCollection<TweakCardViewModel> locked)
    {
        if (locked.Count == 0)
        {
            return string.Empty;
        }

        MoldsTier highest = locked.Max(card => card.RequiredTier);
        return $" {locked.Count} {(locked.Count == 1 ? "setting needs" : "settings need")} {MoldsTiers.ProductName(highest)} and {(locked.Count == 1 ? "was" : "were")} left unchanged.";
    }

    private void OpenUpgradeForLocked(IReadOnlyCollection<TweakCardViewModel> locked)
    {
        if (locked.Count > 0)
        {
            // One prompt is opened, for the highest tier among the locked cards, rather than one
            // per card.
            OpenUpgrade(locked.Max(card => card.RequiredTier), "A setting of this pre-flight profile");
        }
    }

    /// <summary>
    /// When set, this is called for each target in ApplyImportedProfileAsync in place of
    /// ApplyImportedTweakAsync. Its bool tells whether the card ended up on.
    /// </summary>
    public Func<TweakCardViewModel, Task<bool>>? ProfileTweakApplier { get; set; }

    /// <summary>
    /// Number of settings MOLDS counts as active right now.
    /// </summary>
    public int ActiveTweakCount => Cards.Count(card => card.CountsAsActive && !card.HasRequiredVendorLabel);

    /// <summary>
    /// Singular only for exactly one: 0 gives "0 tweaks currently enabled on this PC".
    /// </summary>
    public string ActiveSnapshotLabel =>
        $"{ActiveTweakCount} tweak{(ActiveTweakCount == 1 ? string.Empty : "s")} currently enabled on this PC";

    public string? ProfileVaultStatus
    {
        get => _profileVaultStatus;
        // SetProperty raises only this property, so callers raise HasProfileVaultStatus themselves
        // after changing it.
        private set => SetProperty(ref _profileVaultStatus, value);
    }

    public bool HasProfileVaultStatus => !string.IsNullOrEmpty(ProfileVaultStatus);

    /// <summary>
    /// A .moldsprofile file chosen in the import dialog, waiting for the person to look it over
    /// and press Apply. Nothing on this PC changes until that happens.
    /// </summary>
    public Services.MoldsProfileDocument? ImportedProfile => _importedProfile;

    public ICommand ExportProfileCommand =>
        _exportProfileCommand ??= new RelayCommand(_ =>
        {
            // Export has no CanExecute, so the Premium gate is checked each time it runs.
            if (OpenUpgradeIfBelow(MoldsTier.Premium, "Personal Profile Vault"))
            {
                return;
            }

            ExportProfile();
        });

    /// <summary>
    /// Import is disabled while a profile is being applied, so the analysis can't be replaced in
    /// the middle of a run.
    /// </summary>
    public ICommand ImportProfileCommand =>
        _importProfileCommand ??= new RelayCommand(
            _ =>
            {
                if (OpenUpgradeIfBelow(MoldsTier.Premium, "Personal Profile Vault"))
                {
                    return;
                }

                ImportProfile();
            },
            _ => !_isApplyingProfile);

    /// <summary>
    /// The task is discarded: the command returns at once, and progress reaches the view through
    /// the bound progress properties.
    /// </summary>
    public ICommand ApplyImportedProfileCommand =>
        _applyImportedProfileCommand ??= new RelayCommand(
            _ => _ = ApplyImportedProfileAsync(),
            _ => !_isApplyingProfile && _importedAnalysis?.Ready is { Count: > 0 });

    public ICommand ClearImportedProfileCommand =>
        _clearImportedProfileCommand ??= new RelayCommand(
            _ => ClearImportedProfile(),
            _ => !_isApplyingProfile && _importedAnalysis is not null);

    public bool HasImportedProfile => _importedAnalysis is not null;

    /// <summary>
    /// Worked example: 3 ready, 2 already active and 1 skipped give "Imported Profile: 3 compatible
    /// tweaks ready (2 already active · 1 skipped for different hardware)".
    /// </summary>
    public string ImportedProfileSummary
    {
        get
        {
            ImportedProfileAnalysis? analysis = _importedAnalysis;
            if (analysis is null)
            {
                return string.Empty;
            }

            return $"Imported Profile: {analysis.Ready.Count} compatible tweak{(analysis.Ready.Count == 1 ? string.Empty : "s")} ready " +
                   $"({analysis.AlreadyActive} already active · {analysis.Skipped} skipped for different hardware)";
        }
    }

    public string ImportedProfileSource
    {
        get
        {
            ImportedProfileAnalysis? analysis = _importedAnalysis;
            if (analysis is null)
            {
                return string.Empty;
            }

            // The model part is left out when Machine or its model is missing, and the manual part
            // only appears above zero, e.g. "gaming.moldsprofile · 12 listed · 2 need their own
            // switch".
            return
                $"{analysis.FileName} · {analysis.Document.Tweaks.Count} listed"
                + (string.IsNullOrWhiteSpace(analysis.Document.Machine?.Model) ? string.Empty : $" · exported on {analysis.Document.Machine.Model}")
                + (analysis.ManualChoice > 0 ? $" · {analysis.ManualChoice} need their own switch" : string.Empty);
        }
    }

    /// <summary>
    /// True while Apply Imported Profile is turning its tweaks on, one at a time, through the same
    /// audited action path the rows themselves use.
    /// </summary>
    public bool IsApplyingProfile
    {
        get => _isApplyingProfile;
        private set
        {
            // Apply, Clear and Import all read this flag in CanExecute, so they are re-queried
            // only when the value really changes.
            if (!SetProperty(ref _isApplyingProfile, value))
            {
                return;
            }

            (ApplyImportedProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClearImportedProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ImportProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(ShowsProfileApplyProgress));
        }
    }

    public string? ProfileApplyProgress
    {
        get => _profileApplyProgress;
        private set
        {
            if (SetProperty(ref _profileApplyProgress, value))
            {
                OnPropertyChanged(nameof(ShowsProfileApplyProgress));
            }
        }
    }

    /// <summary>
    /// The panel stays visible after a run as long as the last message isn't empty; Clear and a new
    /// import blank it.
    /// </summary>
    public bool ShowsProfileApplyProgress => _isApplyingProfile || !string.IsNullOrEmpty(_profileApplyProgress);

    /// <summary>
    /// How much of the apply run is done, from 0 to 1, so the bar can show a real fill instead of
    /// an indeterminate spinner.
    /// </summary>
    public double ProfileApplyFraction
    {
        get => _profileApplyFraction;
        private set
        {
            if (SetProperty(ref _profileApplyFraction, value))
            {
                OnPropertyChanged(nameof(ProfileApplyPercent));
            }
        }
    }

    /// <summary>
    /// Rounded to one decimal: a fraction of 2/3 shows 66.7.
    /// </summary>
    public double ProfileApplyPercent => Math.Round(_profileApplyFraction * 100, 1);

    public string ApplyImportedProfileLabel =>
        _importedAnalysis?.Ready is { Count: > 0 } ready
            ? $"Apply Imported Profile ({ready.Count})"
            : "Apply Imported Profile";

    /// <summary>
    /// Decides what an imported profile would or wouldn't apply on this PC. Nothing is changed
    /// here.
    /// </summary>
    public ImportedProfileAnalysis AnalyzeImportedProfile(Services.MoldsProfileDocument document, string fileName)
    {
        // Only the document is checked for null; fileName is stored as given.
        ArgumentNullException.ThrowIfNull(document);

        var ready = new List<TweakCardViewModel>();
        var skipped = 0;
        var alreadyActive = 0;
        var manual = 0;
        // Cards are indexed by case-insensitive id, and TryAdd keeps the first card if two share
        // an id.
        var byId = new Dictionary<string, TweakCardViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (TweakCardViewModel card in Cards)
        {
            byId.TryAdd(card.Id, card);
        }

        // Repeated ids in the file are counted once, ignoring case, so each id lands in exactly
        // one bucket: "a", "A", "b" make two ids.
        foreach (string id in document.Tweaks.Select(tweak => tweak.Id).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The order of checks matters. An unknown, vendor-labeled, unavailable or blocked card
            // counts as skipped before its active state is looked at, so a blocked card that is on
            // still counts as skipped.
            if (!byId.TryGetValue(id, out TweakCardViewModel? card) || card.HasRequiredVendorLabel || card.IsUnavailable || card.State == TweakCardState.Blocked)
            {
                skipped++;
            }
            else if (card.CountsAsActive)
            {
                alreadyActive++;
            }
            else if (card.IsBiosFirmwareCard
                     || RequiresAdapterRestartConfirmation(card.Id)
                     || IsApplicationOptimizationId(card.Id)
                     || IsBrowserFixedChoice(card.Id)
                     || !card.IsReversible)
            {
                // These cards need their own switch and are never applied from a profile; the
                // count shows in ImportedProfileSource.
                manual++;
            }
            else
            {
                // Only cards that pass every check above become Apply targets.
                ready.Add(card);
            }
        }

        return new ImportedProfileAnalysis(document, fileName, ready, alreadyActive, skipped, manual);
    }

    private void ClearImportedProfile()
    {
        // Clearing is refused during a run, because the loop still works on the analysis it read
        // at the start.
        if (_isApplyingProfile)
        {
            return;
        }

        _importedProfile = null;
        _importedAnalysis = null;
        ProfileApplyProgress = string.Empty;
        ProfileApplyFraction = 0;
        ProfileVaultStatus = string.Empty;
        OnPropertyChanged(nameof(ImportedProfile));
        OnPropertyChanged(nameof(HasProfileVaultStatus));
        RaiseImportedProfileProperties();
    }

    /// <summary>
    /// The summary, source and label getters read _importedAnalysis directly and have no setter to
    /// raise them. So this must be called after every change to that field, or the view and the
    /// command states go stale.
    /// </summary>
    private void RaiseImportedProfileProperties()
    {
        OnPropertyChanged(nameof(HasImportedProfile));
        OnPropertyChanged(nameof(ImportedProfileSummary));
        OnPropertyChanged(nameof(ImportedProfileSource));
        OnPropertyChanged(nameof(ApplyImportedProfileLabel));
        (ApplyImportedProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ClearImportedProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Turns each compatible imported tweak on, one at a time, as its own audited action - the same
    /// path the Tweaks cards use, so each one gets its own receipt and its own progress card.
    /// Anything already active is left alone rather than toggled off.
    /// </summary>
    public async Task ApplyImportedProfileAsync()
    {
        // Returns at once if a run is already going or nothing is ready.
        if (_isApplyingProfile || _importedAnalysis is not { Ready.Count: > 0 } analysis)
        {
            return;
        }

        // Ready is filtered again because cards may have turned on since the analysis was made.
        TweakCardViewModel[] targets = analysis.Ready.Where(card => !card.CountsAsActive).ToArray();
        if (targets.Length == 0)
        {
            // This returns before the license check, so an already-applied profile never opens an
            // upgrade prompt.
            ProfileApplyProgress = "Every compatible tweak of this profile is already on.";
            return;
        }

        // Check the license once, before anything is queued; tweaks above the local tier are
        // counted and left unchanged.
        if (OpenUpgradeIfBelow(MoldsTier.Premium, "Apply Imported Profile"))
        {
            return;
        }

        // The locked count is taken before the filter. It appears in the final message but not in
        // the "of N" total.
        int locked = targets.Count(IsTierLocked);
        targets = targets.Where(card => !IsTierLocked(card)).ToArray();

        if (targets.Length == 0)
        {
            // When every remaining target is locked, the prompt asks for Elite whatever each
            // card's RequiredTier is, and IsApplyingProfile is never set.
            MoldsTier required = MoldsTier.Elite;
            OpenUpgrade(required, $"Applying {analysis.FileName} ({locked} ELITE tweak{(locked == 1 ? string.Empty : "s")})");
            return;
        }

        IsApplyingProfile = true;
        int applied = 0;
        int notChanged = 0;
        try
        {
            for (var index = 0; index < targets.Length; index++)
            {
                TweakCardViewModel card = targets[index];
                ProfileApplyProgress = $"Applying profile: {index + 1} of {targets.Length}... {card.DisplayTitle}";
                // The fraction is set before each card, so four targets show 0, 0.25, 0.5 and
                // 0.75, and the finally fills the bar to 1.
                ProfileApplyFraction = (double)index / targets.Length;
                bool success;
                try
                {
                    // Each tweak is awaited before the next one starts, so the applies never
                    // overlap.
                    success = await (ProfileTweakApplier ?? ApplyImportedTweakAsync)(card);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failed tweak counts as not changed.
                    success = false;
                }

                if (success)
                {
                    applied++;
                }
                else
                {
                    notChanged++;
                }
            }
        }
        finally
        {
            ProfileApplyFraction = 1;
            IsApplyingProfile = false;
            RecountAfterProfileApply();
        }

        // Worked example: four targets, three succeed, one fails, two locked gives "Profile
        // applied: 3 of 4 turned on · 1 not changed (see the row) · 2 ELITE tweaks left for MOLDS
        // Elite · each one has its own receipt in History".
        var result = $"Profile applied: {applied} of {targets.Length} turned on" + (notChanged > 0 ? $" · {notChanged} not changed (see the row)" : string.Empty);
        var lockedNote = locked > 0 ? $" · {locked} ELITE tweak{(locked == 1 ? string.Empty : "s")} left for MOLDS Elite" : string.Empty;
        ProfileApplyProgress = result + lockedNote + " · each one has its own receipt in History";

        // Recount what the file would now do, so the ones just turned on count as already active.
        _importedAnalysis = AnalyzeImportedProfile(analysis.Document, analysis.FileName);
        RaiseImportedProfileProperties();
    }

    /// <summary>
    /// Returns true if the card counts as active, either right after the refresh or once the card
    /// action it starts has finished.
    /// </summary>
    private async Task<bool> ApplyImportedTweakAsync(TweakCardViewModel card)
    {
        // Refresh the card's known state before judging it, so a control that already
        // changed isn't driven a second time.
        ITweak? tweak = _tweaks.FirstOrDefault(candidate =>
            string.Equals(candidate.Metadata.Id, card.Id, StringComparison.OrdinalIgnoreCase));
        if (tweak is not null)
        {
            await RefreshGeneralCardDetectionAsync(tweak);
        }

        if (card.CountsAsActive)
        {
            return true;
        }

        // The field is cleared first so a switch task left over from an earlier card isn't
        // awaited. It is awaited only if it is non-null after RequestCardAction.
        _lastCardSwitch = null;
        RequestCardAction(card);
        if (_lastCardSwitch is not null)
        {
            await _lastCardSwitch;
        }

        return card.CountsAsActive;
    }

    /// <summary>
    /// Refreshes the page counts and the account metrics after an apply run.
    /// </summary>
    private void RecountAfterProfileApply()
    {
        RecountPageActivity();
        RefreshAccountLiveMetrics(0);
    }

    /// <summary>
    /// Snapshots what this PC actually has active right now - every MOLDS tweak that counts as on,
    /// in the page it belongs to - so the file can be put on a different PC and turn the same
    /// things back on there.
    /// </summary>
    public Services.MoldsProfileDocument CreateProfileSnapshot(DateTimeOffset now)
    {
        // CPU is trimmed, or null when blank; the OS appears as "<name> (Build N)" and is null
        // without a system profile.
        var machine = new Services.MoldsProfileMachine(
            MachineModelName(),
            string.IsNullOrWhiteSpace(_currentSystemProfile?.CpuName) ? null : _currentSystemProfile!.CpuName.Trim(),
            SystemOverview.GraphicsAdapters.Select(adapter => adapter.Name).ToArray(),
            _currentSystemProfile is { } profile
                ? $"{profile.OperatingSystem} (Build {profile.OperatingSystemVersion.Build})"
                : null);
        // The entry assembly's version is used, with "0.85" when it can't be read. Cards are
        // filtered the same way as ActiveTweakCount, so the exported count matches the on-screen
        // label.
        return Services.MoldsProfileVault.Create(
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.85",
            machine,
            Cards
                .Where(card => card.CountsAsActive && !card.HasRequiredVendorLabel)
                .Select(card => new Services.MoldsProfileTweak(card.Id, card.DisplayTitle, card.AdamPageCategory.ToString())),
            now);
    }

    private void ExportProfile()
    {
        Services.MoldsProfileDocument document = CreateProfileSnapshot(DateTimeOffset.UtcNow);
        // The snapshot time is UTC, but the file name uses the local date; a model "Alpha 15"
        // gives "MOLDS-Profile-Alpha-15-<yyyy-MM-dd>.moldsprofile".
        var suggestedName = $"MOLDS-Profile-{SafeFilePart(MachineModelName() ?? "PC")}-{DateTime.Now:yyyy-MM-dd}.moldsprofile";
        var path = PickProfileSavePath(suggestedName);
        // A cancelled dialog changes nothing, not even the status.
        if (path is null)
        {
            return;
        }

        ProfileVaultStatus = Services.MoldsProfileVault.TryWriteFile(path, document)
            ? $"Exported {document.Tweaks.Count} tweak{(document.Tweaks.Count == 1 ? string.Empty : "s")} to {Path.GetFileName(path)}"
            : "The profile could not be saved there · choose another folder";
        OnPropertyChanged(nameof(HasProfileVaultStatus));
    }

    private void ImportProfile()
    {
        var path = PickProfileOpenPath();
        if (path is null)
        {
            return;
        }

        Services.MoldsProfileDocument? document = Services.MoldsProfileVault.TryReadFile(path, out string note);
        if (document is null)
        {
            // A failed read only sets the status. Any profile imported earlier stays loaded, with
            // its analysis.
            ProfileVaultStatus = $"{Path.GetFileName(path)}: {note}";
        }
        else
        {
            _importedProfile = document;
            // The analysis is built from the cards as they are now, so importing the same file
            // later can sort it differently.
            _importedAnalysis = AnalyzeImportedProfile(document, Path.GetFileName(path));
            ProfileApplyProgress = string.Empty;
            ProfileApplyFraction = 0;
            ProfileVaultStatus = string.Empty;
            OnPropertyChanged(nameof(ImportedProfile));
            RaiseImportedProfileProperties();
        }

        OnPropertyChanged(nameof(HasProfileVaultStatus));
    }

    private static string SafeFilePart(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and whitespace become '-', and outer dashes are trimmed
        // before the 40-character cut, so the cut can still end in a dash. Input that trims to
        // nothing, such as "  /  ", falls back to "PC".
        return new string(value.Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '-' : ch).ToArray()).Trim('-') is { Length: > 0 } part
            ? part[..Math.Min(part.Length, 40)]
            : "PC";
    }

    private static string? DefaultPickProfileSavePath(string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export My Profile",
            FileName = suggestedName,
            DefaultExt = ".moldsprofile",
            Filter = "MOLDS profile (*.moldsprofile)|*.moldsprofile",
            AddExtension = true,
            OverwritePrompt = true
        };
        // ShowDialog returns bool?, so anything but true, a cancel included, gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static string? DefaultPickProfileOpenPath()
    {
        // CheckFileExists makes the dialog refuse names that don't exist, and a cancel gives null.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Profile",
            DefaultExt = ".moldsprofile",
            Filter = "MOLDS profile (*.moldsprofile)|*.moldsprofile",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Returns the model, the family, or "family model", and null when there is no identity. A
    /// model that is blank or contains "Unknown" is dropped, and the family is added in front only
    /// when the model doesn't already contain it. Example: family "Alpha" and model "21FA_21FA"
    /// give "Alpha 21FA".
    /// </summary>
    private string? MachineModelName()
    {
        ComputerIdentityProfile? identity = _currentSystemProfile?.ComputerIdentity;
        if (identity is null)
        {
            return null;
        }

        var model = string.IsNullOrWhiteSpace(identity.Model) || identity.Model.Contains("Unknown", StringComparison.OrdinalIgnoreCase)
            ? null : CollapseRepeatedCode(identity.Model.Trim());
        var family = string.IsNullOrWhiteSpace(identity.SystemFamily) ? null : identity.SystemFamily.Trim();
        return family is not null && model is not null
            && !model.Contains(family, StringComparison.OrdinalIgnoreCase)
            ? $"{family} {model}"
            : model ?? family;
    }

    // Some models repeat the machine-type number on both sides of an underscore ("21FA_21FA").
    // Keep the token once when it is exactly that shape and nothing else.
    private static string CollapseRepeatedCode(string model)
    {
        // Tokens are split on spaces with empties removed, so runs of spaces become one. For
        // "21FA_21FA" the underscore sits at 4 and the length is 9 = 4×2+1 with equal halves,
        // giving "21FA". "21FA_21FB" and a leading "_x" are kept as they are.
        return string.Join(' ', model.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(token =>
        {
            var underscore = token.IndexOf('_', StringComparison.Ordinal);
            return underscore > 0 && token.Length == underscore * 2 + 1
                && token.AsSpan(0, underscore).SequenceEqual(token.AsSpan(underscore + 1))
                    ? token[..underscore]
                    : token;
        }));
    }

    /// <summary>
    /// Stable per-machine token for the Performance Passport, hashed from the computer identity
    /// and the board and BIOS makers only.
    /// </summary>
    internal static string? MachineFingerprint(SystemProfile? profile)
    {
        // Returns null unless both the model and the motherboard product are present, so a partly
        // detected machine gets no fingerprint.
        ComputerIdentityProfile? identity = profile?.ComputerIdentity;
        if (identity is null || string.IsNullOrWhiteSpace(identity.Model))
        {
            return null;
        }

        FirmwareProfile? firmware = profile!.Firmware;
        if (firmware is null || string.IsNullOrWhiteSpace(firmware.MotherboardProduct))
        {
            return null;
        }

        var parts = new[]
        {
            identity.Manufacturer, identity.Model,
            firmware.MotherboardManufacturer, firmware.MotherboardProduct,
            firmware.BiosManufacturer
        };
        // Each part is trimmed and lower-cased, with null treated as empty, and the parts are
        // joined with "|", so case and spacing don't change the token.
        var canonical = string.Join("|", parts.Select(part => (part ?? string.Empty).Trim().ToLowerInvariant()));
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("molds-passport-v1|" + canonical));
        // The first 32 hex characters are the first 16 bytes of the SHA-256 digest, in the upper
        // case Convert.ToHexString gives.
        return Convert.ToHexString(digest)[..32];
    }

    private void RefreshAccountMachine()
    {
        // Nothing is sent to the account until a system profile exists and the overview reports
        // detection is done.
        if (_currentSystemProfile is null || !SystemOverview.IsDetected)
        {
            return;
        }

        Account.SetMachine(MachineModelName(), MachineFingerprint(_currentSystemProfile));
        RefreshAccountLiveMetrics(0);
    }
}
