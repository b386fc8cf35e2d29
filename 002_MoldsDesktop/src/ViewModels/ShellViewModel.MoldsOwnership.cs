/*
 * Decides whether a general safe action may be applied or restored without two saved actions
 * claiming the same settings, and keeps card ownership state in step with history. Apply goes
 * through EnsureNoSharedTargetOwnerCore, which throws GeneralTargetOwnershipException, while
 * restore goes through DescribeRestoreTargetBlockerCore, which returns a message or null. Both
 * gather the action's targets, build the active owners from history records through
 * DescribeActiveTargetOwners, and pass both to GeneralSafeActionTargetOwnershipPolicy, dropping
 * composite handoffs. Failures of the listed I/O, data and security kinds while describing targets
 * become a blocked outcome instead of an unhandled error. The remaining helpers word
 * history-authority gaps, save restore reports and re-detect one sibling card after a change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Molds.Application.Presentation;
using Molds.Core.Bios.Nvram;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Recovery;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Throws rather than returns, so an apply caller stops before any write. Checks run in a fixed
    /// order: BIOS recovery blocker, Google updater overlap, then target-level ownership.
    /// savedOwners supplies the verified tweaks for Google updater startup records, which
    /// DescribeActiveTargetOwners requires.
    /// </summary>
    private void EnsureNoSharedTargetOwnerCore(
        ITweak candidate,
        SystemProfile profile,
        IReadOnlyList<GeneralSafeActionHistoryRecord> records,
        IReadOnlyDictionary<Guid, ITweak>? savedOwners)
    {
        // A pending BIOS recovery review blocks the candidate without any target comparison.
        if (NvramRecipeTweak.HasRecoveryBlocker(candidate.Metadata.Id, records))
        {
            throw new GeneralTargetOwnershipException(
                "An earlier BIOS attempt still requires recovery review. Its original receipt is retained; no new firmware write is admitted.");
        }

        // The Google updater overlap is judged on ids alone, before targets are described, so it
        // also blocks candidates that describe no targets.
        if (records.Any(record => IsActiveGoogleUpdaterOwner(record)
                && GoogleUpdaterMixedConflict(candidate.Metadata.Id, record.Result.TweakId)))
        {
            throw new GeneralTargetOwnershipException(
                "The Chrome bundle or selected current updater still owns an unresolved original. Restore or resolve that cycle before changing the overlapping updater selection.");
        }

        // A candidate that neither describes targets nor is a declared mixed owner has nothing to
        // compare, so apply is admitted here.
        if (candidate is not IMutationTargetSource && !IsDeclaredSelectedMixedOwner(candidate.Metadata.Id))
        {
            return;
        }

        // Each check builds its own context with a new id and timestamp; it is used only to
        // describe targets.
        TweakExecutionContext context = CreateTargetOwnershipContext(profile);
        IReadOnlyCollection<MutationTarget> candidateTargets;
        IReadOnlyList<MutationTargetOwner> owners;
        try
        {
            // Declared mixed owners are checked first, so their targets come from the static
            // catalogs, the same way DescribeActiveTargetOwners describes those ids. The cast
            // otherwise holds because the earlier guard returned for candidates that are neither.
            candidateTargets = IsDeclaredSelectedMixedOwner(candidate.Metadata.Id)
                ? DescribeSelectedMixedTargets(candidate.Metadata.Id)
                : ((IMutationTargetSource)candidate).DescribeMutationTargets(context);
            // Owners are described inside the same try, so a failure reading any saved owner's
            // targets also blocks apply.
            owners = DescribeActiveTargetOwners(records, context, savedOwners);
        }
        catch (Exception exception) when (IsTargetDescriptionFailure(exception))
        {
            // Only the exception type name reaches the message; nothing has been written at this
            // point.
            throw new GeneralTargetOwnershipException(
                $"MOLDS could not confirm which saved actions own the settings this change writes ({exception.GetType().Name}). No setting was changed.");
        }

        // The candidate is compared under its resolved mutation owner id, and conflicts that
        // IsCompositeHandoff accepts for the candidate's and the owner's targets are dropped.
        MutationTargetConflict[] conflicts = GeneralSafeActionTargetOwnershipPolicy
            .FindApplyConflicts(GeneralSafeActionPolicy.ResolveMutationOwnerId(candidate.Metadata.Id), candidateTargets, owners)
            .Where(conflict => !GeneralSafeActionTargetOwnershipPolicy.IsCompositeHandoff(candidateTargets, conflict.Owner.Targets))
            .ToArray();
        if (conflicts.Length == 0)
        {
            return;
        }

        // Only the first remaining conflict is reported, with its shared targets summarized by
        // FormatSharedTargets.
        MutationTargetConflict first = conflicts[0];
        string ownerTitle = GetGeneralActionTitle(first.Owner.TweakId);
        throw new GeneralTargetOwnershipException(
            $"{GetGeneralActionTitle(candidate.Metadata.Id)} writes {FormatSharedTargets(first.SharedTargets)}, which MOLDS already manages through \"{ownerTitle}\". Restore \"{ownerTitle}\" first so every setting keeps one exact restore owner. No setting was changed.");
    }

    /// <summary>
    /// Passes no saved owners, so an active Google updater startup record makes
    /// DescribeActiveTargetOwners throw InvalidDataException, which the core catches and turns into
    /// a blocked message.
    /// </summary>
    private string? DescribeRestoreTargetBlocker(
        ITweak tweak,
        SystemProfile profile,
        GeneralSafeActionHistoryRecord restoring,
        IReadOnlyList<GeneralSafeActionHistoryRecord> records) =>
        DescribeRestoreTargetBlockerCore(tweak, profile, restoring, records, null);

    /// <summary>
    /// Returns null when restore may proceed, otherwise a message for the user; unlike the apply
    /// check it reports instead of throwing.
    /// </summary>
    private string? DescribeRestoreTargetBlockerCore(
        ITweak tweak,
        SystemProfile profile,
        GeneralSafeActionHistoryRecord restoring,
        IReadOnlyList<GeneralSafeActionHistoryRecord> records,
        IReadOnlyDictionary<Guid, ITweak>? savedOwners)
    {
        // Only other transactions that finished at the same time or later count. Example:
        // restoring a record finished at 10:00, an updater owner finished at 09:00 is ignored,
        // while a different one finished at 10:00 blocks.
        if (records.Any(record => record.Transaction.TransactionId != restoring.Transaction.TransactionId
                && record.Transaction.FinishedAtUtc >= restoring.Transaction.FinishedAtUtc
                && IsActiveGoogleUpdaterOwner(record)
                && GoogleUpdaterMixedConflict(tweak.Metadata.Id, record.Result.TweakId)))
        {
            return "A newer Chrome bundle or selected current updater owns an unresolved overlapping original. Restore or resolve that newer cycle first.";
        }

        // As on apply, an action with no describable targets and no declared mixed ownership has
        // no target blocker.
        if (tweak is not IMutationTargetSource && !IsDeclaredSelectedMixedOwner(tweak.Metadata.Id))
        {
            return null;
        }

        TweakExecutionContext context = CreateTargetOwnershipContext(profile);
        IReadOnlyList<MutationTargetConflict> blockers;
        try
        {
            IReadOnlyCollection<MutationTarget> restoringTargets = IsDeclaredSelectedMixedOwner(tweak.Metadata.Id)
                ? DescribeSelectedMixedTargets(tweak.Metadata.Id)
                : ((IMutationTargetSource)tweak).DescribeMutationTargets(context);
            // The record being restored is modeled as an owner with its own transaction id and
            // finish time, so the policy can weigh it against the other active owners.
            MutationTargetOwner restoringOwner = new MutationTargetOwner(
                GeneralSafeActionPolicy.ResolveMutationOwnerId(restoring.Result.TweakId),
                restoring.Result.TweakId,
                restoring.Transaction.TransactionId,
                restoring.Transaction.FinishedAtUtc,
                restoringTargets);
            // The same composite-handoff filter as on apply removes blockers whose targets hand
            // off with the restoring targets.
            blockers = GeneralSafeActionTargetOwnershipPolicy
                .FindRestoreBlockers(restoringOwner, DescribeActiveTargetOwners(records, context, savedOwners))
                .Where(blocker => !GeneralSafeActionTargetOwnershipPolicy.IsCompositeHandoff(restoringTargets, blocker.Owner.Targets))
                .ToArray();
        }
        catch (Exception exception) when (IsTargetDescriptionFailure(exception))
        {
            // The whole description step sits in the try, so a failure describing either side
            // blocks restore before mutation.
            return $"Restore was blocked before mutation because MOLDS could not confirm which saved actions own the same settings ({exception.GetType().Name}). No Registry preference was changed.";
        }

        if (blockers.Count == 0)
        {
            return null;
        }

        // As with apply conflicts, only the first blocker is named.
        MutationTargetConflict first = blockers[0];
        string ownerTitle = GetGeneralActionTitle(first.Owner.TweakId);
        return $"Restore was blocked before mutation because \"{ownerTitle}\" was applied later and also changes {FormatSharedTargets(first.SharedTargets)}. Restore \"{ownerTitle}\" first so the exact previous state is not overwritten. No Registry preference was changed.";
    }

    /// <summary>
    /// Exactly four browser optimization ids, matched without regard to case.
    /// </summary>
    private static bool IsDeclaredBrowserMixedOwner(string id) =>
        id.Equals("apps.optimize-brave", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.optimize-chrome", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.optimize-firefox", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.optimize-edge", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Legacy updater ids also count as selected mixed owners, so they take the catalog path on
    /// both apply and restore.
    /// </summary>
    private static bool IsDeclaredSelectedMixedOwner(string id) =>
        IsDeclaredBrowserMixedOwner(id) || AppUpdaterStartupReservations.IsLegacy(id);

    /// <summary>
    /// Merges the declared registry targets with the legacy startup targets for legacy ids.
    /// Duplicates by Identity collapse case-insensitively, and DistinctBy keeps the first, so a
    /// registry target wins over a startup target with the same identity.
    /// </summary>
    private static IReadOnlyCollection<MutationTarget> DescribeSelectedMixedTargets(string id)
    {
        IReadOnlyCollection<MutationTarget> registryTargets = WindowsApplicationOptimizationCatalog.DescribeDeclaredRegistryTargets(id);
        IReadOnlyCollection<MutationTarget> startupTargets = AppUpdaterStartupReservations.IsLegacy(id)
            ? AppUpdaterStartupReservations.DescribeLegacyStarts(id)
            : Array.Empty<MutationTarget>();
        return registryTargets
            .Concat(startupTargets)
            .DistinctBy(target => target.Identity, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null id is not a Brave preference action; other ids must match one of the listed policy
    /// ids, ignoring case.
    /// </summary>
    private static bool IsBravePreferenceAction(string? id) =>
        id is not null
        && (id.Equals("apps.brave.disable-background-mode-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.enable-intensive-wake-up-throttling-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-news-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-ai-chat-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-talk-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-rewards-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-wallet-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-vpn-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.disable-tor-policy", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Single throws InvalidOperationException when no definition, or more than one, matches the
    /// id.
    /// </summary>
    private static BravePreferencePolicyDefinition BraveActionSelection(string id) =>
        BravePreferencePolicyDefinition.All.Single(selected => selected.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Standalone browser preference rows, together with the Brave actions, keep owning their
    /// targets while applied or unresolved.
    /// </summary>
    private static bool IsStandaloneBrowserPreference(string id) =>
        IsBravePreferenceAction(id)
        || id.Equals("apps.edge.manual-channel-updates-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.edge.disable-channel-updates-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.chrome.balanced-memory-saver-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.edge.balanced-efficiency-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.brave.balanced-memory-saver-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.chrome.maximum-memory-saver-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.edge.maximum-efficiency-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.brave.maximum-memory-saver-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.chrome.disable-background-mode-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.chrome.enable-intensive-wake-up-throttling-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.edge.disable-background-mode-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.edge.disable-startup-boost-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.firefox.disable-telemetry-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.firefox.disable-background-app-update-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.firefox.manual-app-update-only-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.firefox.disable-app-update-policy", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<MutationTargetOwner> DescribeActiveTargetOwners(
        IEnumerable<GeneralSafeActionHistoryRecord> records,
        TweakExecutionContext context,
        IReadOnlyDictionary<Guid, ITweak>? savedOwners = null)
    {
        // Restorable rows own their targets; mixed and standalone browser or updater rows keep
        // owning them while their original is still unresolved.
        List<MutationTargetOwner> owners = new List<MutationTargetOwner>();
        // The state filter binds only to the browser and updater branch; a restorable row
        // qualifies in any state.
        foreach (GeneralSafeActionHistoryRecord record in records.Where(entry => entry.CanRestore
                     || ((IsDeclaredSelectedMixedOwner(entry.Result.TweakId)
                             || IsStandaloneBrowserPreference(entry.Result.TweakId)
                             || AppUpdaterStartupReservations.IsStandalone(entry.Result.TweakId)
                             || IsGoogleUpdaterStartup(entry.Result.TweakId))
                         && entry.State is GeneralSafeActionHistoryState.Applied
                             or GeneralSafeActionHistoryState.RecoveryRequired
                             or GeneralSafeActionHistoryState.RestoreRejected)))
        {
            // Case-insensitive lookup of the registered tweak; it may be null.
            ITweak? tweak = _tweaks.FirstOrDefault(candidate => string.Equals(candidate.Metadata.Id, record.Result.TweakId, StringComparison.OrdinalIgnoreCase));
            // Mixed owners are described from the static catalogs and need no registered tweak.
            if (IsDeclaredSelectedMixedOwner(record.Result.TweakId))
            {
                owners.Add(new MutationTargetOwner(
                    GeneralSafeActionPolicy.ResolveMutationOwnerId(record.Result.TweakId),
                    record.Result.TweakId,
                    record.Transaction.TransactionId,
                    record.Transaction.FinishedAtUtc,
                    DescribeSelectedMixedTargets(record.Result.TweakId)));
                continue;
            }

            // Google updater startup rows ignore the registered tweak and use the verified saved
            // one for the same transaction; a missing entry throws, which callers turn into a
            // block.
            if (IsGoogleUpdaterStartup(record.Result.TweakId))
            {
                tweak = savedOwners?.GetValueOrDefault(record.Transaction.TransactionId)
                    ?? throw new InvalidDataException("The saved updater selection was not verified for ownership.");
            }

            // Records whose tweak is missing or does not describe targets are skipped and own
            // nothing.
            if (tweak is IMutationTargetSource source)
            {
                owners.Add(new MutationTargetOwner(
                    GeneralSafeActionPolicy.ResolveMutationOwnerId(record.Result.TweakId),
                    record.Result.TweakId,
                    record.Transaction.TransactionId,
                    record.Transaction.FinishedAtUtc,
                    source.DescribeMutationTargets(context)));
            }
        }

        return owners;
    }

    /// <summary>
    /// Tags the properties with its own purpose string, so these contexts are told apart from apply
    /// or refresh contexts.
    /// </summary>
    private TweakExecutionContext CreateTargetOwnershipContext(SystemProfile profile) =>
        new TweakExecutionContext(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            profile,
            CreateGeneralActionProperties("desktop-general-target-ownership"));

    /// <summary>
    /// Title fallback order: the card's display title, then the registered tweak's name, then a
    /// title built from the id.
    /// </summary>
    private string GetGeneralActionTitle(string tweakId)
    {
        if (_cardsById.TryGetValue(tweakId, out TweakCardViewModel? card))
        {
            return card.DisplayTitle;
        }

        return _tweaks.FirstOrDefault(candidate => string.Equals(candidate.Metadata.Id, tweakId, StringComparison.OrdinalIgnoreCase))?.Metadata.Name
            ?? CustomerCopy.TitleFromId(tweakId);
    }

    /// <summary>
    /// Expects at least one target. Example: three targets give "first and 2 other settings", two
    /// give "first and 1 other setting".
    /// </summary>
    private static string FormatSharedTargets(IReadOnlyList<MutationTarget> targets)
    {
        if (targets.Count == 1)
        {
            return targets[0].DisplayLabel;
        }

        return $"{targets[0].DisplayLabel} and {targets.Count - 1} other setting{(targets.Count == 2 ? string.Empty : "s")}";
    }

    /// <summary>
    /// Exception kinds listed here turn into a block; any other exception propagates to the caller.
    /// </summary>
    private static bool IsTargetDescriptionFailure(Exception exception) =>
        exception is InvalidOperationException
            or InvalidDataException
            or UnauthorizedAccessException
            or SecurityException
            or IOException;

    /// <summary>
    /// Checks run in a fixed priority and the first that applies decides the message; null only
    /// when history authority is complete.
    /// </summary>
    private static string? DescribeGeneralHistoryAuthorityIssue(GeneralSafeActionHistorySnapshot history)
    {
        if (history.IsAuthorityComplete)
        {
            return null;
        }

        if (history.BackupJournalReadFailure is { } journalFailure)
        {
            return "General backup-journal continuity is unavailable. " + journalFailure + " Apply and restore are unavailable until the preserved history can be reviewed.";
        }

        if (history.UnpublishedBackupJournalEntryCount > 0)
        {
            return "General history contains a durable backup entry without a matching source transaction. Apply and restore are unavailable until that unpublished cycle is reviewed.";
        }

        if (history.UnmatchedRestoreReportCount > 0)
        {
            return "General history contains a restore report without a matching source transaction. Apply and restore are unavailable until that report is reviewed.";
        }

        // Reached only when none of the earlier counts explain the gap. Example: one unreadable
        // transaction report plus one unreadable restore report gives 2 and the plural message.
        int unreadable = history.UnreadableTransactionReportCount + history.UnreadableRestoreReportCount;
        if (unreadable == 1)
        {
            return "MOLDS could not read 1 saved transaction record. General changes and restores are paused because that record may hold a newer owner or an unresolved recovery. No setting was changed.";
        }

        return $"MOLDS could not read {unreadable} saved transaction records. General changes and restores are paused because those records may hold a newer owner or an unresolved recovery. No setting was changed.";
    }

    /// <summary>
    /// Only the exception type name is shown, matching the other pause messages.
    /// </summary>
    private static string DescribeGeneralHistoryLoadFailure(Exception exception) =>
        "MOLDS could not read its General transaction history (" + exception.GetType().Name + "). General changes and restores are paused until the history can be verified. No setting was changed.";

    /// <summary>
    /// Clearing readiness and then raising command states makes the general apply and restore
    /// commands re-check whether they can run.
    /// </summary>
    private void ResetGeneralHistoryReadiness()
    {
        _isGeneralHistoryReady = false;
        RaiseGeneralSafeActionCommandStates();
    }

    /// <summary>
    /// Both the restorable id set and the latest finish time per id come only from restorable
    /// history items, with ids compared case-insensitively.
    /// </summary>
    private void RefreshCardRestoreOwnership()
    {
        HashSet<string> restorableIds = GeneralSafeActionHistory
            .Where(item => item.CanRestore)
            .Select(item => item.TweakId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, DateTimeOffset> changedAt = GeneralSafeActionHistory
            .Where(item => item.CanRestore)
            .GroupBy(item => item.TweakId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Max(item => item.Transaction.FinishedAtUtc),
                StringComparer.OrdinalIgnoreCase);

        foreach (TweakCardViewModel card in Cards)
        {
            // A fixed browser choice counts as restorable only when exactly one memory owner
            // exists and that owner can restore; no change date is shown for it.
            if (IsBrowserFixedChoice(card.Id))
            {
                GeneralSafeActionHistoryItemViewModel[] owners = BrowserMemoryOwners(card.Id);
                card.UpdateRestoreOwnership(owners.Length == 1 && owners[0].CanRestore, null);
                card.UpdateBrowserMemoryOwnerIssue(BrowserMemoryOwnerIssue(card.Id));
                continue;
            }

            // Any restorable member of the ownership group makes the card restorable. Members
            // without restorable history map to null, which Max skips, so lastChanged is the
            // latest member time or null.
            IReadOnlyList<string> ownershipGroup = MoldsPresentationPolicy.OwnershipGroup(card.Id);
            DateTimeOffset? lastChanged = ownershipGroup
                .Select(id => changedAt.TryGetValue(id, out DateTimeOffset at) ? at : default(DateTimeOffset?))
                .Max();
            card.UpdateRestoreOwnership(ownershipGroup.Any(restorableIds.Contains), lastChanged);

            // The opposite game-mode flag is set only when that id is an opposite row and has
            // restorable history.
            string? oppositeId = MoldsPresentationPolicy.OppositeGameModeId(card.Id);
            card.UpdateOppositeRestoreOwnership(oppositeId is not null
                && MoldsPresentationPolicy.IsOppositeGameModeRow(oppositeId)
                && restorableIds.Contains(oppositeId));

            // The first other member of the shared-value group with restorable history names the
            // owner; if it has no card, no owner title is shown.
            string? sharedOwnerId = MoldsPresentationPolicy.SharedValueGroup(card.Id)
                .FirstOrDefault(id => !string.Equals(id, card.Id, StringComparison.OrdinalIgnoreCase) && restorableIds.Contains(id));
            card.UpdateSharedValueOwner(sharedOwnerId is not null && _cardsById.TryGetValue(sharedOwnerId, out TweakCardViewModel? sharedOwner)
                ? sharedOwner.DisplayTitle
                : null);
        }
    }

    /// <summary>
    /// Every exception from the store becomes false, so the caller decides what an unsaved report
    /// means.
    /// </summary>
    private async Task<bool> TryPersistGeneralRestoreReportAsync(TweakRestoreReport report)
    {
        // A report that cannot be written is reported as not saved instead of marking the restore finished.
        try
        {
            await _restoreReportStore.SaveAsync(report, CancellationToken.None);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A rejection is a Failed report with a new restore id linked to the source transaction,
    /// starting and finishing at the same instant.
    /// </summary>
    private static TweakRestoreReport BuildGeneralRestoreRejection(Guid sourceTransactionId, string tweakId, string message)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new TweakRestoreReport
        {
            RestoreTransactionId = Guid.NewGuid(),
            SourceTransactionId = sourceTransactionId,
            TweakId = tweakId,
            Status = RestoreStatus.Failed,
            StartedAtUtc = now,
            FinishedAtUtc = now,
            Message = message
        };
    }

    /// <summary>
    /// Returns quietly when no system profile is known, no card exists, or the tweak is missing or
    /// takes part in external reset.
    /// </summary>
    private async Task RefreshOwnershipSiblingAsync(string tweakId)
    {
        SystemProfile? profile = _currentSystemProfile;
        if (profile is null
            || !_cardsById.TryGetValue(tweakId, out TweakCardViewModel? card)
            || _tweaks.FirstOrDefault(candidate => string.Equals(candidate.Metadata.Id, tweakId, StringComparison.OrdinalIgnoreCase)
                && !ExternalResetCatalog.IsResetParticipant(candidate))
                is not { } tweak)
        {
            return;
        }

        // Detection only. This re-checks one sibling so its own buttons stop describing state
        // MOLDS just replaced; it writes nothing and restores no owner.
        try
        {
            // A new context with its own purpose string is used for this detection.
            TweakExecutionContext context = new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                profile,
                CreateGeneralActionProperties("desktop-general-refresh"));
            TweakDetection detection = await tweak.DetectAsync(context, CancellationToken.None);
            // The card takes a fresh contract built from the metadata and the new detection before
            // being marked fresh.
            card.Update(new TweakCardContractFactory().Create(tweak.Metadata, detection));
            card.MarkDetectionFresh(true);
            // The NVIDIA competitive card also reprojects the profile UI from the updated
            // detection.
            if (card.Id == NvidiaV3CompetitiveId)
            {
                ProjectNvidiaProfileUiState();
            }

            // Pre-flight state is refreshed after the card changes, since it may depend on the
            // detected state.
            RefreshPreFlight();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Leave the card as it was, but mark its detection as not fresh.
            card.MarkDetectionFresh(false);
        }
    }
}
