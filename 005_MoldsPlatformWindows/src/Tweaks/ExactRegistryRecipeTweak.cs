/*
 * Applies a fixed list of Registry values (a string, a DWORD or a removal) inside a transaction,
 * or, in reset mode, puts back the Windows defaults for another optimization that it wraps.
 * DetectAsync reads every recipe value through the IO object and hashes the result.
 * CaptureBackupAsync reads again, requires the same hash, keeps the snapshot in _prepared and
 * serializes it as the backup. ApplyAsync takes that snapshot once, checks the values again and
 * writes only the ones that differ; VerifyAsync reads them back using _applied. RollbackAsync
 * checks the persisted payload and restores only values that still hold the recipe. The calls must
 * come in that order within one transaction.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RegistryHive = Molds.Core.Domain.RecipeRegistryHive;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Applies an explicit Registry recipe, or resets an optimization to its Windows default values,
/// after saving the original values for restore. Values that already equal the recipe are not written.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class ExactRegistryRecipeTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Written to the backup's "scope" metadata; RollbackAsync sends backups without this scope to
    /// the legacy tweak, and ReadSaved rejects them.
    /// </summary>
    internal const string Scope = "ExactRegistryRecipe";
    /// <summary>
    /// Operation tag for apply mode; reset mode writes "windows-default-reset" instead, and
    /// ReadSaved requires the tag that matches the current mode.
    /// </summary>
    internal const string ApplyOperation = "exact-registry-recipe";

    /// <summary>
    /// Recipe order is the order of every captured Values list, and Zip pairs recipe entries with
    /// saved values by position, so this order must stay fixed between backup and rollback.
    /// </summary>
    private readonly IReadOnlyList<RecipeRegistryValue> _recipe;
    private readonly RecipeMode _mode;
    /// <summary>
    /// Set only in reset mode; the reset proceeds only while this optimization's own detection
    /// reports AlreadyCompliant, meaning it is active.
    /// </summary>
    private readonly ITweak? _original;
    /// <summary>
    /// Receives rollbacks of backups that lack this tweak's scope; CreateRecipe passes null unless
    /// a legacy tweak is supplied.
    /// </summary>
    private readonly ITweak _legacy;
    private readonly IExactRegistryRecipeIo _io;
    /// <summary>
    /// A non-null result makes detection return NotApplicable with that text.
    /// </summary>
    private readonly Func<TweakExecutionContext, string?> _unsupportedReason;
    private readonly Func<string?> _note;
    /// <summary>
    /// Precomputed from the recipe: the current-user flag is passed to AcquireContext, and the
    /// local-machine flag makes detection and apply require elevation.
    /// </summary>
    private readonly bool _usesCurrentUser;
    private readonly bool _usesLocalMachine;
    /// <summary>
    /// Set by CaptureBackupAsync and taken exactly once by ApplyAsync; _applied is set only after a
    /// successful apply and is read by VerifyAsync. Both are tied to a transaction through Origin.
    /// </summary>
    private Saved? _prepared;
    private Saved? _applied;

    private ExactRegistryRecipeTweak(
        TweakMetadata metadata,
        IReadOnlyList<RecipeRegistryValue> recipe,
        RecipeMode mode,
        ITweak? original,
        ITweak legacy,
        IExactRegistryRecipeIo io,
        Func<TweakExecutionContext, string?>? unsupportedReason,
        Func<string?>? note)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(recipe);
        // An empty recipe is rejected, so a tweak always has at least one value to capture,
        // compare and fingerprint.
        if (recipe.Count == 0)
        {
            throw new ArgumentException("A Registry recipe needs at least one value.", nameof(recipe));
        }

        foreach (var value in recipe)
        {
            value.Validate();
        }

        // Identities are compared ordinally, and any repeat is rejected. Desired also relies on
        // one recipe entry per hive, key and name, because its Single lookup throws on more than
        // one.
        if (recipe.Select(static value => value.Identity).Distinct(StringComparer.Ordinal).Count() != recipe.Count)
        {
            throw new ArgumentException("A Registry recipe value is declared twice.", nameof(recipe));
        }

        // Reset mode cannot work without the optimization it resets: detection, backup and apply
        // all ask that optimization whether it is still active.
        if (mode == RecipeMode.ResetToWindowsDefault && original is null)
        {
            throw new ArgumentException("A Windows default reset needs the optimization it resets.", nameof(original));
        }

        Metadata = metadata;
        _recipe = recipe.ToArray();
        _mode = mode;
        _original = original;
        _legacy = legacy;
        _io = io ?? throw new ArgumentNullException(nameof(io));
        // Defaults stand for "always supported" and "no note", so later calls never need a null
        // check.
        _unsupportedReason = unsupportedReason ?? (_ => null);
        _note = note ?? (static () => null);
        _usesCurrentUser = _recipe.Any(static value => value.Hive == RegistryHive.CurrentUser);
        _usesLocalMachine = _recipe.Any(static value => value.Hive == RegistryHive.LocalMachine);
    }

    internal static ExactRegistryRecipeTweak CreateRecipe(
        TweakMetadata metadata,
        IReadOnlyList<RecipeRegistryValue> recipe,
        Func<TweakExecutionContext, string?>? unsupportedReason = null,
        Func<string?>? note = null,
        ITweak? legacy = null,
        IExactRegistryRecipeIo? io = null)
    {
        // Apply mode never has an original; the native IO is used unless a test or caller passes
        // another.
        return new ExactRegistryRecipeTweak(
            metadata,
            recipe,
            RecipeMode.ApplyRecipe,
            original: null,
            legacy,
            io ?? NativeExactRegistryRecipeIo.Instance,
            unsupportedReason,
            note);
    }

    internal static ExactRegistryRecipeTweak CreateReset(
        ITweak original,
        WindowsDefaultResetRecipe recipe,
        IExactRegistryRecipeIo? io = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(recipe);
        // The reset recipe must name the same optimization id (compared case-insensitively), or it
        // would reset values that belong to another tweak.
        if (!string.Equals(original.Metadata.Id, recipe.TweakId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The Windows default recipe belongs to another optimization.", nameof(recipe));
        }

        // The reset carries the original's metadata; no classification flag marks a tweak as
        // reversible, so there is nothing to clear for the reset.
        var metadata = original.Metadata;

        // A reset writes the recipe's Defaults, has no legacy rollback, no unsupported check and
        // no note.
        return new ExactRegistryRecipeTweak(
            metadata,
            recipe.Defaults,
            RecipeMode.ResetToWindowsDefault,
            original,
            legacy: null,
            io ?? NativeExactRegistryRecipeIo.Instance,
            unsupportedReason: null,
            note: null);
    }

    public TweakMetadata Metadata { get; }
    internal ITweak? Original => _original;
    internal bool IsWindowsDefaultReset => _mode == RecipeMode.ResetToWindowsDefault;
    internal IReadOnlyList<RecipeRegistryValue> Recipe => _recipe;

    /// <summary>
    /// Returns one registry-value target per recipe entry, in recipe order. In reset mode it also
    /// checks the wrapped optimization's targets and throws InvalidOperationException when the two
    /// disagree; DetectAsync and CaptureBackupAsync call it for that check alone.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
    {
        var targets = _recipe
            .Select(static value => MutationTarget.RegistryValue(value.HiveLabel, value.KeyPath, value.ValueName))
            .ToArray();

        if (_original is IMutationTargetSource originalTargets)
        {
            // Only registry-value targets of the original take part; its other target kinds are
            // ignored.
            var originalValues = originalTargets
                .DescribeMutationTargets(context)
                .Where(static target => target.Kind == MutationTargetKind.RegistryValue)
                .Select(static target => target.Identity)
                .ToHashSet(StringComparer.Ordinal);

            // Two rules apply. Every value the original selects must appear in the reset recipe,
            // and any extra recipe value must be a policy override removal. For example, if the
            // original selects A and B and the recipe holds A, B and C, C passes only if it
            // removes a value under Software\Policies.
            if (!originalValues.IsSubsetOf(targets.Select(static target => target.Identity)) ||
                _recipe.Zip(targets).Any(pair => !originalValues.Contains(pair.Second.Identity) && !IsPolicyOverrideRemoval(pair.First)))
            {
                throw new InvalidOperationException("The Windows default recipe and the optimization select different Registry values.");
            }
        }

        return targets;
    }

    /// <summary>
    /// A value under Software\Policies that the recipe removes is a policy override whose default is
    /// absence, so the recipe may remove it even where the optimization does not select it.
    /// </summary>
    private static bool IsPolicyOverrideRemoval(RecipeRegistryValue value)
    {
        // True only for a removal whose key path starts with "Software\Policies\", compared
        // case-insensitively; a recipe value that writes data under that path does not count.
        return value.IsAbsent && value.KeyPath.StartsWith("Software\\Policies\\", StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Checks run in order: unsupported reason, elevation, then target consistency. Only after
        // all three pass is the Registry read.
        var unsupported = _unsupportedReason(context);
        if (unsupported is not null)
        {
            return TweakDetection.NotApplicable(unsupported);
        }

        if (_usesLocalMachine && !context.System.IsElevated)
        {
            return TweakDetection.NotApplicable("Administrator rights are required to change these device settings.");
        }

        try
        {
            // Called only for its consistency check; a mismatch becomes a Blocked detection
            // instead of an exception.
            DescribeMutationTargets(context);
        }
        catch (InvalidOperationException error)
        {
            return TweakDetection.Blocked(error.Message);
        }

        try
        {
            // The fingerprint of this capture is what CaptureBackupAsync later demands, so any
            // change between detection and backup is caught.
            var state = Capture(_io.AcquireContext(_usesCurrentUser));
            var fingerprint = Fingerprint(state);

            if (_mode == RecipeMode.ResetToWindowsDefault)
            {
                // For the wrapped optimization, AlreadyCompliant means the optimization is in
                // effect, which is the only state a reset may change.
                var currentState = await _original!.DetectAsync(context, cancellationToken);
                if (currentState.Applicability != Applicability.AlreadyCompliant)
                {
                    // The optimization is inactive and the defaults are already in place, so the
                    // reset counts as done; otherwise the original's Blocked or NotApplicable
                    // result passes through, and anything else is Blocked.
                    if (MatchesRecipe(state))
                    {
                        return TweakDetection.AlreadyCompliant("The Windows default values are in place.", fingerprint);
                    }

                    return currentState.Applicability is Applicability.Blocked or Applicability.NotApplicable
                        ? currentState
                        : TweakDetection.Blocked("This optimization is not active, so there is nothing to reset.");
                }

                // The optimization still reports active even though the defaults already hold, so
                // something outside the recipe keeps it on and the reset is Blocked. Otherwise the
                // reset is Applicable.
                return MatchesRecipe(state)
                    ? TweakDetection.Blocked("This setting stays on because of a policy or value outside this reset; nothing is changed here.")
                    : TweakDetection.Applicable("Set outside MOLDS. Turning it off saves the current values and resets the Windows default.", fingerprint);
            }

            // Counts values that already equal their recipe entry. For example, with 3 recipe
            // values of which 2 match, the message reads "1 of 3 value(s) differ from the recipe."
            var matches = state.Values.Count(value => Matches(value.Snapshot, Desired(value)));
            var message = matches == _recipe.Count
                ? $"All {_recipe.Count} value(s) are set; the effect is not verified."
                : $"{_recipe.Count - matches} of {_recipe.Count} value(s) differ from the recipe.";
            message = AppendNote(message);

            return matches == _recipe.Count
                ? TweakDetection.AlreadyCompliant(message, fingerprint)
                : TweakDetection.Applicable(message, fingerprint);
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            return TweakDetection.Blocked($"The selected Registry values could not be read ({error.GetType().Name}).");
        }
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Cleared before any check, so a call that throws leaves nothing from an earlier
        // transaction for ApplyAsync or VerifyAsync to use.
        _prepared = null;
        _applied = null;

        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(detection);
        // Guid.Empty is the Origin every unstamped capture carries, so it cannot identify a
        // transaction.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("The Registry backup needs a real transaction identity.");
        }

        if (detection.Applicability != Applicability.Applicable)
        {
            throw new InvalidOperationException("The fresh detection no longer needs this change.");
        }

        // Called here for its throw only; unlike in DetectAsync, a mismatch propagates as an
        // exception.
        DescribeMutationTargets(context);
        if (_mode == RecipeMode.ResetToWindowsDefault)
        {
            var currentState = await _original!.DetectAsync(context, cancellationToken);
            if (currentState.Applicability != Applicability.AlreadyCompliant)
            {
                throw new InvalidOperationException("The optimization is no longer active; the reset was cancelled before any change.");
            }
        }

        // Reacquires the context and captures again; the hash must equal the detection's
        // fingerprint exactly, compared ordinally.
        var current = Capture(_io.AcquireContext(_usesCurrentUser));
        if (!string.Equals(Fingerprint(current), detection.StateFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The Registry values changed after detection; nothing was saved or changed.");
        }

        if (MatchesRecipe(current))
        {
            throw new InvalidOperationException("The Registry values already hold the recipe.");
        }

        // Stamping Origin ties the snapshot to this transaction; Fingerprint clears Origin, so the
        // stamp does not change the hash.
        var saved = current with { Origin = context.TransactionId };
        _prepared = saved;

        // The payload is the stamped snapshot as JSON. The scope, operation and registry context
        // written here are exactly what ReadSaved later demands.
        return new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = Scope,
                ["operation"] = _mode == RecipeMode.ResetToWindowsDefault ? "windows-default-reset" : ApplyOperation,
                ["registry-context"] = saved.Context,
            },
        };
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Interlocked.Exchange takes the prepared snapshot and clears it in one step, so a second
        // ApplyAsync for the same backup finds null and is blocked.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return OperationResult.Blocked("No saved original belongs to this transaction; nothing was changed.");
        }

        if (_usesLocalMachine && !context.System.IsElevated)
        {
            return OperationResult.Blocked("Administrator rights are required; nothing was changed.");
        }

        if (_mode == RecipeMode.ResetToWindowsDefault)
        {
            var currentState = await _original!.DetectAsync(context, cancellationToken);
            if (currentState.Applicability != Applicability.AlreadyCompliant)
            {
                return OperationResult.Blocked("The optimization changed before the reset; nothing was changed.");
            }
        }

        var writes = 0;
        try
        {
            // Reads in the saved context rather than acquiring a new one. SameValues also compares
            // key existence and missing ancestors, not just the values.
            var current = Capture(saved.Context);
            if (!SameValues(current, saved))
            {
                return OperationResult.Blocked("The Registry values changed after the original was saved; nothing was changed.");
            }

            // Recipe entries and current values are paired by position, which Capture guarantees;
            // values that already match are skipped and not counted.
            foreach (var (target, originalValue) in _recipe.Zip(current.Values))
            {
                var expected = Desired(originalValue);
                if (Matches(originalValue.Snapshot, expected))
                {
                    continue;
                }

                // Cancellation is checked only before each write. The counter rises before the
                // write, so a write that throws counts as attempted and the result becomes Fail
                // rather than Blocked.
                cancellationToken.ThrowIfCancellationRequested();
                writes++;
                _io.Write(saved.Context, target, expected);
            }
        }
        catch (Exception error) when (IsReadFailure(error) || error is OperationCanceledException)
        {
            // Zero writes means nothing changed, so the result is Blocked; after any write the
            // Registry may be partly changed, so the result is Fail.
            return writes == 0
                ? OperationResult.Blocked($"The Registry values could not be changed ({error.GetType().Name}); nothing was changed.")
                : OperationResult.Fail($"A Registry value could not be written ({error.GetType().Name}); recovery is required.");
        }

        // Recorded only after every needed write succeeded, so VerifyAsync fails for a transaction
        // whose apply did not finish.
        _applied = saved;
        return OperationResult.Ok(_mode == RecipeMode.ResetToWindowsDefault
            ? $"{writes} value(s) were reset to the Windows default."
            : $"{writes} value(s) were written.");
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        var saved = _applied;
        // Origin must equal this transaction's id, so a verify can never read back another
        // transaction's apply.
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Fail("No applied recipe belongs to this transaction."));
        }

        try
        {
            var current = Capture(saved.Context);
            // Reads back in the saved context; every recipe value must match for Ok.
            return ValueTask.FromResult(MatchesRecipe(current)
                ? OperationResult.Ok(_mode == RecipeMode.ResetToWindowsDefault
                    ? "Every value reads back as the Windows default."
                    : "Every value reads back as written; the effect is not verified.")
                : OperationResult.Fail("A Registry value does not read back as written."));
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail($"Registry readback failed ({error.GetType().Name})."));
        }
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Backups without this tweak's scope are handed to the legacy tweak when one exists.
        // CancellationToken.None is passed, so the caller's token cannot cancel that rollback.
        if (_legacy is not null &&
            (!backup.Metadata.TryGetValue("scope", out var scope) || scope != Scope))
        {
            return await _legacy.RollbackAsync(context, backup, CancellationToken.None);
        }

        Saved saved;
        try
        {
            // Every identity, schema or shape problem in the payload becomes Blocked before the
            // Registry is touched.
            saved = ReadSaved(backup);
        }
        catch (InvalidDataException error)
        {
            return OperationResult.Blocked(error.Message);
        }

        Saved current;
        try
        {
            // The context string must equal the one recorded at backup time, compared ordinally; a
            // different account, machine or view blocks the restore.
            if (!string.Equals(_io.AcquireContext(_usesCurrentUser), saved.Context, StringComparison.Ordinal))
            {
                return OperationResult.Blocked("The signed-in account, machine or Registry view changed; nothing was restored.");
            }

            current = Capture(saved.Context);
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            return OperationResult.Blocked($"The current Registry values could not be read ({error.GetType().Name}); nothing was restored.");
        }

        var restores = new List<(RecipeRegistryValue Target, SavedValue Current)>();
        // The three-way Zip stops at the shortest list. With an earlier reset receipt holding 2
        // values against a 4-value recipe, only the first 2 are considered, and the trailing
        // policy removals are left as they are.
        foreach (var (target, currentValue, savedValue) in _recipe.Zip(current.Values, saved.Values))
        {
            // Already at the saved value: nothing to restore for this entry.
            if (Matches(currentValue.Snapshot, savedValue.Snapshot))
            {
                continue;
            }

            // A value that holds neither the saved value nor the recipe value was changed by
            // someone else. The whole restore stops before any write, so nothing is half restored.
            if (!Matches(currentValue.Snapshot, Desired(currentValue)))
            {
                return OperationResult.Blocked($"{target.ValueName} was changed outside MOLDS after this change; it is kept and nothing was restored.");
            }

            restores.Add((target, savedValue));
        }

        if (restores.Count == 0)
        {
            return OperationResult.Ok("The saved values are already in place.");
        }

        var failures = 0;
        // For each value to restore: write back the saved snapshot, remove the key if it did not
        // exist before and is now empty, then remove any parents the apply created.
        foreach (var (target, original) in restores)
        {
            try
            {
                _io.Write(saved.Context, target, original.Snapshot);
                if (!original.KeyExisted)
                {
                    _io.RemoveKeyIfEmpty(saved.Context, target);
                }

                var ancestor = original.MissingAncestor;
                if (ancestor is not null)
                {
                    RemoveCreatedAncestors(saved.Context, target, ancestor);
                }
            }
            catch (Exception error) when (IsReadFailure(error))
            {
                // All rewrites are attempted, then restoration reads back every value.
                failures++;
            }
        }

        try
        {
            // The final readback compares every saved value, not just the ones restored, so a
            // write that reported success but did not take still yields Fail.
            var restored = Capture(saved.Context);
            var verified = restored.Values.Zip(saved.Values).All(pair => Matches(pair.First.Snapshot, pair.Second.Snapshot));
            return verified && failures == 0
                ? OperationResult.Ok($"{restores.Count} saved value(s) were restored and read back.")
                : OperationResult.Fail("A saved value could not be restored; review it in History.");
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            return OperationResult.Fail($"Restore readback failed ({error.GetType().Name}).");
        }
    }

    /// <summary>
    /// Defends the persisted payload: the recipe declares the identity space, so a forged or corrupt
    /// original that selects a different value is rejected before any rewrite or removal.
    /// </summary>
    internal Saved ReadSaved(BackupArtifact backup)
    {
        // Checks the envelope first: tweak id (case-insensitive), schema 1, this scope, and the
        // operation tag for the current mode.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase) ||
            backup.SchemaVersion != 1 ||
            !backup.Metadata.TryGetValue("scope", out var scope) ||
            scope != Scope ||
            !backup.Metadata.TryGetValue("operation", out var operation) ||
            operation != (_mode == RecipeMode.ResetToWindowsDefault ? "windows-default-reset" : ApplyOperation))
        {
            throw new InvalidDataException("The saved Registry original has another identity, schema or operation; nothing was restored.");
        }

        Saved? decoded;
        // Only JsonException is translated here; other deserialization errors propagate to the
        // caller.
        try { decoded = JsonSerializer.Deserialize<Saved>(backup.PayloadJson); }
        catch (JsonException) { throw new InvalidDataException("The saved Registry original is malformed; nothing was restored."); }

        // The payload must carry a real transaction, a context equal to the one recorded in the
        // metadata, the same tweak id and mode, and entries that match the recipe in order by
        // hive, key and name.
        if (decoded is null ||
            decoded.Origin == Guid.Empty ||
            string.IsNullOrWhiteSpace(decoded.Context) ||
            decoded.Values is null ||
            !string.Equals(decoded.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase) ||
            decoded.Mode != _mode.ToString() ||
            !backup.Metadata.TryGetValue("registry-context", out var recordedContext) ||
            recordedContext != decoded.Context ||
            (decoded.Values.Count != _recipe.Count && !IsEarlierResetReceipt(decoded.Values.Count)) ||
            decoded.Values.Zip(_recipe).Any(pair => pair.First is null || pair.First.Snapshot is null
                || pair.First.Hive != pair.Second.HiveLabel
                || !string.Equals(pair.First.KeyPath, pair.Second.KeyPath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pair.First.ValueName, pair.Second.ValueName, StringComparison.OrdinalIgnoreCase)
                || pair.First.Snapshot.Existed != (pair.First.Snapshot.Kind is not null && pair.First.Snapshot.Value is not null)
                || !pair.First.KeyExisted && pair.First.Snapshot.Existed
                || !ValidAncestor(pair.First)))
        {
            throw new InvalidDataException("The saved Registry original does not describe exactly this recipe; nothing was restored.");
        }

        return decoded;
    }

    /// <summary>
    /// A reset receipt may hold fewer values than the recipe, provided every recipe value beyond the
    /// saved ones is a policy override removal. Receipts of an applied recipe must be complete.
    /// </summary>
    private bool IsEarlierResetReceipt(int savedCount)
    {
        // Reset mode only. For example, with a 4-value recipe whose last 2 values are policy
        // removals, a receipt of 2 or 3 values is accepted; a receipt of 1 is rejected unless the
        // last 3 values are all policy removals.
        return _mode == RecipeMode.ResetToWindowsDefault
            && savedCount > 0
            && savedCount < _recipe.Count
            && _recipe.Skip(savedCount).All(IsPolicyOverrideRemoval);
    }

    private static bool ValidAncestor(SavedValue value)
    {
        // A null ancestor is always valid. Otherwise the key must be missing and the ancestor
        // non-empty and a true parent: for key "A\B\C", "A\B" passes but "A\BX" and "A\B\C" fail.
        var ancestor = value.MissingAncestor;
        return ancestor is null || !value.KeyExisted && ancestor.Length > 0
            && value.KeyPath.StartsWith(ancestor + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the key's parent up to and including top. For key "A\B\C\D" with top "A\B", it
    /// tries "A\B\C", then "A\B", then stops, because "A" is shorter than top. It stops early when
    /// the IO reports that an ancestor was not removed.
    /// </summary>
    private void RemoveCreatedAncestors(string context, RecipeRegistryValue target, string top)
    {
        var current = Parent(target.KeyPath);
        while (current is not null && current.Length >= top.Length)
        {
            if (!_io.RemoveEmptyAncestor(context, target, current))
            {
                return;
            }

            current = Parent(current);
        }
    }

    private Saved Capture(string context)
    {
        // Reads each recipe value in order; the missing-ancestor query runs only when the key
        // itself is absent.
        var values = _recipe.Select(target =>
        {
            var (keyExisted, snapshot) = _io.Read(context, target);
            // Rejects an IO report that could not be true, so a bad state is never saved or
            // restored.
            if (!keyExisted && snapshot.Existed)
            {
                throw new InvalidDataException("A value was reported inside a missing key.");
            }

            var record = new SavedValue(
                target.HiveLabel,
                target.KeyPath,
                target.ValueName,
                keyExisted,
                snapshot,
                keyExisted ? null : _io.ReadMissingAncestor(context, target));
            if (!ValidAncestor(record))
            {
                throw new InvalidDataException("The reported missing ancestor is not above this key.");
            }

            return record;
        }).ToArray();

        // Unstamped captures use Guid.Empty as Origin; only CaptureBackupAsync stamps a
        // transaction id.
        return new Saved(Guid.Empty, Metadata.Id, _mode.ToString(), context, values);
    }

    private bool MatchesRecipe(Saved state)
    {
        return state.Values.All(value => Matches(value.Snapshot, Desired(value)));
    }

    private RegistryValueSnapshot Desired(SavedValue value)
    {
        // Finds the recipe entry by hive label, and by key and name compared case-insensitively.
        // Single throws InvalidOperationException on no match or on several, which IsReadFailure
        // treats as a read failure.
        var target = _recipe.Single(target =>
            target.HiveLabel == value.Hive &&
            string.Equals(target.KeyPath, value.KeyPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(target.ValueName, value.ValueName, StringComparison.OrdinalIgnoreCase));
        return DesiredSnapshot(target);
    }

    internal static RegistryValueSnapshot DesiredSnapshot(RecipeRegistryValue target)
    {
        // Text takes precedence over Dword; an entry with neither means the value must be absent.
        return target.Text is not null
            ? new RegistryValueSnapshot(true, RegistryValueKind.String, new RegistryCapturedValue(target.Text, null, null, null, null))
            : target.Dword is { } number
                ? new RegistryValueSnapshot(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, number, null, null, null))
                : new RegistryValueSnapshot(false, null, null);
    }

    private static bool SameValues(Saved left, Saved right)
    {
        // Stricter than matching the recipe: context, count, key existence, missing ancestor and
        // every snapshot must all agree.
        return left.Context == right.Context &&
               left.Values.Count == right.Values.Count &&
               left.Values.Zip(right.Values).All(pair =>
                   pair.First.KeyExisted == pair.Second.KeyExisted &&
                   string.Equals(pair.First.MissingAncestor, pair.Second.MissingAncestor, StringComparison.OrdinalIgnoreCase) &&
                   Matches(pair.First.Snapshot, pair.Second.Snapshot));
    }

    internal static bool Matches(RegistryValueSnapshot actual, RegistryValueSnapshot expected)
    {
        // Two absent values are equal whatever kind or data they carry; an absent and a present
        // value never are.
        if (actual.Existed != expected.Existed)
        {
            return false;
        }

        if (!actual.Existed)
        {
            return true;
        }

        // A present value with a different kind, or with no captured data, never matches.
        if (actual.Kind != expected.Kind || actual.Value is null || expected.Value is null)
        {
            return false;
        }

        var left = actual.Value;
        var right = expected.Value;
        // Every captured field must agree; multi-string lists are compared element by element,
        // ordinally and in order.
        return left.StringValue == right.StringValue &&
               left.DWordValue == right.DWordValue &&
               left.QWordValue == right.QWordValue &&
               left.BinaryBase64 == right.BinaryBase64 &&
               (left.MultiStringValue is null
                   ? right.MultiStringValue is null
                   : right.MultiStringValue is not null && left.MultiStringValue.SequenceEqual(right.MultiStringValue, StringComparer.Ordinal));
    }

    private static string Fingerprint(Saved state)
    {
        // SHA-256 of the UTF-8 JSON with Origin cleared, returned as uppercase hex; it covers
        // tweak id, mode, context and every captured value.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state with { Origin = Guid.Empty }))));
    }

    private string AppendNote(string message)
    {
        var note = _note();
        // A null or empty note leaves the message unchanged; otherwise the note follows after one
        // space.
        return string.IsNullOrEmpty(note) ? message : message + " " + note;
    }

    private static bool IsReadFailure(Exception error)
    {
        // These exception types become Blocked or Fail results in the callers; any other exception
        // propagates.
        return error is IOException or UnauthorizedAccessException or SecurityException or
            InvalidDataException or InvalidOperationException or NotSupportedException or
            ArgumentException or Win32Exception;
    }

    internal static string? Parent(string path)
    {
        // "A\B\C" gives "A\B". A path with no backslash, or one whose only backslash is its first
        // character, gives null, which ends RemoveCreatedAncestors.
        var slash = path.LastIndexOf('\\');
        return slash <= 0 ? null : path[..slash];
    }

    internal enum RecipeMode
    {
        ApplyRecipe,
        ResetToWindowsDefault,
    }

    /// <summary>
    /// The shape persisted in the backup payload. MissingAncestor is left out of the JSON when null
    /// and defaults to null when read back.
    /// </summary>
    internal sealed record SavedValue(
        string Hive,
        string KeyPath,
        string ValueName,
        bool KeyExisted,
        RegistryValueSnapshot Snapshot,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MissingAncestor = null);

    /// <summary>
    /// Mode holds the enum name, which ReadSaved compares with the current mode's name.
    /// </summary>
    internal sealed record Saved(Guid Origin, string TweakId, string Mode, string Context, IReadOnlyList<SavedValue> Values);
}
