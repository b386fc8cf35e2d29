/*
 * Wraps a lazily composed WindowsApplicationOptimizationTweak and lets each phase through only
 * when the availability callbacks return no reason and the context holds a valid optimization
 * level. The constructor rejects declarations that do not fit. The Edge id must match its catalog
 * definition exactly, and every other id must be file-only. Resolve composes the recipe once under
 * _gate, checks it against the declaration and caches it for later phases. Rollback skips the
 * forward check. For Edge, it first reads the saved backup and sends records without a browser
 * policy original to a legacy tweak that is created on first need.
 */
using System.Text.Json;

namespace Molds.Platform.Windows.Apps;

internal sealed class WindowsApplicationFileRecipeTweak :
    Molds.Core.Contracts.ITweak,
    Molds.Core.Contracts.IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Serialized declaration. Resolve compares it with the composed capture's definition so that a
    /// composition built from a different declaration is rejected.
    /// </summary>
    private readonly string _definitionJson;
    private readonly Func<string?> _nativeUnavailableReason;
    private readonly Func<CancellationToken, string?> _forwardUnavailableReason;
    private readonly Func<CancellationToken, ApplicationFileRecipeComposition> _compose;
    private readonly Func<Molds.Core.Contracts.ITweak>? _legacyRestoreFactory;
    /// <summary>
    /// Set only for the Edge id. RollbackAsync uses it to read the saved backup before choosing a
    /// restore route.
    /// </summary>
    private readonly WindowsApplicationOptimizationTweak? _legacyOriginalReader;
    /// <summary>
    /// Written only inside _gate and reused by every later Resolve once non-null. A failed
    /// composition leaves it null, so the next call composes again.
    /// </summary>
    private WindowsApplicationOptimizationTweak? _recipe;
    /// <summary>
    /// Created from _legacyRestoreFactory on the first rollback that needs it, then reused.
    /// </summary>
    private Molds.Core.Contracts.ITweak? _legacyRecipe;
    private readonly object _gate = new();

    internal WindowsApplicationFileRecipeTweak(
        ApplicationOptimizationDefinition definition,
        Func<string?> nativeUnavailableReason,
        Func<CancellationToken, string?> forwardUnavailableReason,
        Func<CancellationToken, ApplicationFileRecipeComposition> compose,
        Func<Molds.Core.Contracts.ITweak>? legacyRestore = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        _nativeUnavailableReason = nativeUnavailableReason ??
                                   throw new ArgumentNullException(nameof(nativeUnavailableReason));
        _forwardUnavailableReason = forwardUnavailableReason ??
                                    throw new ArgumentNullException(nameof(forwardUnavailableReason));
        _compose = compose ?? throw new ArgumentNullException(nameof(compose));
        // The Edge id is the only one allowed a legacy restore. Passing legacyRestore for any
        // other id throws before any state is set.
        var hasKnownHistoricalLegacyRoute = definition.Id == "apps.optimize-edge";
        if (!hasKnownHistoricalLegacyRoute && legacyRestore is not null)
            throw new ArgumentException(
                "Historical mixed-policy routing is available only for the reviewed Edge declaration.",
                nameof(legacyRestore));
        _legacyRestoreFactory = legacyRestore;

        if (hasKnownHistoricalLegacyRoute)
        {
            var exact = WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-edge");
            // Comparing serialized JSON means any differing field, including target lists, rejects
            // construction.
            if (JsonSerializer.Serialize(definition) != JsonSerializer.Serialize(exact))
                throw new ArgumentException(
                    "The complete current Edge policy, file and process declaration is required.",
                    nameof(definition));
        }
        else if (
            definition.RegistryTargets.Count + definition.ServiceTargets.Count + definition.TaskTargets.Count != 0 ||
            definition.IniTargets.Count + definition.QuarantineTargets.Count == 0)
            throw new ArgumentException("A complete file-only application declaration is required.",
                nameof(definition));

        _definitionJson = JsonSerializer.Serialize(definition);
        // The declaration-only tweak is used here for its metadata. Evidence is copied into a new
        // read-only array so Metadata does not share the original's collection.
        var original = new WindowsApplicationOptimizationTweak(definition);
        _legacyOriginalReader = hasKnownHistoricalLegacyRoute ? original : null;
        var metadata = original.Metadata;
        Metadata = metadata with
        {
            Evidence = Array.AsReadOnly(metadata.Evidence.ToArray())
        };
    }

    public Molds.Core.Domain.TweakMetadata Metadata { get; }
    public bool SupportsResourceMutationEvidence => true;

    /// <summary>
    /// Checks run in order: the native reason, then the forward reason unless recovering, then the
    /// cache or a new composition. When a recipe is returned, reason is null. When null is
    /// returned, reason explains why.
    /// </summary>
    private WindowsApplicationOptimizationTweak? Resolve(bool recovering, CancellationToken token, out string? reason)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            reason = _nativeUnavailableReason();
            if (reason is not null) return null;
            // Recovery skips the forward check so rollback can still reach saved originals when
            // forward preparation is unavailable.
            if (!recovering)
            {
                reason = _forwardUnavailableReason(token);
                token.ThrowIfCancellationRequested();
                if (reason is not null) return null;
            }

            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                // A cached recipe is returned without checking it again. Validation happens once,
                // when it is composed.
                if (_recipe is not null) return _recipe;
                var composition = _compose(token) ??
                                  throw new InvalidDataException("The complete recipe was not composed.");
                token.ThrowIfCancellationRequested();
                // The composition must have all four parts, and its capture must use the given
                // file and quarantine transports and carry the same definition. Policies must be
                // present exactly when the capture selects browser policy and exactly when the id
                // is Edge, and OBS needs an installation selection. For example, an Edge
                // composition with null Policies throws here.
                if (composition.Capture is null || composition.Files is null || composition.Quarantine is null ||
                    composition.Processes is null || !composition.Capture.UsesTransports(composition.Files, composition.Quarantine) ||
                    JsonSerializer.Serialize(composition.Capture.Definition) != _definitionJson ||
                    composition.Capture.HasBrowserPolicySelection != composition.Policies is not null ||
                    Metadata.Id == "apps.optimize-edge" != (composition.Policies is not null) ||
                    (Metadata.Id == "apps.optimize-obs" &&
                     !composition.Capture.HasObsInstallationSelection))
                    throw new InvalidDataException("The composed recipe omits or changes a declared dependency.");
                // The five-argument constructor is used only when policies were composed.
                var recipe = composition.Policies is null
                    ? new(composition.Capture, composition.Files, composition.Quarantine, composition.Processes)
                    : new WindowsApplicationOptimizationTweak(composition.Capture, composition.Files,
                        composition.Quarantine, composition.Processes, composition.Policies);
                // The built recipe must report this tweak's id and support resource mutation
                // evidence, or it is not cached.
                if (recipe.Metadata.Id != Metadata.Id || !recipe.SupportsResourceMutationEvidence)
                    throw new InvalidDataException("The composed recipe does not implement the declared resource protocol.");
                _recipe = recipe;
                return recipe;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            reason = $"Application file preparation is unavailable ({ex.GetType().Name}). Saved originals remain preserved.";
            return null;
        }
    }

    public ValueTask<Molds.Core.Domain.TweakDetection> DetectAsync(Molds.Core.Domain.TweakExecutionContext context, CancellationToken token)
    {
        // Resolve runs before the level check, so detection already composes and caches the
        // recipe.
        var recipe = Resolve(false, token, out var reason);
        if (recipe is null) return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.Blocked(reason!));
        // A missing level key counts as applicable with guidance and is not delegated. A key that
        // is present but invalid is blocked instead.
        if (!context.Properties.ContainsKey("apps.optimization-level"))
            return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.Applicable(
                "Choose Balanced, Aggressive or Maximum to prepare its selected application files. No file state has been acquired.",
                null));
        if (!HasExplicitLevel(context))
            return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.Blocked(
                "The application level is invalid; no default file selection was acquired."));
        return recipe.DetectAsync(context, token);
    }

    public ValueTask<Molds.Core.Domain.BackupArtifact> CaptureBackupAsync(Molds.Core.Domain.TweakExecutionContext context, Molds.Core.Domain.TweakDetection detection, CancellationToken token)
    {
        // The cached recipe's preparation for this transaction is invalidated before the level and
        // availability checks, so a failed capture still drops it. This does nothing when no
        // recipe is cached.
        lock (_gate) _recipe?.InvalidateUnenteredPreparation(context.TransactionId);
        token.ThrowIfCancellationRequested();
        if (!HasExplicitLevel(context))
            throw new InvalidDataException("An explicit valid application level is required before acquiring originals.");
        var recipe = Resolve(false, token, out var reason);
        if (recipe is not null) return recipe.CaptureBackupAsync(context, detection, token);
        // Unlike the other phases, capture throws rather than returning a blocked result.
        throw new InvalidOperationException(reason);
    }

    public ValueTask<Molds.Core.Domain.OperationResult> ApplyAsync(Molds.Core.Domain.TweakExecutionContext context, Molds.Core.Domain.TweakDetection detection, CancellationToken token)
    {
        WindowsApplicationOptimizationTweak? recipe;
        try
        {
            token.ThrowIfCancellationRequested();
            recipe = Resolve(false, token, out var reason);
            // reason is null when the recipe resolved but the level is invalid, hence the fallback
            // message below.
            if (recipe is null || !HasExplicitLevel(context))
            {
                // A blocked or cancelled apply invalidates this transaction's preparation, so a
                // new capture is needed, as the message says.
                lock (_gate) _recipe?.InvalidateUnenteredPreparation(context.TransactionId);
                return ValueTask.FromResult(Molds.Core.Domain.OperationResult.Blocked(
                    reason ?? "An explicit valid application level is required; prepare new originals."));
            }
        }
        catch (OperationCanceledException)
        {
            lock (_gate) _recipe?.InvalidateUnenteredPreparation(context.TransactionId);
            throw;
        }

        return recipe.ApplyAsync(context, detection, token);
    }

    public ValueTask<Molds.Core.Domain.OperationResult> VerifyAsync(Molds.Core.Domain.TweakExecutionContext context, Molds.Core.Domain.TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Verification checks the level before Resolve and reports a missing level as a failure,
        // not a block.
        if (!HasExplicitLevel(context))
            return ValueTask.FromResult(Molds.Core.Domain.OperationResult.Fail(
                "Verification requires the explicit selected application level."));
        var recipe = Resolve(false, token, out var reason);
        return recipe is null
            ? ValueTask.FromResult(Molds.Core.Domain.OperationResult.Blocked(reason!))
            : recipe.VerifyAsync(context, detection, token);
    }

    public ValueTask<Molds.Core.Domain.OperationResult> RollbackAsync(Molds.Core.Domain.TweakExecutionContext context, Molds.Core.Domain.BackupArtifact backup, CancellationToken token)
    {
        // Only an Edge instance has a reader, so every other id goes straight to recovery
        // resolution.
        if (_legacyOriginalReader is not null)
        {
            ApplicationOptimizationBackup record;
            try { record = _legacyOriginalReader.ReadScopedRollbackBackup(backup); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // An unreadable backup blocks without creating or calling any restore tweak.
                return ValueTask.FromResult(Molds.Core.Domain.OperationResult.Blocked(
                    $"The saved Edge original is invalid ({ex.GetType().Name}); no recovery consumer was entered."));
            }

            // Records without a browser policy original go to the legacy tweak. Records that have
            // one fall through to the composed recipe.
            if (record.BrowserPolicyOriginal is null)
            {
                Molds.Core.Contracts.ITweak legacy;
                try
                {
                    lock (_gate)
                    {
                        if (_legacyRecipe is null)
                        {
                            var created = _legacyRestoreFactory?.Invoke() ??
                                          throw new InvalidDataException(
                                              "The historical Edge recovery dependency is not composed.");
                            // The factory's tweak must report the same id before it is cached.
                            if (created.Metadata.Id != Metadata.Id)
                                throw new InvalidDataException(
                                    "The historical recovery dependency belongs to another application.");
                            _legacyRecipe = created;
                        }

                        legacy = _legacyRecipe;
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    return ValueTask.FromResult(Molds.Core.Domain.OperationResult.Blocked(
                        $"Historical Edge recovery is unavailable ({ex.GetType().Name}); saved originals remain preserved."));
                }

                // CancellationToken.None keeps a started rollback from being interrupted by the
                // caller's token.
                return legacy.RollbackAsync(context, backup, CancellationToken.None);
            }
        }

        // recovering is true, so only the native reason can block a non-legacy rollback.
        var recipe = Resolve(true, CancellationToken.None, out var reason);
        return recipe is null
            ? ValueTask.FromResult(Molds.Core.Domain.OperationResult.Blocked(reason!))
            : recipe.RollbackAsync(context, backup, CancellationToken.None);
    }

    /// <summary>
    /// The parse ignores case, and IsDefined rejects numeric strings that parse but name no
    /// declared value. For example, "99" fails unless 99 is a defined member.
    /// </summary>
    private static bool HasExplicitLevel(Molds.Core.Domain.TweakExecutionContext context) =>
        context.Properties.TryGetValue("apps.optimization-level", out var level) &&
        Enum.TryParse<ApplicationOptimizationLevel>(level, true, out var typed) && Enum.IsDefined(typed);
}
