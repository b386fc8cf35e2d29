using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using Molds.Application.Bios;
using Molds.Contracts.Presentation;
using Molds.Core.Bios.Nvram;
using Molds.Desktop.Services;
using Molds.Infrastructure.Bios;
using Molds.Platform.Windows.Bios;

namespace Molds.Desktop.ViewModels.Bios;

/// <summary>
/// The firmware workbench: a motherboard dump, its setup variables, and the
/// settings MOLDS can patch — with an honest account of what is read, proven or not.
/// </summary>
public sealed class BiosNvramViewModel : ObservableObject
{
    private const string FactoryBackupName = "BIOS_Factory_Backup.txt";
    private readonly string _dataFolder;
    private readonly string _exportFolder;
    private readonly BiosAutoSchemaDiscoveryService _schemaDiscovery;
    private BiosSchemaDiscoveryResult? _schemaResult;
    private bool _isMapping;
    private bool _hasFreshBoundCard;
    private Task? _loading;
    private readonly Func<Task>? _refreshCards;
    private readonly Func<string, TweakCardViewModel?>? _findCard;
    private bool _loaded;
    private bool _isBusy;
    private bool _showAllProcessors;
    private bool _loadInProgress;
    private readonly WindowsNvramVariablePort _livePort = new();
    private string _schemaNotice = string.Empty;
    private IReadOnlyList<NvramVariableSnapshot> _liveVariables = [];
    private string _contextIdentity = string.Empty;
    private IReadOnlyList<UefiVariableObservation> _variables = [];
    private FirmwareIdentity? _identity;
    private AmiHiiScript? _script;
    private string _dumpStatus = "No firmware dump imported yet.";
    private string _lastExport = string.Empty;
    private bool _hideNotOnBoard = true;

    /// <summary>One row per tweak, shaped for the card grid.</summary>
    public System.Collections.ObjectModel.ObservableCollection<BiosNvramTweakRowViewModel> Tweaks { get; } = [];

    /// <summary>Creates the view model; folders may be overridden for tests.</summary>
    public BiosNvramViewModel(string? dataFolder = null, string? exportFolder = null, Func<Task>? refreshCards = null, Func<string, TweakCardViewModel?>? findCard = null, BiosAutoSchemaDiscoveryService? schemaDiscovery = null)
    {
        _schemaDiscovery = schemaDiscovery ?? new BiosAutoSchemaDiscoveryService(new BiosSchemaCacheStore(), WindowsBiosRuntime.ExportSource);
        _refreshCards = refreshCards;
        _findCard = findCard;
        _dataFolder = dataFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Bios");
        _exportFolder = exportFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MOLDS", "BIOS");

        ImportDumpCommand = new RelayCommand(_ => ImportDumpFromDialog());
        ExportSafePresetCommand = new RelayCommand(_ => ExportSafePreset(), _ => _script is not null);
        // These predicates are evaluated again only when RaiseCommands runs. A file created or
        // deleted outside this class is not noticed until then.
        ExportFactoryBackupCommand = new RelayCommand(_ => ExportFactoryBackup(), _ => File.Exists(FactoryBackupPath));
        OpenExportFolderCommand = new RelayCommand(_ => OpenExportFolder(), _ => Directory.Exists(_exportFolder));
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync(force: true), _ => !IsBusy);
        ExportNvramBackupCommand = new RelayCommand(_ => _ = ExportNvramBackupAsync(), _ => !IsBusy && HasLiveReadable);
    }

    /// <summary>Whether the other architectures' settings are listed.</summary>
    public bool ShowAllProcessors
    {
        get => _showAllProcessors;
        set
        {
            if (SetProperty(ref _showAllProcessors, value))
            {
                RebuildRows();
            }
        }
    }

    /// <summary>Whether strict reserved rows are hidden.</summary>
    public bool HideNotOnBoard
    {
        get => _hideNotOnBoard;
        set
        {
            if (SetProperty(ref _hideNotOnBoard, value))
            {
                RebuildRows();
            }
        }
    }

    /// <summary>Imports an exported firmware settings script.</summary>
    public ICommand ImportDumpCommand { get; }

    /// <summary>Writes the one-click preset.</summary>
    public ICommand ExportSafePresetCommand { get; }

    /// <summary>Copies the factory backup beside the generated files.</summary>
    public ICommand ExportFactoryBackupCommand { get; }

    /// <summary>Opens where files are generated.</summary>
    public ICommand OpenExportFolderCommand { get; }

    /// <summary>Reads the live firmware variables again.</summary>
    public ICommand RefreshCommand { get; }

    /// <summary>Export live binary variable data.</summary>
    public ICommand ExportNvramBackupCommand { get; }

    /// <summary>True while waiting for the firmware variable's answer.</summary>
    public bool IsBusy
    {
        get => _isBusy;
    }

    /// <summary>True when the integrated page should show its four-step portal.</summary>
    public bool ShowsLoadingCard
    {
        get => !_loaded || _loadInProgress || _isMapping;
    }

    /// <summary>True after the live and optional-reference phases are both complete.</summary>
    public bool ShowsLoadedContent
    {
        get => !ShowsLoadingCard;
    }

    /// <summary>Calm headline for non-technical users.</summary>
    public string LoadingTitle
    {
        get => "Reading motherboard firmware...";
    }

    /// <summary>Explains what the UI is doing without exposing registry mechanics.</summary>
    public string LoadingSubtitle
    {
        get => "Scanning UEFI NVRAM variables and mapping compatible BIOS settings for your board.";
    }

    /// <summary>True when live binary state was read.</summary>
    public bool HasLiveReadable
    {
        get => _liveVariables.Any(v => v.IsComplete);
    }

    /// <summary>True when a firmware view is trustworthy enough to hide unusable rows.</summary>
    public bool CanFilterBoard
    {
        // A freshly bound detection is enough for the working filter. Mapped field rows require a readable firmware variable too.
        get => _script is not null || WindowsNvramBindings.Reviewed.Count > 0 || HasOwnerAdmission || _schemaResult?.ReadMap is not null || _schemaResult?.Entry?.Questions.Length > 0 || _hasFreshBoundCard;
    }
    /// <summary>True only for the exact NP56 UEFI A08 recipe admitted on this owner's machine.</summary>
    public bool HasOwnerAdmission
    {
        get => HasLiveReadable && _contextIdentity == "8247C40DAAE54BA3923DB3A1894F39E86FC3F52899BE4933FF38572AB98D4F90";
    }

    /// <summary>
    /// True when the complete machine ownership set was read successfully.
    /// Partial AdvancedMemoryMapping/Setup data can be shown as unavailable.
    /// </summary>
    public bool HasSupportedReads
    {
        get => BiosNvramPresentation.HasRequiredReads(_liveVariables);
    }

    /// <summary>True when an acquired schema has fresh owner-reviewed binary bindings.</summary>
    public bool HasScriptBoundSupport
    {
        // Session-only active cards are authoritative, but merely having
        // firmware enumeration and catalogue-derived questions is not liveness.
        get => Tweaks.Any(static r => r.MutableCard is { IsDetectionFresh: true, IsBiosScriptBound: true });
    }

    /// <summary>Calm chip text for live NVRAM read support.</summary>
    public string LiveSupportLabel
    {
        // Order matters: mapping beats busy, and either kind of support beats a partial read.
        get => _isMapping ? "Mapping…" : IsBusy ? "Reading…" : HasSupportedReads || HasScriptBoundSupport ? "Supported" : HasLiveReadable ? "Partially readable" : "Read unavailable";
    }

    /// <summary>User-facing capability hint (English per project rules).</summary>
    public string LiveSupportHint
    {
        get => "Live NVRAM reading is supported. Firmware writes remain experimental and may be refused.";
    }

    /// <summary>One-line outcome for the status card.</summary>
    public string LiveSupportSummary
    {
        get => _isMapping ? "Mapping motherboard BIOS settings..." : !HasScriptBoundSupport && !HasSupportedReads ? IsBusy ? "Reading firmware settings…" : !HasScriptBoundSupport ? "Live UEFI NVRAM settings could not be read completely." : "AMI HII settings detected. Original questions are saved before import; changes require a restart." : HasScriptBoundSupport ? "AMI HII settings detected. Original questions are saved before import; changes require a restart." : _schemaResult is { ReadMap: null } ? "Live firmware variables detected. Verified setting mappings are not available for this firmware." : "Live UEFI NVRAM settings detected for this motherboard. Changes save a full variable backup first and require a restart.";
    }

    /// <summary>Evidence detail for the capability table.</summary>
    public string LiveSupportDetail
    {
        get
        {
            var complete = _liveVariables.Count(v => v.IsComplete);
            // The denominator is fixed at 6 and does not come from _liveVariables.Count.
            return $"{complete} of 6 setup variables read completely. "
                + (HasOwnerAdmission ? "28 stored recipes admitted experimentally on this machine. Conditions, callbacks and post-restart effects are not certified. PchSetup runtime write refused (Win32 5, 2026-10-31); all four originals remained unchanged. Native writes are not qualified." : "Variable access does not establish setting offsets or firmware write support.")
                + (_schemaResult is null ? string.Empty : $" Schema source: {_schemaResult.Source}; cache read {_schemaResult.CacheReadMilliseconds:F3} ms; discovery {_schemaResult.TotalMilliseconds:F3} ms. {_schemaResult.Detail}") + _schemaNotice;
        }
    }

    /// <summary>Diagnostics for settings pages; the last schema discovery outcome.</summary>
    public BiosSchemaDiscoveryResult? LastSchemaDiscovery => _schemaResult;

    /// <summary>Rows believed active in the live firmware's stored values (small).</summary>
    public int LiveAppliedCount
    {
        get
        {
            // A session with only an imported script never receives firmware bytes,
            // so its rows are not a BIOS hardware state.
            return _script is null || HasScriptBoundSupport ? Tweaks.Count(row => row.IsForThisProcessor && (row.MutableCard is { IsDetectionFresh: true } card ? card.ToggleIsOn : row.StateKey is "Enabled" or "StoredTarget")) : 0;
        }
    }

    /// <summary>Rows whose stored values could be inspected (small).</summary>
    public int LiveSettingCount
    {
        // The "is" pattern binds tighter than &&, so each row must be for this processor and have
        // one of these five inspected states.
        get => Tweaks.Count(row => row.IsForThisProcessor && row.StateKey is "Enabled" or "Disabled" or "StoredTarget" or "StoredOther" or "StoredMixed");
    }

    /// <summary>Text summary for dashboard classification.</summary>
    public string LiveAppliedLabel
    {
        get => _script is not null && !HasScriptBoundSupport ? "Imported script · live binary state not established" : LiveSettingCount == 0 ? "Live setting values are not mapped yet" : $"{LiveAppliedCount} of {LiveSettingCount} stored targets · effect requires restart";
    }

    /// <summary>Processor line, "Reading…" until the firmware identity is read.</summary>
    public string ProcessorLabel
    {
        get => _identity is null ? "Reading…" : _identity.ProcessorName;
    }

    /// <summary>Architecture line that decides which settings apply.</summary>
    public string ProcessorVendorLabel
    {
        get => _identity?.ProcessorVendor switch
        {
            NvramProcessorVendor.Intel => "Intel · Intel and universal settings shown",
            NvramProcessorVendor.Amd => "AMD Ryzen · AMD and universal settings shown",
            _ => _identity is null ? "Reading…" : "Unknown vendor · universal settings shown",
        };
    }

    /// <summary>Board line, "Reading…" until available.</summary>
    public string BoardLabel
    {
        get => _identity is null ? "Reading…" : (_identity.BoardManufacturer + " " + _identity.BoardProduct).Trim();
    }

    /// <summary>BIOS line with version and date, "Reading…" until available.</summary>
    public string BiosLabel
    {
        get => _identity is null ? "Reading…" : $"{_identity.BiosVendor} · {_identity.BiosVersion} · {_identity.BiosReleaseDate}";
    }

    /// <summary>The setup variables MOLDS can address and whether firmware exposes them.</summary>
    public string UefiLabel
    {
        get => _variables.Count == 0 ? "Reading…" :
            _variables.All(variable => variable.Status == UefiVariableStatus.NotUefi) ? "Legacy BIOS boot: UEFI setup variables are not available." :
            string.Join(" · ", _variables.Select(variable => variable.Name + ": " + WindowsFirmwareIdentityReader.Describe(variable.Status)));
    }

    /// <summary>What the last import established.</summary>
    public string DumpStatus
    {
        get => _dumpStatus;
        private set => SetProperty(ref _dumpStatus, value);
    }

    /// <summary>Outcome of the last generated file.</summary>
    public string LastExport
    {
        get => _lastExport;
        private set { if (SetProperty(ref _lastExport, value)) OnPropertyChanged(nameof(HasLastExport)); }
    }

    /// <summary>Drops the banner when nothing has been generated yet.</summary>
    public bool HasLastExport => !string.IsNullOrWhiteSpace(LastExport);

    /// <summary>True once a firmware dump has been imported.</summary>
    public bool HasDump => _script is not null;

    /// <summary>True once MOLDS keeps the factory backup.</summary>
    public bool HasFactoryBackup => File.Exists(FactoryBackupPath);

    /// <summary>Full path of the kept factory-state dump.</summary>
    public string FactoryBackupPath => Path.Combine(_dataFolder, FactoryBackupName);

    /// <summary>Guidance shown on the backup row.</summary>
    public string FactoryBackupStatus
    {
        get => HasFactoryBackup
            ? $"Factory backup kept since {File.GetCreationTime(FactoryBackupPath):yyyy-MM-dd HH:mm}. It is written once and never overwritten."
            : "The first imported dump is kept as the factory backup.";
    }

    /// <summary>One line of outcome of the dump's own evidence.</summary>
    public string SummaryLabel
    {
        get
        {
            // Realistic partial AdvancedMemoryMapping is the key reported scenario:
            // the schema detects these cards, but no field value/offset is known.
            if (_script is null && !HasScriptBoundSupport && _schemaResult?.ReadMap is null && _schemaResult?.Entry?.Questions.Length > 0) return "Schema references available · live field values remain unknown";
            // Live counts are shown only when no script overrides them, reads or bound cards
            // exist, and filtering is trusted.
            if ((_script is null || HasScriptBoundSupport) && (HasSupportedReads || HasScriptBoundSupport) && CanFilterBoard) return $"{Tweaks.Count} settings · {LiveAppliedCount} on";
            IReadOnlyList<NvramTweakDefinition> shown = NvramTweakCatalog.ForVendor(_identity?.ProcessorVendor ?? NvramProcessorVendor.Unknown);
            if (_script is null) return $"{shown.Count} candidate settings · {LiveAppliedCount} verified stored targets · unmapped fields remain unknown";
            // Each shown definition is evaluated against the imported script. The three counts
            // need not add up to the total when other states exist.
            var states = shown.Select(definition => NvramTweakEvaluator.Evaluate(_script, definition).State).ToArray();
            int applied = states.Count(state => state == NvramTweakState.Enabled);
            int alternative = states.Count(state => state == NvramTweakState.Disabled);
            int reserved = states.Count(state => state == NvramTweakState.UnsupportedGreyedOut);
            return $"Imported script: {applied} selected targets · {alternative} alternatives · {reserved} not exposed in this file";
        }
    }

    /// <summary>First-access load shared by background startup prefetch and page re-entry.</summary>
    public void EnsureLoaded()
    {
        if (!_loaded && _loading is null)
        {
            _ = LoadAsync(force: false);
        }
    }

    /// <summary>Explicitly awaits the first dump read for the onboarding prefetch.</summary>
    public Task EnsureLoadedAsync() => _loaded ? Task.CompletedTask : _loading ?? LoadAsync(force: false);

    private Task LoadAsync(bool force)
    {
        // Callers that arrive while a load is running share that one task, even with force, so a
        // refresh never starts a second overlapping firmware read.
        if (_loading is not null) return _loading;
        if (_loaded && !force) return Task.CompletedTask;
        // LoadCoreAsync always yields before it finishes, so this assignment lands before its
        // finally block clears _loading. Without that yield, a synchronous finish would leave a
        // completed task stored here and block every later load.
        return _loading = LoadCoreAsync();
    }

    /// <summary>Reads firmware on a worker thread, then maps detected rows without freezing Settings.</summary>
    private async Task LoadCoreAsync()
    {
        _isBusy = true;
        _loadInProgress = true;
        RaiseAll();
        // Let the dedicated portal paint before native firmware reads begin.
        await Task.Yield();
        try
        {
            (FirmwareIdentity identity, string contextIdentity, IReadOnlyList<NvramVariableSnapshot> liveVariables) = await Task.Run(() =>
            {
                FirmwareIdentity ownerIdentity = WindowsFirmwareIdentityReader.Read();
                string before = _livePort.ReadContextIdentity();
                IReadOnlyList<NvramVariableSnapshot> variables = _livePort.ReadSetupVariables();
                // The context identity is read before and after the variables. Any change means
                // the snapshot may mix two firmware states. The InvalidOperationException thrown
                // here is caught below and reported as "acquisition unavailable" rather than shown
                // as data.
                if (before != _livePort.ReadContextIdentity()) throw new InvalidOperationException("Firmware identity changed during reading.");
                return (ownerIdentity, before, variables);
            }).ConfigureAwait(true);
            _identity = identity;
            _contextIdentity = contextIdentity;
            _liveVariables = liveVariables;
            // Byte lengths are reported only for complete reads. A partial or refused variable
            // shows 0 rather than the size of whatever fragment came back.
            _variables = _liveVariables.Select(v => new UefiVariableObservation(v.Variable.Name, v.Variable.VendorGuid.ToString("B"), v.Status switch { NvramReadStatus.Readable => UefiVariableStatus.Present, NvramReadStatus.Absent => UefiVariableStatus.Absent, NvramReadStatus.AccessDenied => UefiVariableStatus.AccessDenied, NvramReadStatus.TooLarge => UefiVariableStatus.Present, NvramReadStatus.NotUefi => UefiVariableStatus.NotUefi, _ => UefiVariableStatus.Unknown }, v.IsComplete ? v.Bytes.Length : 0)).ToArray();
            _isMapping = true;
            RaiseAll();

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the fields and property
                // notifications below are touched only from the dispatcher.
                _schemaResult = await _schemaDiscovery.DiscoverAsync(SchemaIdentity(identity), CancellationToken.None).ConfigureAwait(true);
            }
            // Schema problems are optional evidence. They must never discard the
            // genuine live-firmware observations already read above.
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException)
            {
                _schemaResult = null;
                _schemaNotice = " Automatic schema discovery unavailable; no extraction or write is admitted.";
            }
            finally { _isMapping = false; }
            DumpStatus = "Live variables acquired. Per-setting offsets require evidence for this exact firmware; an imported script remains optional.";
            // Cards are refreshed before _loaded is set, so the loaded view never appears with
            // stale card detection.
            if (_refreshCards is not null) await _refreshCards().ConfigureAwait(true);
            _loaded = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // All live state is wiped so that HasLiveReadable, HasOwnerAdmission and the read
            // counts fall back to "unavailable". _loaded is still set, so EnsureLoaded will not
            // retry; only RefreshCommand reads again.
            _liveVariables = []; _variables = []; _contextIdentity = string.Empty;
            DumpStatus = "Live firmware acquisition unavailable (" + exception.GetType().Name + "); no firmware was changed.";
            _loaded = true;
        }
        finally
        {
            _isBusy = false;
            _loadInProgress = false;
            _loading = null;
            // Rows are rebuilt on success and on failure alike, and this rebuild also raises every
            // property and command, so the busy state and the command enablement settle together.
            RebuildRows();
        }
    }

    private async Task ExportNvramBackupAsync()
    {
        SaveFileDialog dialog = new() { Title = "Export selected live NVRAM variables", Filter = "NVRAM snapshot (*.json)|*.json", FileName = "MOLDS_NVRAM_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".json" };
        if (dialog.ShowDialog() != true) return;
        _isBusy = true; RaiseAll();
        try
        {
            // The export repeats the same identity bracket around a fresh read, so the saved
            // archive never pairs variables with an identity that changed mid-read. The work runs
            // off the UI thread. The dialog path was captured before this point.
            await Task.Run(() => { var started = DateTimeOffset.UtcNow; string before = _livePort.ReadContextIdentity(); var variables = _livePort.ReadSetupVariables(); if (before != _livePort.ReadContextIdentity()) throw new InvalidOperationException("Identity changed during export."); FileNvramSnapshotArchive.SaveNew(dialog.FileName, new NvramSnapshotArchive(1, before, started, DateTimeOffset.UtcNow, variables, "Selected setup variables only; sequential reads, not atomic; not a full firmware image or proven boot recovery.")); }).ConfigureAwait(true);
            LastExport = "Selected NVRAM variable observations saved, with original bytes, attributes and hashes. Not a full firmware image or proven recovery.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) { LastExport = "NVRAM export failed (" + exception.GetType().Name + "); existing backups were preserved."; }
        finally { _isBusy = false; RaiseAll(); }
    }

    /// <summary>
    /// Rebuilds every row from the imported dump. Plain construction keeps
    /// virtualised cards cheap, and the only readiness known for a host board
    /// is the proven NP56 read map.
    /// </summary>
    private void RebuildRows()
    {
        NvramProcessorVendor vendor = _identity?.ProcessorVendor ?? NvramProcessorVendor.Unknown;
        // Established owner identity can be known before every variable is
        // deliberately present as complete, so the measured map authorizes too.
        HashSet<string> owned = NvramTweakCatalog.ForVendor(vendor).Select(static definition => definition.Id).ToHashSet(StringComparer.Ordinal);
        // Includes a fresh read-only firmware card even when the recipe is not
        // owned, replacing the old native detection state with "Mapping…".
        _hasFreshBoundCard = _findCard is not null && NvramTweakCatalog.All.Any(d => IsFreshBoundCard(_findCard($"bios.nvram.{d.Id}")));
        // Handlers are detached before the rows are dropped. Cards come from _findCard and can
        // outlive these rows, so skipping this would pile up handlers on each rebuild.
        foreach (var row in Tweaks)
            if (row.MutableCard is not null) row.MutableCard.PropertyChanged -= OnMutableCardChanged;
        Tweaks.Clear();
        foreach (NvramTweakDefinition definition in ShowAllProcessors ? NvramTweakCatalog.All : NvramTweakCatalog.ForVendor(vendor))
        {
            NvramTweakEvaluation? evaluation = _script is null ? null : NvramTweakEvaluator.Evaluate(_script, definition);
            // First filter: with an imported script, settings the script does not expose are
            // dropped before any live evaluation is made.
            if (HideNotOnBoard && CanFilterBoard && evaluation?.State == NvramTweakState.UnsupportedGreyedOut) continue;
            BiosNvramTweakRowViewModel row = new(definition, owner: this, isForThisProcessor: owned.Contains(definition.Id));
            // Only drill-in-eligible owner recipes may mutate; detection cards stay read-only.
            var binding = WindowsNvramBindings.Reviewed.SingleOrDefault(b => b.TweakId == definition.Id && b.ContextIdentity == _contextIdentity);
            NvramVariableSnapshot? snapshot = binding is null ? null : _liveVariables.SingleOrDefault(v => v.Variable == binding.Variable);
            // Precedence is as follows. An imported script suppresses live evaluation entirely. A
            // reviewed binding goes through the offset policy. Otherwise the historical read map
            // is used, but only when identity is known and discovery either did not run or
            // produced a read map. Unknown identity yields "Unreadable", and anything else yields
            // "Unmapped".
            NvramLiveEvaluation? liveEvaluation = _script is not null ? null : binding is null ? _identity is not null && (_schemaResult is null || _schemaResult.ReadMap is not null) ? NvramHistoricalReadMap.Evaluate(definition, _identity.BoardProduct, _identity.BiosVersion, _liveVariables) : _identity is null ? new NvramLiveEvaluation("Unreadable", "Firmware identity could not be acquired.") : new NvramLiveEvaluation("Unmapped", "No exact binary field map is available for this firmware identity.") : NvramOffsetPolicy.Evaluate(binding, _contextIdentity, snapshot);
            // Only an "Unmapped" row is upgraded to a schema reference. Read-map and binding
            // results are never replaced by it.
            if (_script is null && liveEvaluation?.State == "Unmapped" && _schemaResult?.Entry is { } schema && schema.Questions.Any(q => q.TweakId == definition.Id)) liveEvaluation = new NvramLiveEvaluation("SchemaReference", "Question/options reference cached for this acquisition fingerprint. It does not establish current bytes, an original, an exact offset or write qualification.");
            // Before reviewed native contracts exist, a fresh firmware question choice is enough live firmware state and
            // advertises one supported switch-like axis. The restricted binding/script paths remain delegated for real reads.
            TweakCardViewModel? active = row.IsForThisProcessor ? _findCard?.Invoke($"bios.nvram.{definition.Id}") : null;
            bool scriptBacked = active?.IsDetectionFresh == true && active.IsBiosScriptBound && IsFreshBoundCard(active);
            bool nativeBacked = active?.IsDetectionFresh == true && active.IsBiosNativeBound && IsFreshBoundCard(active);
            // A fresh bound card overrides every evaluation above. When a card is both
            // script-bound and native-bound, the native line below wins because it runs last.
            if (scriptBacked) liveEvaluation = new NvramLiveEvaluation(active!.ToggleIsOn ? "Enabled" : "Disabled", "Fresh AMI question choice; script-bound configuration. Restart and native hardware acceptance remain pending.");
            if (nativeBacked) liveEvaluation = new NvramLiveEvaluation(active!.ToggleIsOn ? "Enabled" : "Disabled", "Fresh mapped native scalar state; effective hardware behaviour still requires restart verification.");
            // Once a firmware view is trustworthy, the override governs only the
            // rows that could not be inspected. MOLDS recipes remain owner-bound.
            // CanFilterBoard already requires an imported script, reviewed/admitted recipe, read map, or read-only firmware evidence.
            if (HideNotOnBoard && CanFilterBoard && (!row.IsForThisProcessor || liveEvaluation?.State == "Unmapped")) continue;
            // A row becomes mutable only through a fresh bound card or, under owner admission,
            // through a known recipe. Subscription happens only when a card is actually attached,
            // which matches the detach loop above.
            if (scriptBacked || nativeBacked || HasOwnerAdmission && row.IsForThisProcessor && NvramRecipeDefinitions.Find($"bios.nvram.{definition.Id}") is not null) { row.MutableCard = active; if (row.MutableCard is not null) row.MutableCard.PropertyChanged += OnMutableCardChanged; }
            row.Update(evaluation, liveEvaluation);
            Tweaks.Add(row);
        }
        RaiseAll();
    }

    /// <summary>
    /// Only Contract changes trigger a full re-raise. Other card property changes are left to the
    /// card's own bindings.
    /// </summary>
    private void OnMutableCardChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(TweakCardViewModel.Contract)) RaiseAll(); }
    /// <summary>
    /// Freshness alone is not enough. The card must be bound to a script or to native state and sit
    /// in one of these five states to count as live evidence.
    /// </summary>
    private static bool IsFreshBoundCard(TweakCardViewModel? card) => card is { IsDetectionFresh: true } && (card.IsBiosScriptBound || card.IsBiosNativeBound) && card.State is TweakCardState.Recommended or TweakCardState.AlreadyOptimized or TweakCardState.Applied or TweakCardState.Optional or TweakCardState.RestartRequired;

    private void ImportDumpFromDialog()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Import exported firmware settings",
            Filter = "AMI HII script (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "nvram_current.txt",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() == true)
        {
            ImportDump(dialog.FileName);
        }
    }

    /// <summary>Parses an exported script, keeps the first one as the factory backup and rebuilds the rows.</summary>
    internal void ImportDump(string path)
    {
        try
        {
            // Bounded BEFORE ReadAllBytes: a multi-gigabyte text
            // then cannot become an OutOfMemoryException just to reject it.
            if (new FileInfo(path).Length > 8L*1024*1024) throw new InvalidDataException("Script exceeds the bounded reference input.");
            byte[] bytes = File.ReadAllBytes(path);
            // The file can grow between the length check and the read, so the bytes actually read
            // are checked against the same limit.
            if (bytes.Length > 8*1024*1024) throw new InvalidDataException("Script exceeds the bounded reference input.");
            // Parsing comes before the backup step, so a file that fails to parse never becomes
            // the factory backup.
            _script = AmiHiiScriptParser.Parse(bytes);
            Directory.CreateDirectory(_dataFolder);
            bool becameFactoryBackup = false;
            if (!File.Exists(FactoryBackupPath))
            {
                using FileStream stream = new(FactoryBackupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(bytes);
                // Flushing to disk makes the one-time backup durable before it is announced as
                // saved.
                stream.Flush(flushToDisk: true);
                becameFactoryBackup = true;
            }
            RebuildRows();
            DumpStatus = $"Imported {Path.GetFileName(path)} · {_script.Blocks.Count} setup questions read." + (becameFactoryBackup ? " Saved as the factory backup." : string.Empty);
            // The schema reference is remembered without being awaited, and only when identity is
            // known. Its own handler catches the expected failures.
            if (_identity is not null) _ = RememberSchemaReferenceAsync(_identity, bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.SecurityException)
        {
            DumpStatus = "The file could not be read as an AMI HII script: " + exception.Message;
        }
        RaiseAll();
    }

    /// <summary>
    /// Only board and BIOS fields form the schema key. Processor fields do not take part in schema
    /// lookup.
    /// </summary>
    private static BiosFirmwareIdentity SchemaIdentity(FirmwareIdentity identity) => new(identity.BoardManufacturer, identity.BoardProduct, identity.BiosVendor, identity.BiosVersion, identity.BiosReleaseDate);
    private async Task RememberSchemaReferenceAsync(FirmwareIdentity identity, byte[] bytes)
    {
        try
        {
            await _schemaDiscovery.RememberImportedReferenceAsync(SchemaIdentity(identity), bytes, CancellationToken.None).ConfigureAwait(true);
            // Imported AMI question metadata is a schema reference only; it never establishes fresh state or write admission.
            if (_refreshCards is not null) await _refreshCards().ConfigureAwait(true);
            // Rows are rebuilt after the cache and cards change, so a newly cached question can
            // turn an "Unmapped" row into a schema reference.
            RebuildRows();
            _schemaNotice = " Catalogue question/options reference cached for this acquisition fingerprint; it is not a current state or write admission.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _schemaNotice = " Imported reference remains in this session; persistent schema cache is unavailable.";
        }
        RaiseAll();
    }

    /// <summary>Writes a reversible single-tweak NVRAM script.</summary>
    internal void ExportTweak(BiosNvramTweakRowViewModel row, NvramPatchDirection direction)
    {
        if (_script is null)
        {
            return;
        }
        // The default direction restores the firmware default of this one setting.
        string fileName = direction == NvramPatchDirection.LowLatency
            ? NvramMicroPatchGenerator.FileNameFor(row.Id)
            : "micro_patch_" + row.Id + "_default.txt";
        Export(NvramMicroPatchGenerator.Generate(_script, [row.Definition], direction, fileName), direction == NvramPatchDirection.LowLatency
            ? row.Name + ": low-latency patch"
            : row.Name + ": firmware default patch");
    }

    /// <summary>Writes the vendor's safe low-latency preset as one reversible script.</summary>
    private void ExportSafePreset()
    {
        if (_script is null) return;
        // Only safe-preset settings that the dump shows in their Alternative state are included.
        // Settings already Applied or Unavailable are skipped. When none remain, a null patch is
        // passed, which reports "nothing to change".
        var tweaks = NvramTweakCatalog.ForVendor(_identity?.ProcessorVendor ?? NvramProcessorVendor.Unknown)
            .Where(definition => definition.InSafePreset
                                 && NvramTweakEvaluator.Evaluate(_script, definition).State
                                     == NvramTweakState.Disabled)
            .ToArray();
        Export(tweaks.Length == 0 ? null : NvramMicroPatchGenerator.Generate(_script, tweaks, NvramPatchDirection.LowLatency, "micro_patch_safe_low_latency_preset.txt"), "Safe low-latency preset");
    }

    private void Export(NvramMicroPatch? patch, string label)
    {
        if (_script is null) return;
        if (patch is null)
        {
            LastExport = label + ": nothing to change; the dump already holds these values.";
            return;
        }
        try
        {
            Directory.CreateDirectory(_exportFolder);
            string path = Path.Combine(_exportFolder, patch.FileName);
            // The patch text is encoded through the imported script before it is written. The
            // write replaces any file of the same name in the export folder.
            File.WriteAllBytes(path, _script.Encode(patch.Text));
            LastExport = $"{label}: {patch.BlockCount} setup question(s) written to {path}. MOLDS did not apply it to the firmware.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastExport = label + ": the file could not be written (" + exception.Message + ").";
        }
        RaiseCommands();
    }

    private void ExportFactoryBackup()
    {
        try
        {
            Directory.CreateDirectory(_exportFolder);
            string target = Path.Combine(_exportFolder, FactoryBackupName);
            // Only the exported copy is overwritten. The kept backup in the data folder is only
            // read.
            File.Copy(FactoryBackupPath, target, overwrite: true);
            LastExport = "Factory backup copied to " + target + ". It holds every setting of the first imported dump.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastExport = "The factory backup could not be copied (" + exception.Message + ").";
        }
        RaiseCommands();
    }

    private void OpenExportFolder()
    {
        try
        {
            // UseShellExecute is required to open a folder path through the shell rather than run
            // it as a program.
            Process.Start(new ProcessStartInfo(_exportFolder) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LastExport = "The folder could not be opened (" + exception.Message + ").";
        }
    }

    private void RaiseCommands()
    {
        if (ExportSafePresetCommand is RelayCommand safe) safe.RaiseCanExecuteChanged();
        if (ExportFactoryBackupCommand is RelayCommand factory) factory.RaiseCanExecuteChanged();
        if (OpenExportFolderCommand is RelayCommand folder) folder.RaiseCanExecuteChanged();
        if (RefreshCommand is RelayCommand refresh) refresh.RaiseCanExecuteChanged();
        if (ExportNvramBackupCommand is RelayCommand export) export.RaiseCanExecuteChanged();
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(LastSchemaDiscovery));
        OnPropertyChanged(nameof(HasScriptBoundSupport));
        OnPropertyChanged(nameof(ShowsLoadingCard));
        OnPropertyChanged(nameof(ShowsLoadedContent));
        // Every derived property is re-raised at once, because most of them read the same
        // underlying fields.
        foreach (string name in new[] { nameof(IsBusy), nameof(HasLiveReadable), nameof(HasOwnerAdmission), nameof(HasSupportedReads), nameof(LiveSupportHint), nameof(LiveSupportSummary), nameof(CanFilterBoard), nameof(LiveSupportLabel), nameof(LiveSupportDetail), nameof(LiveAppliedCount), nameof(LiveSettingCount), nameof(LiveAppliedLabel), nameof(ProcessorLabel), nameof(ProcessorVendorLabel), nameof(BoardLabel), nameof(BiosLabel), nameof(UefiLabel), nameof(HasDump), nameof(HasFactoryBackup), nameof(FactoryBackupStatus), nameof(SummaryLabel) }) OnPropertyChanged(name);
        RaiseCommands();
    }
}
