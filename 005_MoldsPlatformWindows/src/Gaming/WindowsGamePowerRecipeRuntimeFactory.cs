/*
 * Builds per-session participants for a three-stage power plan recipe: Creation, then Edits, then
 * Selection. Prepare reads the active scheme as the source, reserves a distinct temporary scheme
 * identity and records both in a scope keyed by session id. Create and ObserveSelection find that
 * scope again through BindRecorded, which rebuilds it from the session's checkpoint when this
 * instance has none. Forward composition needs a live preparation and issues the stages strictly
 * in order. Recovery, which has no preparation, needs the dependent stages restored first. All
 * scope reads and writes happen under _sync.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gaming;

internal sealed class WindowsGamePowerRecipeRuntimeFactory : IGamePowerRecipeRuntimeFactory
{
    private readonly Func<CancellationToken, SystemProfile> _observeSystem;
    private readonly IGamePowerPlanCreationTransport _creation;
    private readonly IGamePowerPlanEditTransport _edits;
    private readonly IGamePowerPlanSelectionTransport _selection;
    private readonly Func<CancellationToken, Guid> _readActiveScheme;
    private readonly Func<Guid> _reserveSchemeGuid;
    /// <summary>
    /// Filters the requested targets in Prepare. When no filter is supplied, every target is
    /// accepted.
    /// </summary>
    private readonly Func<GameModePowerSettingTarget, bool> _targetSupported;
    /// <summary>
    /// Guards _scopes and every scope's mutable fields. ObserveSystem runs outside this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds one scope per session id. Prepare or BindRecorded adds the entries, and nothing in
    /// this class removes them.
    /// </summary>
    private readonly Dictionary<Guid, RecipeScope> _scopes = new();

    internal WindowsGamePowerRecipeRuntimeFactory(
        IClock clock,
        Func<CancellationToken, SystemProfile> observeSystem,
        ExecutionOptions options,
        IGamePowerPlanCreationTransport creation,
        IGamePowerPlanEditTransport edits,
        IGamePowerPlanSelectionTransport selection,
        Func<CancellationToken, Guid> readActiveScheme,
        Func<Guid> reserveSchemeGuid,
        Func<GameModePowerSettingTarget, bool>? targetSupported = null)
    {
        Clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _observeSystem = observeSystem ?? throw new ArgumentNullException(nameof(observeSystem));
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Properties);
        // Copies the caller's properties into a new ordinal-keyed dictionary behind a read-only
        // wrapper, so later edits to the caller's dictionary do not reach Options.
        Options = options with
        {
            Properties = new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(options.Properties, StringComparer.Ordinal)),
        };
        _creation = creation ?? throw new ArgumentNullException(nameof(creation));
        _edits = edits ?? throw new ArgumentNullException(nameof(edits));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _readActiveScheme = readActiveScheme ?? throw new ArgumentNullException(nameof(readActiveScheme));
        _reserveSchemeGuid = reserveSchemeGuid ?? throw new ArgumentNullException(nameof(reserveSchemeGuid));
        _targetSupported = targetSupported ?? (_ => true);
    }

    public IClock Clock { get; }

    public ExecutionOptions Options { get; }

    public SystemProfile ObserveSystem(CancellationToken token)
    {
        // Cancellation is checked both before and after the injected observer, so a token
        // cancelled during a long observation still throws instead of returning the profile.
        token.ThrowIfCancellationRequested();
        var profile = _observeSystem(token);
        if (profile is null)
        {
            throw new InvalidDataException("The explicit system observation is absent.");
        }

        token.ThrowIfCancellationRequested();
        return profile;
    }

    public GamePowerRecipePreparation? Prepare(GameModeProcessSession session, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        token.ThrowIfCancellationRequested();
        // Only the performance AC mode has a power recipe. Any other mode returns null, and no
        // scope is recorded.
        if (session.RequestedPowerPolicyMode != GameModePowerPolicyMode.MoldsPerformanceAc)
        {
            return null;
        }

        lock (_sync)
        {
            token.ThrowIfCancellationRequested();
            // A session may be prepared once. An existing scope, a state other than monitoring, or
            // an existing power checkpoint each reject it.
            if (_scopes.ContainsKey(session.SessionId)
                || session.State != GameModeProcessSessionState.Monitoring
                || session.HasPowerCheckpoint)
            {
                throw new InvalidOperationException("This session requires one fresh uncheckpointed power recipe.");
            }

            // Example: with three requested targets, one rejected by _targetSupported, two remain.
            // If all three are rejected, nothing is recorded and the exception below is thrown.
            var targets = RequestedTargets(session).Where(_targetSupported).ToArray();
            if (targets.Length == 0)
            {
                throw new InvalidDataException(
                    "No requested AC power setting is accepted by this PC's power policy; no plan was created.");
            }

            var scope = new RecipeScope(Binding(session)) { Targets = targets };
            // The scope is recorded before the scheme reads below. If any of those reads throws,
            // the entry stays, and the ContainsKey check above rejects a later Prepare for this
            // session.
            _scopes.Add(session.SessionId, scope);
            scope.Source = _readActiveScheme(token);
            token.ThrowIfCancellationRequested();
            if (scope.Source == Guid.Empty)
            {
                throw new InvalidDataException("The acquired active scheme identity is absent.");
            }
            scope.Temporary = _reserveSchemeGuid();
            token.ThrowIfCancellationRequested();
            if (scope.Temporary == Guid.Empty || scope.Temporary == scope.Source)
            {
                throw new InvalidDataException("The reserved scheme identity must be nonempty and distinct.");
            }

            // Passes the new scope so that the overlap check skips it and compares only against
            // other sessions.
            RequireSeparatePlans(scope, scope.Source, scope.Temporary);
            var before = ReadSelection(scope, token);
            // The fresh observation must show the source still active and nothing yet at the
            // temporary identity. This frame becomes the baseline that RequirePreparation compares
            // against later.
            if (before.Frame.ActiveSchemeGuid != scope.Source || before.Frame.Temporary is not null)
            {
                throw new InvalidDataException(
                    "The selected source and reserved destination absence were not acquired.");
            }

            // Stored on the scope so RequirePreparation can match later Create calls against this
            // exact preparation and its before-frame.
            scope.Prepared = new GamePowerRecipePreparation(
                before,
                Array.AsReadOnly(targets),
                _creation,
                _edits,
                _selection)
            {
                PreparedSessionId = session.SessionId,
            };
            return scope.Prepared;
        }
    }

    public GamePowerSelectionObservation ObserveSelection(
        GameModeProcessSession session,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        token.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // Reads the live selection only for a session whose recorded checkpoint binds to a
            // scope. BindRecorded may create that scope first if this instance has none.
            var scope = BindRecorded(session);
            return ReadSelection(scope, token);
        }
    }

    public IGamePowerRecipeRuntimeParticipant Create(
        GameModeProcessSession session,
        GameModePowerRecipeStage stage,
        GamePowerRecipePreparation? preparation,
        Func<BackupReference, ValueTask> publishOriginal)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(publishOriginal);
        session.Validate();
        // Rejects undefined numeric casts up front. The switch default below repeats the same
        // guard.
        if (!Enum.IsDefined(stage))
        {
            throw new InvalidDataException("The requested power recipe stage is unknown.");
        }

        lock (_sync)
        {
            var scope = BindRecorded(session);
            var targets = scope.Targets
                ?? throw new InvalidOperationException("The recorded target selection is absent.");
            // A null preparation means recovery. It must pass RequireRecoveryOrder, and it marks
            // the scope so that forward composition is refused from then on.
            if (preparation is null)
            {
                RequireRecoveryOrder(session, stage);
                scope.RecoveryStarted = true;
            }
            else
            {
                RequirePreparation(scope, session, preparation, stage);
            }

            // Later stages receive the earlier stages' backups from the session: Edits gets the
            // creation backup, and Selection gets both. Creation gets the prepared before-frame,
            // which is null during recovery.
            IGamePowerRecipeRuntimeParticipant participant = stage switch
            {
                GameModePowerRecipeStage.Creation => new GamePowerPlanCreationTweak(
                    scope.Source,
                    scope.Temporary,
                    Clock,
                    _creation,
                    publishOriginal,
                    preparation?.Before.Frame),
                GameModePowerRecipeStage.Edits => new GamePowerPlanEditsTweak(
                    scope.Source,
                    scope.Temporary,
                    session.PowerCreationBackup,
                    Clock,
                    targets,
                    name: true,
                    _edits,
                    publishOriginal),
                GameModePowerRecipeStage.Selection => new GamePowerPlanSelectionTweak(
                    scope.Source,
                    scope.Temporary,
                    session.PowerCreationBackup,
                    session.PowerEditsBackup,
                    Clock,
                    targets,
                    name: true,
                    _selection,
                    publishOriginal),
                _ => throw new InvalidDataException("The requested power recipe stage is unknown."),
            };
            // Only forward participants are added to Issued, whose size picks the next expected
            // stage. Recovery participants are not tracked.
            if (preparation is not null)
            {
                scope.Issued.Add(stage, participant);
            }

            return participant;
        }
    }

    /// <summary>
    /// Captures the six identity fields that BindRecorded compares by record value equality. A
    /// changed executable hash alone makes a stored scope mismatch.
    /// </summary>
    private static SessionBinding Binding(GameModeProcessSession session) =>
        new(
            session.SessionId,
            session.DraftSessionId,
            session.ProfileId,
            session.ExecutablePath,
            session.ExecutableSha256,
            session.RequestedPowerPolicyMode);

    /// <summary>
    /// Uses the bundle intent's targets when present, otherwise the catalog defaults. They are
    /// frozen with the same call as the recorded targets, so the SameTarget comparisons line up.
    /// </summary>
    private static GameModePowerSettingTarget[] RequestedTargets(GameModeProcessSession session)
    {
        var targets = GamePowerPlanEditsTweak.FreezeTargets(
            session.RequestedBundleIntent?.RequestedPowerTargets ?? GameModePresetCatalog.CreatePowerTargets(),
            name: true);
        if (targets.Length == 0)
        {
            throw new InvalidDataException("The complete power recipe has no requested setting targets.");
        }

        return targets;
    }

    private RecipeScope BindRecorded(GameModeProcessSession session)
    {
        // Validates the session's pending checkpoint before any scope is touched: the mode, an
        // unrestored policy, and two nonempty, distinct scheme ids.
        if (session.RequestedPowerPolicyMode != GameModePowerPolicyMode.MoldsPerformanceAc
            || !session.HasUnrestoredPowerPolicy
            || session.OriginalActivePowerSchemeGuid is not { } source
            || session.TemporaryPowerSchemeGuid is not { } temporary
            || source == Guid.Empty
            || temporary == Guid.Empty
            || source == temporary)
        {
            throw new InvalidOperationException("An exact pending power recipe checkpoint is required.");
        }

        // Prepared targets take precedence over applied targets, and each one must match some
        // requested target. For example, recorded {A} against requested {A, B} passes, while {C}
        // fails.
        var targets = GamePowerPlanEditsTweak.FreezeTargets(
            session.PreparedPowerSettingTargets ?? session.AppliedPowerSettingTargets,
            name: true);
        var requested = RequestedTargets(session);
        if (targets.Length == 0 || targets.Any(target => !requested.Any(item =>
                GameModeBundleIdentity.SameTarget(target, item))))
        {
            throw new InvalidDataException(
                "The recorded targets are not a subset of this session's requested power recipe.");
        }

        var binding = Binding(session);
        // When this instance has no scope, one is rebuilt from the checkpoint without Prepared.
        // RequirePreparation then refuses forward stages, so only recovery can proceed.
        if (!_scopes.TryGetValue(session.SessionId, out var scope))
        {
            if (session.PowerCreationBackup is null)
            {
                throw new InvalidDataException("Reopened recovery has no actual Core creation parent.");
            }
            RequireSeparatePlans(null, source, temporary);
            scope = new RecipeScope(binding)
            {
                Source = source,
                Temporary = temporary,
                Targets = targets,
            };
            _scopes.Add(session.SessionId, scope);
        }
        else if (scope.Binding != binding
            || scope.Source != source
            || scope.Temporary != temporary
            || scope.Targets is null
            || !GameModeBundleIdentity.SameTargets(scope.Targets, targets))
        {
            throw new InvalidDataException(
                "The power recipe is bound to another session, plan pair or target selection.");
        }

        return scope;
    }

    private void RequireSeparatePlans(RecipeScope? scope, Guid source, Guid temporary)
    {
        // Supplying the same reserved temporary to the next session would duplicate its owner inside one plan graph.
        if (_scopes.Values.Any(other => other != scope
                && (other.Source == temporary || other.Temporary == temporary || other.Temporary == source)))
        {
            throw new InvalidDataException(
                "The selected plan pair intersects another session's reserved temporary scheme.");
        }
    }

    private void RequirePreparation(
        RecipeScope scope,
        GameModeProcessSession session,
        GamePowerRecipePreparation preparation,
        GameModePowerRecipeStage stage)
    {
        // The preparation must be the one this scope issued to this session, built on this
        // factory's own transports. Recovery must not have started, and the policy must not be
        // enabled yet.
        if (scope.RecoveryStarted
            || scope.Prepared is null
            || preparation.PreparedSessionId != session.SessionId
            || !session.PowerRecipePrepared
            || session.State != GameModeProcessSessionState.Monitoring
            || session.PowerPolicyEnabled
            || session.PowerRecipeRecovery is not null
            || !ReferenceEquals(preparation.Creation, _creation)
            || !ReferenceEquals(preparation.Edits, _edits)
            || !ReferenceEquals(preparation.Selection, _selection)
            || !GameModeBundleIdentity.SameTargets(preparation.Targets, scope.Targets))
        {
            throw new InvalidOperationException(
                "A live preparation of this exact recipe is required for forward composition.");
        }

        // Re-freezes the passed before-observation against the scope's plan pair. Its fingerprint
        // and selection context are then compared with the stored preparation, so a preparation
        // whose frame or context was swapped is rejected.
        var currentPreparation = GamePowerPlanSelectionTweak.FreezeObservation(
            preparation.Before,
            scope.Source,
            scope.Temporary);
        if (GamePowerPlanCreationTweak.Fingerprint(currentPreparation.Frame)
                != GamePowerPlanCreationTweak.Fingerprint(scope.Prepared.Before.Frame)
            || currentPreparation.Selection.Context != scope.Prepared.Before.Selection.Context)
        {
            throw new InvalidDataException("The prepared source, destination absence or selection context was replaced.");
        }

        // The Issued count selects the next stage. Once Creation and Edits are issued, only
        // Selection is accepted, and a fourth request throws.
        var expected = scope.Issued.Count switch
        {
            0 => GameModePowerRecipeStage.Creation,
            1 => GameModePowerRecipeStage.Edits,
            2 => GameModePowerRecipeStage.Selection,
            _ => throw new InvalidOperationException("Every forward power stage has already been issued."),
        };
        if (stage != expected || scope.Issued.ContainsKey(stage))
        {
            throw new InvalidOperationException("A power recipe stage cannot be skipped or reissued.");
        }

        // Creation comes first, so the session must have no backups and no entered stage yet.
        if (stage == GameModePowerRecipeStage.Creation)
        {
            if (session.PowerCreationBackup is not null
                || session.PowerEditsBackup is not null
                || session.PowerSelectionBackup is not null
                || session.PowerRecipeLastEnteredStage is not null)
            {
                throw new InvalidDataException("Creation cannot adopt a recorded or previously entered attempt.");
            }

            return;
        }

        // Edits needs Creation as the last entered stage and no later backups. Selection accepts
        // either an edits backup with Edits last entered, or no edits backup with Creation last
        // entered, provided the issued Edits participant never entered its apply setter.
        var parentsReady = session.PowerPolicyChanged
            && session.PowerCreationBackup is not null
            && (stage == GameModePowerRecipeStage.Edits
                ? session.PowerRecipeLastEnteredStage == GameModePowerRecipeStage.Creation
                    && session.PowerEditsBackup is null
                    && session.PowerSelectionBackup is null
                : session.PowerSelectionBackup is null
                    && (session.PowerEditsBackup is not null
                        ? session.PowerRecipeLastEnteredStage == GameModePowerRecipeStage.Edits
                        : session.PowerRecipeLastEnteredStage == GameModePowerRecipeStage.Creation
                            && scope.Issued.TryGetValue(GameModePowerRecipeStage.Edits, out var edits)
                            && !edits.ApplySetterEntered));
        if (!parentsReady)
        {
            throw new InvalidDataException(
                "The next power stage requires its actual preceding Core parents and acquired creation.");
        }
    }

    private static void RequireRecoveryOrder(
        GameModeProcessSession session,
        GameModePowerRecipeStage stage)
    {
        // The parent is the backup recorded for the stage being recovered. Recovery is refused
        // when it is missing, when the creation backup is missing, or when that stage already has
        // a recovery step.
        var parent = stage switch
        {
            GameModePowerRecipeStage.Creation => session.PowerCreationBackup,
            GameModePowerRecipeStage.Edits => session.PowerEditsBackup,
            GameModePowerRecipeStage.Selection => session.PowerSelectionBackup,
            _ => null,
        };
        if (parent is null
            || session.PowerCreationBackup is null
            || session.PowerRecipeRecovery?.Get(stage) is not null)
        {
            throw new InvalidDataException(
                "Recovery requires the recorded stage original; acquired reports must be acknowledged without resubmission.");
        }
        // Children are stages with a greater enum value than the one being recovered. Each child
        // that has a backup must already be recovered successfully, with its report persisted.
        // Example: recovering Creation with an edits backup but no selection backup needs only a
        // succeeded, persisted Edits step.
        foreach (var child in new[] { GameModePowerRecipeStage.Selection, GameModePowerRecipeStage.Edits })
        {
            if (child <= stage)
            {
                continue;
            }

            var childParent = child == GameModePowerRecipeStage.Selection
                ? session.PowerSelectionBackup
                : session.PowerEditsBackup;
            if (childParent is null)
            {
                continue;
            }

            var step = session.PowerRecipeRecovery?.Get(child);
            if (step is null
                || !step.ReportPersisted
                || step.Report.Status != RestoreStatus.Succeeded)
            {
                throw new InvalidDataException(
                    "Dependent power stages must be recovered and their reports persisted before parent cleanup.");
            }
        }
    }

    private GamePowerSelectionObservation ReadSelection(RecipeScope scope, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var startedUtc = Clock.UtcNow;
        var expected = GamePowerPlanSelectionTweak.FreezeObservation(
            _selection.Observe(scope.Source, scope.Temporary, token),
            scope.Source,
            scope.Temporary);
        var endedUtc = Clock.UtcNow;
        token.ThrowIfCancellationRequested();
        // The observation's own interval must sit inside this read's clock interval. Example:
        // clock readings at ticks 100 and 120 accept an observation spanning 105 to 118 but reject
        // one that starts at 95. A default start time is also rejected.
        if (startedUtc == default || endedUtc < startedUtc || expected.StartedUtc < startedUtc || expected.EndedUtc > endedUtc)
        {
            throw new InvalidDataException(
                "The complete selected power observation was not acquired during this read.");
        }

        return expected;
    }

    private sealed record SessionBinding(
        Guid Session,
        Guid Draft,
        Guid Profile,
        string Executable,
        string ExecutableSha256,
        GameModePowerPolicyMode RequestedMode);

    /// <summary>
    /// Holds mutable per-session state that is changed only under _sync. Prepared stays null for
    /// scopes rebuilt by BindRecorded.
    /// </summary>
    private sealed class RecipeScope
    {
        internal Guid Source;
        internal Guid Temporary;
        internal GameModePowerSettingTarget[]? Targets;
        internal GamePowerRecipePreparation? Prepared;
        internal bool RecoveryStarted;
        /// <summary>
        /// Holds forward participants by stage. Its count drives the expected next stage in
        /// RequirePreparation.
        /// </summary>
        internal readonly Dictionary<GameModePowerRecipeStage, IGamePowerRecipeRuntimeParticipant> Issued = new();

        public RecipeScope(SessionBinding binding) => Binding = binding;

        internal SessionBinding Binding { get; }
    }
}
