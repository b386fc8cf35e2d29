/*
 * Detects the current state of tweak cards during startup and on demand, then pushes the results
 * into the shell's cards and views. DetectTweakStatesAsync filters and orders tweaks by priority
 * and groups them by concurrency key. It then runs a bounded set of workers that call
 * DetectStartupTweakAsync and write into a channel, while the awaiting caller alone reads that
 * channel to update cards and progress text. DetectStartupTweakAsync chooses between a real
 * detection and a benchmark placeholder and times each tweak into the shared diagnostics. The
 * static predicates sort tweaks into concurrency groups and deferral sets by type name or id.
 */
using System.Diagnostics;
using System.Text.Json;
using Molds.Application.Presentation;
using Molds.Desktop.Services;
using Molds.Core.Domain;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Execution;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Tweaks;
using System.IO;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Runs one detection pass over the tweaks accepted by include. It throws for a null profile,
    /// diagnostics or include, or a blank progressLabel, before any work starts. The card views are
    /// refreshed once, at the end, and only when at least one tweak was detected.
    /// </summary>
    private async Task DetectTweakStatesAsync(
        SystemProfile profile,
        StartupScanDiagnostics diagnostics,
        CancellationToken cancellationToken,
        Func<ITweak, bool> include,
        string progressLabel,
        int maxParallelism,
        Func<ITweak, string>? concurrencyKeySelector = null,
        Func<bool>? shouldPublishProgress = null,
        IReadOnlyDictionary<string, string>? extraDetectionProperties = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(include);
        ArgumentException.ThrowIfNullOrWhiteSpace(progressLabel);

        // Only tweaks that pass include and already have a card are detected. Ordering by priority
        // and then by ordinal id makes the dispatch order deterministic, so the selected page's
        // cards (priority 0) are dispatched before hidden ones (priority 30).
        var candidates = _tweaks
            .Where(tweak => include(tweak) && _cardsById.ContainsKey(tweak.Metadata.Id))
            .OrderBy(GetStartupDetectionPriority)
            .ThenBy(tweak => tweak.Metadata.Id, StringComparer.Ordinal)
            .ToArray();
        // Returning here skips every refresh below, so an empty pass leaves the views untouched.
        if (candidates.Length == 0)
        {
            return;
        }

        // Split the tweaks across the scan's worker tasks. When a concurrency key
        // selector is given, tweaks that share a contended resource are grouped by
        // their key and detected serially within one worker.
        var workItems = concurrencyKeySelector is null
            ? candidates.Select(tweak => new[] { tweak }).ToArray()
            : candidates
                .GroupBy(concurrencyKeySelector, StringComparer.Ordinal)
                .Select(group => group
                    .OrderBy(GetStartupDetectionPriority)
                    .ThenBy(tweak => tweak.Metadata.Id, StringComparer.Ordinal)
                    .ToArray())
                .OrderBy(group => group.Min(GetStartupDetectionPriority))
                .ThenBy(group => concurrencyKeySelector(group[0]), StringComparer.Ordinal)
                .ToArray();
        // Math.Clamp cannot throw here, because candidates is non-empty and so the upper bound is
        // at least 1. With maxParallelism 8 and 3 work items the degree is 3. With maxParallelism
        // 0 and 5 work items it is 1. No more than 16 workers ever run.
        var degree = Math.Clamp(maxParallelism, 1, Math.Min(16, workItems.Length));
        // Every tweak in this pass gets the same property set: one fresh session id shared across
        // the pass and the lane label. Extra properties with the same key overwrite these two.
        var detectionProperties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["molds.startup-detection-session"] = Guid.NewGuid().ToString("N"),
            ["molds.startup-detection-lane"] = progressLabel,
        };
        if (extraDetectionProperties is not null)
        {
            foreach (var extraProperty in extraDetectionProperties)
            {
                detectionProperties[extraProperty.Key] = extraProperty.Value;
            }
        }

        // Because the channel is unbounded, workers never wait on a full buffer. SingleReader
        // holds because only the loop below reads. SingleWriter is claimed only when there is a
        // single worker. Disabling synchronous continuations keeps the reader's code off the
        // workers' threads.
        var results = System.Threading.Channels.Channel.CreateUnbounded<(string Id, TweakCardContract Contract)>(
            new System.Threading.Channels.UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = degree == 1,
                AllowSynchronousContinuations = false,
            });
        // Starting at -1 makes the first Interlocked.Increment return 0. The shared counter hands
        // each work item to exactly one worker without a lock.
        var nextIndex = -1;
        // Each worker keeps claiming the next work item until none remain. Tweaks inside one item
        // run one after another, in the order their group was sorted.
        var producerCompletion = Task.WhenAll(Enumerable.Range(0, degree).Select(_ => Task.Run(async () =>
        {
            while (true)
            {
                var index = Interlocked.Increment(ref nextIndex);
                if (index >= workItems.Length)
                {
                    break;
                }

                foreach (var tweak in workItems[index])
                {
                    var result = await DetectStartupTweakAsync(
                        tweak,
                        profile,
                        diagnostics,
                        detectionProperties,
                        cancellationToken).ConfigureAwait(false);
                    // Results are written as each tweak finishes, so the reader sees them in
                    // completion order rather than dispatch order.
                    await results.Writer.WriteAsync(result, cancellationToken).ConfigureAwait(false);
                }
            }
        }, cancellationToken)));
        // Once every worker ends, the writer is completed so that ReadAllAsync can finish. If a
        // worker faulted, its base exception completes the channel and makes the read loop throw.
        // A cancelled worker has no Exception, so it completes the channel normally.
        _ = producerCompletion.ContinueWith(
            task => results.Writer.TryComplete(task.Exception?.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        var completedCount = 0;
        // Without ConfigureAwait(false), this loop resumes on the caller's context, so the card
        // updates and the ScanStatus writes happen there.
        await foreach (var result in results.Reader.ReadAllAsync(cancellationToken))
        {
            var id = result.Id;
            var contract = result.Contract;
            // A result whose id no longer has a card is skipped but still counted toward progress.
            if (_cardsById.TryGetValue(id, out var card))
            {
                card.Update(contract);
                card.MarkDetectionFresh(true);
            }

            completedCount++;
            // Progress is published on the first result, on every twelfth, and on the last, unless
            // shouldPublishProgress returns false. With 30 candidates the status shows 1/30,
            // 12/30, 24/30 and 30/30.
            if ((shouldPublishProgress?.Invoke() ?? true) &&
                (completedCount == 1 || completedCount % 12 == 0 || completedCount == candidates.Length))
            {
                ScanStatus = $"{progressLabel} · {completedCount}/{candidates.Length}";
            }
        }

        // Awaiting the workers again rethrows a worker's cancellation and guarantees that no
        // worker is still running before the views are rebuilt.
        await producerCompletion;

        // After all results are in, section counts, the three collection views and their bound
        // properties are recomputed once. Doing this per result would refresh the views for every
        // tweak.
        ApplyPendingNetworkEeeRecoveryState();
        RefreshGeneralSectionCounts();
        RefreshProductAreaSectionCounts();
        CardsView.Refresh();
        GeneralCardsView.Refresh();
        ProductAreaCardsView.Refresh();
        RaiseCardViewProperties();
        RaiseGeneralViewProperties();
        RaiseProductAreaViewProperties();
        RefreshPreFlight();
        RaiseGeneralSafeActionCommandStates();
    }

    /// <summary>
    /// Produces one card contract for a tweak. The elapsed time is recorded in finally, so it is
    /// logged even when an exception escapes.
    /// </summary>
    private async Task<(string Id, TweakCardContract Contract)> DetectStartupTweakAsync(
        ITweak tweak,
        SystemProfile profile,
        StartupScanDiagnostics diagnostics,
        IReadOnlyDictionary<string, string> detectionProperties,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        bool benchmarkExperiment = false;
        try
        {
            // Each tweak gets its own execution id and timestamp but shares the pass's profile and
            // properties.
            var context = new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                profile,
                detectionProperties);
            var detection = default(TweakDetection);
            // A tweak is treated as a benchmark experiment when it is classified Experimental, is
            // not a selected configuration or power-index control, and is not a shown benchmark
            // row.
            benchmarkExperiment = tweak.Metadata.Classification.HasFlag(TweakClassification.Experimental) &&
                          !GeneralSafeActionPolicy.IsSelectedConfigurationControl(tweak.Metadata) &&
                          !GeneralSafeActionPolicy.IsSelectedPowerIndexControl(tweak.Metadata) &&
                          !MoldsPresentationPolicy.IsShownBenchmarkRow(tweak.Metadata.Id);
            if (benchmarkExperiment)
            {
                // Observe a presented row's current state first: a row with nothing to
                // measure, or one whose observation already settles it, keeps its
                // observed verdict instead of the benchmark placeholder.
                detection = TweakDetection.Applicable(
                    "An automatic benchmark session is required before this variant can be tested.");
                // The real state is observed only for presented rows. Any failure leaves observed
                // null, so the placeholder stands.
                TweakDetection? observed = null;
                if (IsPresentedBenchmarkRow(tweak.Metadata))
                {
                    try
                    {
                        observed = await tweak.DetectAsync(context, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Observation failed; keep the benchmark verdict below.
                    }
                }

                // The observation replaces the placeholder in two cases. The first is when there
                // is nothing to measure (informational, diagnostic, read-only, not applicable or
                // blocked). The second is when the row is already compliant. Clearing the flag
                // keeps the factory contract instead of the catalog one.
                if (observed is not null && HasNothingToMeasure(tweak.Metadata, observed))
                {
                    detection = observed;
                    benchmarkExperiment = false;
                }
                else if (observed is { Applicability: Applicability.AlreadyCompliant or Applicability.NotApplicable })
                {
                    detection = observed;
                    benchmarkExperiment = false;
                }
            }
            else
            {
                try
                {
                    detection = await tweak.DetectAsync(context, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // One tweak whose detection faults must not abort detection for
                    // every remaining tweak; mark it blocked instead of propagating.
                    detection = TweakDetection.Blocked("Detection failed (" + exception.GetType().Name + ").");
                }

                // Annotation runs on every non-benchmark result, including the Blocked verdicts
                // produced by a caught fault.
                detection = Molds.Platform.Windows.Apps.ApplicationTransportPresenceObserver.Annotate(
                    tweak.Metadata.Id, detection, cancellationToken);
            }

            // A row that is still a benchmark experiment has its contract replaced by the
            // catalog's card for this single tweak. Single throws unless the catalog returns
            // exactly one card.
            var contract = new TweakCardContractFactory().Create(tweak.Metadata, detection);
            if (benchmarkExperiment)
            {
                contract = _shellCatalog.Create([tweak.Metadata], profile).TweakCards.Single();
            }

            return (tweak.Metadata.Id, contract);
        }
        finally
        {
            stopwatch.Stop();
            diagnostics.RecordTweak(tweak.Metadata.Id, stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Informational, diagnostic and read-only tweaks always count as presented. Any other tweak
    /// counts only if its card sits in a general section or is visible in the Molds surface.
    /// </summary>
    private bool IsPresentedBenchmarkRow(TweakMetadata metadata)
    {
        if (metadata.Decision is ProductDecision.Informational or ProductDecision.Diagnostic ||
            metadata.Reversibility == Reversibility.ReadOnly)
        {
            return true;
        }

        return _cardsById is not null &&
               _cardsById.TryGetValue(metadata.Id, out var card) &&
               (card.GeneralSection is not null || card.IsVisibleInMoldsSurface);
    }

    /// <summary>
    /// A row has nothing to measure when its metadata marks it informational, diagnostic or
    /// read-only, or when detection found it not applicable or blocked.
    /// </summary>
    private static bool HasNothingToMeasure(TweakMetadata metadata, TweakDetection detection) =>
        metadata.Decision is ProductDecision.Informational or ProductDecision.Diagnostic ||
        metadata.Reversibility == Reversibility.ReadOnly ||
        detection.Applicability is Applicability.NotApplicable or Applicability.Blocked;

    /// <summary>
    /// The page check comes first, so a card on the selected page that also has a connected desktop
    /// action gets 0, not 10. A tweak without a card gets 100.
    /// </summary>
    private int GetStartupDetectionPriority(ITweak tweak)
    {
        // Lower values jump the queue. Keep the page the user is looking at first;
        // then actionable rows; then visible rows; finally everything else.
        if (!_cardsById.TryGetValue(tweak.Metadata.Id, out var card))
        {
            return 100;
        }

        var selectedCategory = SelectedNavigation?.Category;
        if (selectedCategory.HasValue && card.AdamPageCategory == selectedCategory.Value)
        {
            return 0;
        }

        return card.HasConnectedDesktopAction ? 10 : card.IsVisibleInMoldsSurface ? 20 : 30;
    }

    /// <summary>
    /// Uses half the processor count, clamped to 4 through 8. For example, 2 cores give 4, 12 cores
    /// give 6, and 32 cores give 8.
    /// </summary>
    private static int GetLocalStartupParallelism() =>
        Math.Clamp(Environment.ProcessorCount / 2, 4, 8);

    /// <summary>
    /// Tweaks that share a key become one work item and are detected serially. Every other tweak
    /// gets a unique key built from its id and so runs alone. Matching is on the simple type name
    /// only.
    /// </summary>
    private static string GetStartupDetectionConcurrencyKey(ITweak tweak) =>
        IsDeferredNetBtPresenceDetection(tweak)
            ? "shared:netbt-present-adapters"
            : tweak.GetType().Name switch
            {
                nameof(MoldsMMAgentTweak) => "shared:mmagent-detection-snapshot",
                nameof(MoldsNetworkBindingTweak) => "shared:windows-network-bindings",
                nameof(NetworkAdapterBindingTweak) => "shared:windows-network-bindings",
                nameof(EnableReceiveSideScalingTweak) => "shared:windows-network-rss",
                nameof(RepairTcpAutoTuningTweak) => "shared:windows-network-tcp",
                nameof(MoldsBcdValueTweak) => "shared:bcd-current",
                _ => "tweak:" + tweak.Metadata.Id
            };

    /// <summary>
    /// Overlays saved states onto existing cards. Unknown ids are skipped, and so are cached states
    /// caught mid-operation (scanning, applying, verifying, restoring), so a card never shows a
    /// stale in-progress state.
    /// </summary>
    private void ApplyCachedTweakStates(IReadOnlyList<DesktopStartupCardState> cachedStates)
    {
        foreach (var cached in cachedStates)
        {
            if (!_cardsById.TryGetValue(cached.Id, out var card) ||
                cached.State is TweakCardState.Scanning or
                    TweakCardState.Applying or
                    TweakCardState.Verifying or
                    TweakCardState.Restoring)
            {
                continue;
            }

            // The with-expression copies the current contract and replaces only the listed fields.
            // All other contract fields keep their current values.
            card.Update(card.Contract with
            {
                State = cached.State,
                StateLabel = cached.StateLabel,
                ActionLabel = cached.ActionLabel,
                RequiresRestart = cached.RequiresRestart,
                IsReversible = cached.IsReversible,
                IsExternallyControlled = cached.IsExternallyControlled,
                HasExternalConfiguration = cached.HasExternalConfiguration,
                RequiresBenchmark = cached.RequiresBenchmark,
                CurrentState = cached.CurrentState,
                RecommendedState = cached.RecommendedState,
                EvidenceTags = cached.EvidenceTags
            });
        }

        RefreshGeneralSectionCounts();
        RefreshProductAreaSectionCounts();
        CardsView.Refresh();
        GeneralCardsView.Refresh();
        ProductAreaCardsView.Refresh();
        RaiseCardViewProperties();
        RaiseGeneralViewProperties();
        RaiseProductAreaViewProperties();
        RefreshPreFlight();
    }

    /// <summary>
    /// Matches three audit tweak types by their simple type name.
    /// </summary>
    private static bool IsDeferredStartupAudit(ITweak tweak) =>
        tweak.GetType().Name is
            nameof(WindowsPrivacyInfrastructureAuditTweak) or
            nameof(WindowsAdvancedDiagnosticsAuditTweak) or
            nameof(WindowsCompatibilityTelemetryAuditTweak);

    /// <summary>
    /// Matches the two NetBIOS tweak ids exactly. The same test gives these tweaks their shared
    /// concurrency key.
    /// </summary>
    private static bool IsDeferredNetBtPresenceDetection(ITweak tweak) =>
        tweak.Metadata.Id is "molds.network.disable-netbios" or "molds.network.disable-netbios.interfaces";

    /// <summary>
    /// Matches the NetBt tweaks, a set of type names, and two exact ids.
    /// </summary>
    private static bool IsProcessHeavyStartupDetection(ITweak tweak) =>
        IsDeferredNetBtPresenceDetection(tweak) ||
        tweak.GetType().Name is
            nameof(WindowsPrivacyInfrastructureAuditTweak) or
            nameof(WindowsAdvancedDiagnosticsAuditTweak) or
            nameof(WindowsCompatibilityTelemetryLockdownTweak) or
            nameof(WindowsCompatibilityTelemetryAuditTweak) or
            nameof(WindowsAdvancedTelemetryTweak) or
            nameof(EnableReceiveSideScalingTweak) or
            nameof(TrimDeleteNotificationAuditTweak) or
            nameof(RepairTcpAutoTuningTweak) or
            nameof(MoldsNetworkBindingTweak) or
            nameof(MoldsMMAgentTweak) or
            nameof(MoldsBcdValueTweak) or
            nameof(MoldsNvidiaProfileTweak) ||
        tweak.Metadata.Id is "molds.advanced.disable-page-combining" or "molds.mitigations.vbs";

    private static bool IsDeferredNetworkProcessDetection(ITweak tweak) =>
        IsDeferredNetBtPresenceDetection(tweak) ||
        tweak.GetType().Name is
            nameof(MoldsNetworkBindingTweak) or
            nameof(EnableReceiveSideScalingTweak) or
            nameof(RepairTcpAutoTuningTweak);

    /// <summary>
    /// These three ids are compared case-insensitively, unlike the ordinal id checks in the other
    /// predicates.
    /// </summary>
    private static bool IsDeferredAdvancedMMAgentDetection(ITweak tweak) =>
        tweak.Metadata.Id.Equals("molds.advanced.disable-memory-compression", StringComparison.OrdinalIgnoreCase) ||
        tweak.Metadata.Id.Equals("molds.advanced.disable-page-combining", StringComparison.OrdinalIgnoreCase) ||
        tweak.Metadata.Id.Equals("memory.disable-page-combining", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Combines the NVRAM id prefix, the NVIDIA apply id, the MMAgent type, and the deferred
    /// network, storage and memory predicates. A tweak is lazy if any of them matches.
    /// </summary>
    private static bool IsLazyStartupDetection(ITweak tweak) =>
        tweak.Metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal) ||
        tweak.Metadata.Id.Equals("molds.nvidia.apply-nvpi", StringComparison.OrdinalIgnoreCase) ||
        tweak.GetType().Name.Equals(nameof(MoldsMMAgentTweak), StringComparison.Ordinal) ||
        IsDeferredNetworkProcessDetection(tweak) ||
        IsStorageInventoryDetection(tweak) ||
        IsDeferredAdvancedMMAgentDetection(tweak);

    private static bool IsStorageInventoryDetection(ITweak tweak) =>
        tweak.Metadata.Id.Equals("storage.disable-ahci-link-power-management-ac", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs a silent, single-worker pass for storage-dependent cards. It runs only when the storage
    /// inventory is fresh, a profile exists, and some such card is still stale.
    /// </summary>
    private async Task EnsureStorageInventoryDetectionAsync()
    {
        var profile = _currentSystemProfile;
        if (!_isStorageInventoryFresh ||
            profile is null ||
            !_tweaks.Any(tweak =>
                IsStorageInventoryDetection(tweak) &&
                _cardsById.TryGetValue(tweak.Metadata.Id, out var card) &&
                !card.IsDetectionFresh))
        {
            return;
        }

        // A zero timeout makes this a try-acquire: if a pass already holds the gate, this call
        // returns at once instead of queuing.
        if (!await _storageInventoryDetectionGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // The pass uses throwaway diagnostics and no cancellation, and it suppresses progress,
            // so ScanStatus is left alone.
            await DetectTweakStatesAsync(
                profile,
                new StartupScanDiagnostics(),
                CancellationToken.None,
                tweak =>
                    IsStorageInventoryDetection(tweak) &&
                    _cardsById.TryGetValue(tweak.Metadata.Id, out var card) &&
                    !card.IsDetectionFresh,
                "Refreshing storage-dependent states",
                maxParallelism: 1,
                shouldPublishProgress: () => false);
        }
        catch (Exception)
        {
            // Leave storage-dependent rows as they are when detection fails.
        }
        finally
        {
            // The release happens only on the path where the gate was acquired, so the count stays
            // balanced.
            _storageInventoryDetectionGate.Release();
        }
    }

    /// <summary>
    /// Times how long this call waits on an already-started task, not the task's full lifetime. The
    /// stage is recorded even if the task faults, and the exception still propagates.
    /// </summary>
    private static async Task TrackStartupStageAsync(
        string stage,
        Task task,
        StartupScanDiagnostics diagnostics)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await task;
        }
        finally
        {
            stopwatch.Stop();
            diagnostics.Record(stage, stopwatch.ElapsedMilliseconds);
        }
    }
}
