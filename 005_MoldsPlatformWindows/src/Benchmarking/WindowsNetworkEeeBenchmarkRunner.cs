using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Application.Experiments.Network;
using Molds.Core.Benchmarking;
using Molds.Core.Contracts;
using Molds.Core.Diagnostics;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Storage;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Diagnostics;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Benchmarking;

/// <summary>
/// Limits the runner to Windows 10 build 19041 or later, so platform analyzers flag calls from
/// other targets.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsNetworkEeeBenchmarkRunner : INetworkEeeBenchmarkRunner
{
    /// <summary>
    /// Shared identifier used for the catalog lookup, the transaction properties, every journal
    /// record and the finalization document.
    /// </summary>
    private const string ExperimentId = "experiment.network-eee";
    /// <summary>
    /// The recommendation label compares RecommendedVariantId with CandidateVariantId ordinally, so
    /// any other returned id is reported as keeping EEE enabled.
    /// </summary>
    private const string BaselineVariantId = "eee-enabled";
    private const string CandidateVariantId = "eee-disabled";
    /// <summary>
    /// Used for both sampling loops, so each variant contributes exactly five sets of four
    /// observations to the session.
    /// </summary>
    private const int SampleCountPerVariant = 5;
    /// <summary>
    /// Progress goes from 0 at preflight, through 1–5 for baseline samples, 6 for the apply step,
    /// 7–11 for candidate samples and 12–15 for restore, verify, analyze and persist, so 15 is the
    /// highest value reported against this total of 16.
    /// </summary>
    private const int TotalProgressUnits = 16;
    /// <summary>
    /// One cap that applies when reading a marker, when observing it and when serializing a new
    /// one, so a marker that can be written can always be observed as Present.
    /// </summary>
    private const int MaximumRecoveryMarkerBytes = 4096;
    /// <summary>
    /// Three-way outcome of looking at a marker path. Callers treat anything other than Absent as
    /// an obligation, so a read failure blocks work just as an existing file does.
    /// </summary>
    internal enum RecoveryMarkerState
    {
        /// <summary>
        /// Produced only when the file or its directory is reported not found.
        /// </summary>
        Absent,
        /// <summary>
        /// The file was read in full and its size is within MaximumRecoveryMarkerBytes.
        /// </summary>
        Present,
        /// <summary>
        /// Any other listed I/O, access, security, argument or platform error. Only the exception
        /// type name and HResult are kept.
        /// </summary>
        Unknown
    }
    /// <summary>
    /// Immutable snapshot of one observation. The bytes are copied on the way in and on every read,
    /// so comparing or changing them cannot alter the stored copy.
    /// </summary>
    internal sealed class RecoveryMarkerObservation
    {
        private readonly byte[]? _bytes;
        internal RecoveryMarkerObservation(RecoveryMarkerState state, byte[]? bytes = null, string? errorType = null, int? nativeHResult = null)
        {
            State = state;
            // Copies the caller's array, so a later change to that array does not change the
            // observation.
            _bytes = bytes is null ? null : bytes.ToArray();
            ErrorType = errorType;
            NativeHResult = nativeHResult;
        }
        public RecoveryMarkerState State { get; }
        public byte[]? Bytes
        {
            // Returns a new copy on every access, and null for Absent and Unknown observations.
            get { var bytes = _bytes; return bytes is null ? null : bytes.ToArray(); }
        }
        public string? ErrorType { get; }
        public int? NativeHResult { get; }
    }
    /// <summary>
    /// Proof held by one RunAsync call that it wrote the marker at Path with these exact bytes.
    /// Update and remove accept it only while it is registered in OwnedRecoveryMarkers, so a
    /// receipt built by hand with the same values is rejected.
    /// </summary>
    internal sealed class OwnedRecoveryMarkerReceipt
    {
        private readonly byte[] _bytes;
        internal OwnedRecoveryMarkerReceipt(string path, Guid sessionId, string sessionPath, byte[] bytes)
        {
            Path = path;
            SessionId = sessionId;
            SessionPath = sessionPath;
            // Copies the bytes so later checks compare against what was confirmed on disk, not
            // against a buffer the caller can still change.
            _bytes = bytes.ToArray();
        }
        public string Path { get; }
        public Guid SessionId { get; }
        public string SessionPath { get; }
        /// <summary>
        /// Each read returns a new copy, so RequireRecoveryMarkerBytes cannot change the receipt's
        /// stored bytes.
        /// </summary>
        public byte[] Bytes => _bytes.ToArray();
    }
    /// <summary>
    /// Web defaults with indentation and enums written as strings. Marker bytes are compared
    /// exactly, so changing these options changes the bytes written and can make an existing
    /// receipt stop matching its file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Keyed by reference identity, and an entry goes away when its receipt is collected. Update
    /// removes the old receipt and registers the new one, so only the latest receipt for a marker
    /// can act on it.
    /// </summary>
    private static readonly ConditionalWeakTable<OwnedRecoveryMarkerReceipt, object> OwnedRecoveryMarkers = new();
    /// <summary>
    /// JSON body of the marker file. RequireOwnedRecoveryMarker accepts only SchemaVersion 1 with a
    /// SessionId and SessionPath that match the receipt.
    /// </summary>
    private sealed record NetworkEeeRecoveryMarker
    {
        public required int SchemaVersion { get; init; }
        public required Guid SessionId { get; init; }
        /// <summary>
        /// Stays null from Reserve until the first Update. After that, Update refuses any different
        /// non-empty id.
        /// </summary>
        public Guid? CandidateTransactionId { get; init; }
        public required string SessionPath { get; init; }
        /// <summary>
        /// Set to MutationPending by Reserve, CandidateActive or RollbackIncomplete by Update, and
        /// ClosePending in the ".closing" companion written by Remove.
        /// </summary>
        public required string Phase { get; init; }
        public required DateTimeOffset CreatedAtUtc { get; init; }
        public required string RequiredAction { get; init; }
    }

    /// <summary>
    /// Final report written to the user root after a successful, verified restore. It ties the
    /// recommendation to the session file hash and the candidate transaction.
    /// </summary>
    private sealed record NetworkEeeDesktopFinalizationDocument
    {
        public required Guid SessionId { get; init; }
        public required string ExperimentId { get; init; }
        public required DateTimeOffset FinalizedAtUtc { get; init; }
        /// <summary>
        /// Lower-case hex SHA-256 of the session file bytes as they are on disk when the report is
        /// built.
        /// </summary>
        public required string SessionSha256 { get; init; }
        public required Guid CandidateTransactionId { get; init; }
        public required BenchmarkRecommendationReport Recommendation { get; init; }
        public required bool BaselineRestored { get; init; }
        public required string BaselineStateAssessment { get; init; }
        /// <summary>
        /// Evidence keys are filled from the restore audit in SaveFinalizationAsync. The ordinal
        /// empty default applies only if an initializer leaves them out.
        /// </summary>
        public IReadOnlyDictionary<string, string> BaselineEvidence { get; init; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// SaveFinalizationAsync sets this and the next flag to true every time, because it is
        /// called only after the candidate was applied and the audit confirmed the baseline.
        /// </summary>
        public required bool TemporaryWindowsConfigurationChangeMade { get; init; }
        public required bool OriginalStateRestoredBeforeRecommendation { get; init; }
    }

    /// <summary>
    /// Holds benchmark session files and final reports.
    /// </summary>
    private readonly string _userRoot;
    /// <summary>
    /// Holds backups, transaction reports, the recovery marker and the execution journal.
    /// </summary>
    private readonly string _machineRoot;
    /// <summary>
    /// Non-null when the tweak's metadata does not report Simple reversibility. That check runs
    /// once in the constructor.
    /// </summary>
    private readonly string? _recoveryUnavailableReason;

    /// <summary>
    /// Null arguments fall back to a subfolder of LocalApplicationData for user data and of
    /// CommonApplicationData for machine data. The marker helpers require fully qualified paths, so
    /// a relative machineRoot makes HasPendingRecovery and RunAsync throw ArgumentException.
    /// </summary>
    public WindowsNetworkEeeBenchmarkRunner(string? userRoot = null, string? machineRoot = null)
    {
        _userRoot = userRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MoldsTweaksSuite");
        _machineRoot = machineRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MoldsTweaksSuite");
        // Builds throwaway metadata just to read its Reversibility. Any value other than Simple
        // makes the runner report unavailable for the lifetime of this instance.
        _recoveryUnavailableReason = NetworkEeeExperimentTweak.CreateMetadata(false).Reversibility == Reversibility.Simple
            ? null
            : "Network power-saving tests are unavailable until exact adapter recovery and measurement attribution are validated.";
    }

    /// <summary>
    /// The constructor's reason comes first. Otherwise the collector's adapter attribution error is
    /// re-read on every access, so availability can change between calls.
    /// </summary>
    public string? UnavailableReason => _recoveryUnavailableReason ?? WindowsNetworkBenchmarkCollector.GetAdapterAttributionError();

    /// <summary>
    /// Observes only the EEE-owned recovery marker. The marker is exclusive
    /// safety evidence and must never be interpreted as compatibility with
    /// another network hardware tweak's recovery data.
    /// </summary>
    public bool HasPendingRecovery => HasRecoveryMarkerObligation(Path.Combine(_machineRoot, "Recovery", "network-eee-active.json"));

    /// <summary>
    /// Sequence: recovery and availability checks, preflight, baseline sampling, marker
    /// reservation, candidate apply, candidate sampling, restore, audit, marker removal,
    /// recommendation and finalization. Each return goes through Finish. Every exception, including
    /// cancellation, is turned into a result, and a restore is attempted when the candidate may
    /// still be active.
    /// </summary>
    public async ValueTask<NetworkEeeBenchmarkResult> RunAsync(IProgress<NetworkEeeBenchmarkProgress> progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var sessionId = Guid.NewGuid();
        // True only once the transaction engine has reported Succeeded for the candidate.
        var candidateApplied = false;
        // Starts true because nothing has changed yet. It goes false while the candidate may be
        // active and true again only after the baseline audit passes or a recovery restore
        // succeeds.
        var originalRestored = true;
        // Set only after ReserveOwnedRecoveryMarkerAsync returns. The catch blocks use it to tell
        // whether the apply step may have started.
        var markerReserved = false;
        TransactionReport? candidateReport = null;
        BenchmarkSessionDocument? session = null;
        string? sessionPath = null;
        string? reportPath = null;
        var tweak = new NetworkEeeExperimentTweak(false);
        FileBackupStore? backupStore = null;
        FileTransactionReportStore? reportStore = null;
        JsonLinesExecutionJournal? journal = null;
        // Same path as HasPendingRecovery, so a marker left by this run blocks the next one.
        var recoveryMarkerPath = Path.Combine(_machineRoot, "Recovery", "network-eee-active.json");
        // Non-null while this run owns a marker that has not been removed. Update replaces it with
        // the receipt for the new bytes.
        OwnedRecoveryMarkerReceipt? markerReceipt = null;
        // Exception type name from a failed marker removal. It is added to the result summary by
        // ReviewRecoveryMetadata.
        string? markerCompletionError = null;

        // Builds and validates the result, then escalates it when this run still holds a receipt
        // or when the marker or its ".closing" companion is present or unreadable on disk. For
        // example, a successful comparison whose marker removal failed comes back as
        // RecoveryRequired with the removal error added to the summary.
        NetworkEeeBenchmarkResult Finish(
            Guid id,
            NetworkEeeBenchmarkRunStatus status,
            string stageLabel,
            string summary,
            string recommendationLabel,
            string? recommendedVariantId,
            bool restored,
            bool temporaryChangeMade,
            string? resultSessionPath,
            string? resultReportPath,
            Guid? transactionId,
            IReadOnlyList<NetworkEeeMetricResult> metrics)
            => ReviewRecoveryMetadata(
                Result(id, status, stageLabel, summary, recommendationLabel, recommendedVariantId, restored, temporaryChangeMade, resultSessionPath, resultReportPath, transactionId, metrics),
                markerReceipt is not null || HasRecoveryMarkerObligation(recoveryMarkerPath),
                markerCompletionError);

        // Removes the owned marker if there is one. A failure is recorded rather than thrown, and
        // the receipt is kept, so Finish reports the run as still carrying a marker obligation.
        // journal is non-null whenever markerReceipt is set, because the journal is created before
        // reservation.
        async ValueTask CompleteRecoveryMarkerAsync()
        {
            if (markerReceipt is null)
                return;
            try
            {
                await RemoveOwnedRecoveryMarkerAsync(markerReceipt, journal!);
                // Cleared only after a full removal, so a partial removal still counts as pending.
                markerReceipt = null;
            }
            catch (Exception ex)
            {
                markerCompletionError = ex.GetType().Name;
            }
        }

        try
        {
            // An Unknown observation counts the same as a present marker. This run did not create
            // that marker, so it reports the original state as not restored and changes nothing.
            if (HasRecoveryMarkerObligation(recoveryMarkerPath))
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.RecoveryRequired, "Recovery required", "An EEE recovery record is present or could not be read. Its adapter state has not been acquired by this operation; further execution requires review.", "Resolve recovery", BaselineVariantId, false, false, null, null, null, Array.Empty<NetworkEeeMetricResult>());
            // These two exits and the attribution check below happen before any storage or adapter
            // work. They report the original state as restored and no temporary change made.
            if (tweak.Metadata.Reversibility != Reversibility.Simple || UnavailableReason is not null)
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.Blocked, "Experiment unavailable", UnavailableReason ?? "Exact adapter recovery is not qualified.", "Keep current EEE state", BaselineVariantId, true, false, null, null, null, Array.Empty<NetworkEeeMetricResult>());
            var attributionError = WindowsNetworkBenchmarkCollector.GetAdapterAttributionError();
            if (attributionError is not null)
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.Blocked, "Measurement attribution unverified", attributionError, "Keep current EEE state", BaselineVariantId, true, false, null, null, null, Array.Empty<NetworkEeeMetricResult>());

            // Progress 0 with no mutation active and no Windows change made.
            Report(progress, NetworkEeeBenchmarkStage.Preflight, "Checking benchmark safety", "Validating Administrator permission, AC power, adapter identity, default gateway, EEE baseline, and recovery storage.", 0, false, false);
            var profile = await new WindowsSystemDetector().DetectAsync(cancellationToken);
            var readiness = await new WindowsNetworkEeeReadinessAuditor().AuditAsync(cancellationToken);
            var target = WindowsNetworkBenchmarkCollector.ResolveDefaultGateway(readiness.AdapterName, readiness.InterfaceDescription);
            // Returns the first failing condition in a fixed order: elevation, readiness, baseline
            // value, adapter identity, gateway.
            var preflightError = ValidatePreflight(profile, readiness, target);
            if (preflightError is not null)
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.Blocked, "Benchmark blocked", preflightError, "Keep current EEE state", BaselineVariantId, true, false, null, null, null, Array.Empty<NetworkEeeMetricResult>());

            // Creates all five directories before the stores and the journal are built on top of
            // them.
            EnsureStorageReady();
            backupStore = new FileBackupStore(Path.Combine(_machineRoot, "Backups"));
            reportStore = new FileTransactionReportStore(Path.Combine(_machineRoot, "Transactions"));
            journal = new JsonLinesExecutionJournal(Path.Combine(_machineRoot, "journal.jsonl"));
            // A missing definition throws into the general catch before any marker exists, so the
            // result is Blocked with the original state reported as restored.
            var definition = new BenchmarkExperimentCatalog().Find(ExperimentId)
                ?? throw new InvalidOperationException("The trusted EEE benchmark definition is unavailable.");
            session = CreateSession(sessionId, definition, readiness.AdapterName, readiness.InterfaceDescription, target);
            // The "N" format gives 32 hex digits without hyphens, so each session gets its own
            // file name.
            sessionPath = Path.Combine(_userRoot, "BenchmarkSessions", $"network-eee-{sessionId:N}.json");
            // The session is written before sampling and rewritten after every sample, so the file
            // on disk holds the observations collected up to the last completed sample.
            await SaveJsonAtomicAsync(sessionPath, session, cancellationToken);

            // Baseline sampling honours the caller's token. Cancelling here reaches the
            // cancellation catch with nothing reserved or applied.
            for (var index = 0; index < SampleCountPerVariant; index++)
            {
                Report(progress, NetworkEeeBenchmarkStage.BaselineSampling, "Measuring EEE enabled", $"Collecting baseline sample {index + 1} of {SampleCountPerVariant} on {readiness.AdapterName} through gateway {target}.", 1 + index, false, false);
                var sample = await CollectBoundSampleAsync(target, readiness.AdapterName, readiness.InterfaceDescription, cancellationToken);
                session = AddSample(session, BaselineVariantId, sample);
                await SaveJsonAtomicAsync(sessionPath, session, cancellationToken);
            }

            Report(progress, NetworkEeeBenchmarkStage.ApplyCandidate, "Creating backup and disabling EEE temporarily", "Persisting an exact-state backup before applying *EEE=0 to the session-bound adapter.", 6, false, false);
            // Reserved with CancellationToken.None after the progress report and before any
            // adapter change. If reservation throws, markerReserved stays false and the catch
            // reports Blocked, but Finish still escalates if a marker file was left behind.
            markerReceipt = await ReserveOwnedRecoveryMarkerAsync(recoveryMarkerPath, sessionId, sessionPath, journal, CancellationToken.None);
            markerReserved = true;
            // Applies the single tweak with the caller's token. If this call throws,
            // markerReserved is true and candidateReport is null, so the catch cannot rule out a
            // change and reports RecoveryRequired.
            candidateReport = await new TweakTransactionEngine(backupStore, journal).ExecuteAsync([tweak], profile, CreateExecutionOptions(session, sessionPath), cancellationToken);

            // The engine already restored the original value, so the marker is removed and the
            // result is FailedAndRestored, with a temporary change reported as made.
            if (candidateReport.Status is TransactionStatus.FailedAndRolledBack or TransactionStatus.CancelledAndRolledBack)
            {
                await CompleteRecoveryMarkerAsync();
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.FailedAndRestored, "Original state restored", "The temporary EEE candidate could not be applied and verified, so the transaction engine restored the exact original state.", "Keep EEE enabled", BaselineVariantId, true, true, sessionPath, null, candidateReport.TransactionId, Array.Empty<NetworkEeeMetricResult>());
            }

            // The marker is kept and updated with the transaction id and phase RollbackIncomplete,
            // so later runs stay blocked. Because the receipt is still held, Finish replaces the
            // stage and recommendation labels with the recovery-record ones.
            if (candidateReport.Status == TransactionStatus.RollbackIncomplete)
            {
                originalRestored = false;
                markerReceipt = await UpdateOwnedRecoveryMarkerAsync(markerReceipt!, candidateReport.TransactionId, "RollbackIncomplete", journal, CancellationToken.None);
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.RecoveryRequired, "Recovery required", "The candidate transaction reported an incomplete rollback. Further execution must remain blocked until exact restoration is verified.", "Resolve recovery", BaselineVariantId, false, true, sessionPath, null, candidateReport.TransactionId, Array.Empty<NetworkEeeMetricResult>());
            }

            // Any other status is treated as not started: the marker is removed and the run is
            // Blocked with no temporary change reported.
            if (candidateReport.Status != TransactionStatus.Succeeded)
            {
                await CompleteRecoveryMarkerAsync();
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.Blocked, "Benchmark stopped safely", $"The candidate transaction did not start ({candidateReport.Status}); no benchmark recommendation was produced.", "Keep EEE enabled", BaselineVariantId, true, false, sessionPath, null, candidateReport.TransactionId, Array.Empty<NetworkEeeMetricResult>());
            }

            // Both flags change before the marker update, so an exception from the update or the
            // report save reaches the catch as an applied candidate and triggers a restore.
            candidateApplied = true;
            originalRestored = false;
            // Records the transaction id in the marker before candidate sampling. If this update
            // throws, markerReceipt keeps the earlier receipt.
            markerReceipt = await UpdateOwnedRecoveryMarkerAsync(markerReceipt!, candidateReport.TransactionId, "CandidateActive", journal, CancellationToken.None);
            // Saved with CancellationToken.None so that cancelling cannot drop the transaction
            // report for an active candidate.
            await reportStore.SaveAsync(candidateReport, CancellationToken.None);

            // Sampling still honours the caller's token, but session saves use
            // CancellationToken.None. Cancelling mid-sample therefore reaches the catch, which
            // restores the adapter.
            for (var index = 0; index < SampleCountPerVariant; index++)
            {
                Report(progress, NetworkEeeBenchmarkStage.CandidateSampling, "Measuring EEE disabled", $"Collecting candidate sample {index + 1} of {SampleCountPerVariant}. The temporary *EEE=0 state remains active until mandatory restoration.", 7 + index, true, true);
                var sample = await CollectBoundSampleAsync(target, readiness.AdapterName, readiness.InterfaceDescription, cancellationToken);
                session = AddSample(session, CandidateVariantId, sample);
                await SaveJsonAtomicAsync(sessionPath, session, CancellationToken.None);
            }

            Report(progress, NetworkEeeBenchmarkStage.RestoreOriginal, "Restoring EEE enabled", "Restoring the exact backed-up adapter value. Cancellation is ignored until this recovery attempt finishes.", 12, true, true);
            // On failure the receipt is kept, so Finish turns this RecoveryRequired result into
            // the recovery-record review labels while keeping the summary.
            if (!await RestoreCandidateAsync(tweak, candidateReport, profile, backupStore, journal))
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.RecoveryRequired, "Recovery required", "The exact original EEE value could not be restored and verified automatically. The recovery marker and transaction manifest were preserved.", "Resolve recovery", BaselineVariantId, false, true, sessionPath, null, candidateReport.TransactionId, Array.Empty<NetworkEeeMetricResult>());

            Report(progress, NetworkEeeBenchmarkStage.VerifyRestore, "Verifying original adapter state", "Requiring three stable *EEE=1 observations and confirming the same gateway route remains on the original adapter.", 13, false, true);
            // Independent check of the adapter against the session's recorded adapter, target and
            // baseline value. It ignores cancellation.
            var restoreAudit = await new WindowsNetworkEeeSessionBaselineAuditor().AuditAsync(session, CancellationToken.None);
            if (!restoreAudit.BaselineRestored)
                return Finish(sessionId, NetworkEeeBenchmarkRunStatus.RecoveryRequired, "Recovery verification failed", restoreAudit.Assessment, "Resolve recovery", BaselineVariantId, false, true, sessionPath, null, candidateReport.TransactionId, Array.Empty<NetworkEeeMetricResult>());

            // The marker is removed only after the audit confirms the baseline. A removal failure
            // here still lets the comparison finish, but Finish escalates the result.
            originalRestored = true;
            await CompleteRecoveryMarkerAsync();

            Report(progress, NetworkEeeBenchmarkStage.Analyze, "Comparing measured results", "Evaluating median latency, P95 latency, successive jitter, and packet delivery without accepting any required-metric regression.", 14, false, true);
            // Compares all observations stored in the session, baseline and candidate alike.
            var recommendation = new BenchmarkRecommendationEngine().Recommend(session);
            // Copies each evaluated metric into the result shape, with the outcome enum turned
            // into its name.
            var metrics = recommendation.Evaluation.Metrics.Select(metric => new NetworkEeeMetricResult
            {
                Name = metric.Name,
                Unit = metric.Unit,
                BaselineMedian = metric.BaselineMedian,
                CandidateMedian = metric.CandidateMedian,
                ImprovementPercent = metric.ImprovementPercent,
                Outcome = metric.Outcome.ToString()
            }).ToArray();

            Report(progress, NetworkEeeBenchmarkStage.PersistReport, "Saving benchmark evidence", "Persisting the measured session, recommendation, restoration proof, and candidate transaction reference.", 15, false, true);
            // Ignores cancellation. If this throws, the catch sees candidateApplied and
            // originalRestored both true, skips the restore and reports FailedAndRestored.
            reportPath = await SaveFinalizationAsync(session, sessionPath, recommendation, restoreAudit, candidateReport.TransactionId, CancellationToken.None);
            // Only the candidate id produces the disabled label. Any other recommended id keeps
            // EEE enabled.
            var label = recommendation.RecommendedVariantId.Equals(CandidateVariantId, StringComparison.Ordinal) ? "EEE disabled measured better" : "Keep EEE enabled";
            return Finish(sessionId, NetworkEeeBenchmarkRunStatus.Succeeded, label, string.Concat(recommendation.Summary, " The original EEE state was restored and verified before this result was accepted."), label, recommendation.RecommendedVariantId, true, true, sessionPath, reportPath, candidateReport.TransactionId, metrics);
        }
        catch (OperationCanceledException)
        {
            // The marker was reserved but the engine never returned a report, so it is unknown
            // whether the adapter changed. Treating the original as not restored makes the result
            // RecoveryRequired.
            if (candidateReport is null && markerReserved)
                originalRestored = false;
            // A restore is attempted only for a confirmed applied candidate with stores in place.
            // The profile is detected again with CancellationToken.None so cancellation cannot
            // stop the recovery.
            if (candidateReport is not null && candidateApplied && !originalRestored && backupStore is not null && journal is not null)
            {
                var recoveryProfile = await new WindowsSystemDetector().DetectAsync(CancellationToken.None);
                originalRestored = await RestoreCandidateAsync(tweak, candidateReport, recoveryProfile, backupStore, journal);
                // The marker is removed only after a successful restore. Otherwise it stays as
                // evidence for the next run.
                if (originalRestored)
                    await CompleteRecoveryMarkerAsync();
            }
            // Not applied and not changed gives Blocked, for example when cancelled during
            // baseline sampling. Applied and restored gives CancelledAndRestored. Anything left
            // not restored gives RecoveryRequired.
            var status = !candidateApplied && originalRestored
                ? NetworkEeeBenchmarkRunStatus.Blocked
                : originalRestored ? NetworkEeeBenchmarkRunStatus.CancelledAndRestored : NetworkEeeBenchmarkRunStatus.RecoveryRequired;
            return Finish(
                sessionId,
                status,
                originalRestored ? "Benchmark cancelled safely" : "Recovery required",
                originalRestored
                    ? candidateApplied
                        ? "The benchmark was cancelled and the exact original EEE state was restored before the operation ended."
                        : "The benchmark was cancelled before a temporary adapter state was applied."
                    : "The benchmark was cancelled during a temporary state and automatic restoration could not be verified.",
                originalRestored ? "Keep EEE enabled" : "Resolve recovery",
                BaselineVariantId,
                originalRestored,
                candidateApplied,
                sessionPath,
                reportPath,
                candidateReport?.TransactionId,
                Array.Empty<NetworkEeeMetricResult>());
        }
        catch (Exception ex)
        {
            // Same recovery logic as the cancellation catch. The message includes only the
            // exception type name, not its message.
            if (candidateReport is null && markerReserved)
                originalRestored = false;
            if (candidateReport is not null && candidateApplied && !originalRestored && backupStore is not null && journal is not null)
            {
                var recoveryProfile = await new WindowsSystemDetector().DetectAsync(CancellationToken.None);
                originalRestored = await RestoreCandidateAsync(tweak, candidateReport, recoveryProfile, backupStore, journal);
                if (originalRestored)
                    await CompleteRecoveryMarkerAsync();
            }
            // Same mapping as for cancellation, except an applied and restored candidate gives
            // FailedAndRestored.
            var status = !candidateApplied && originalRestored
                ? NetworkEeeBenchmarkRunStatus.Blocked
                : originalRestored ? NetworkEeeBenchmarkRunStatus.FailedAndRestored : NetworkEeeBenchmarkRunStatus.RecoveryRequired;
            return Finish(
                sessionId,
                status,
                originalRestored ? candidateApplied ? "Original state restored" : "Benchmark stopped safely" : "Recovery required",
                originalRestored
                    ? candidateApplied
                        ? string.Concat("The benchmark stopped because of ", ex.GetType().Name, "; the exact original EEE state was restored.")
                        : string.Concat("The benchmark stopped before mutation because of ", ex.GetType().Name, "; no adapter setting was changed.")
                    : string.Concat("The benchmark stopped because of ", ex.GetType().Name, ", and restoration could not be verified."),
                originalRestored ? "Keep EEE enabled" : "Resolve recovery",
                BaselineVariantId,
                originalRestored,
                candidateApplied,
                sessionPath,
                reportPath,
                candidateReport?.TransactionId,
                Array.Empty<NetworkEeeMetricResult>());
        }
        finally
        {
            // Runs after every marker operation, including the removals inside the catch blocks,
            // because those finish before their Finish call returns.
            journal?.Dispose();
        }
    }

    /// <summary>
    /// Returns a reason to block, or null when every check passes. Each message states or implies
    /// that the adapter was left unchanged.
    /// </summary>
    private static string? ValidatePreflight(SystemProfile profile, NetworkEeeReadinessReport readiness, string target)
    {
        if (!profile.IsElevated) return "This measured benchmark requires Administrator permission. No adapter setting was changed.";
        // Both readiness strings must match exactly. Otherwise the auditor's own assessment is
        // passed on as the reason.
        if (readiness.Status != "Succeeded" || readiness.Decision != "ReadyForSessionBoundDryRun") return readiness.Assessment;
        // Accepts only a single registry value equal to "1". Zero, several, or any other value
        // blocks the run.
        if (readiness.RegistryValues.Count != 1 || readiness.RegistryValues[0] != "1") return "The first automatic release only accepts the already-tested *EEE=1 baseline. No adapter setting was changed.";
        if (string.IsNullOrWhiteSpace(readiness.AdapterName) || string.IsNullOrWhiteSpace(readiness.InterfaceDescription)) return "The exact active adapter identity could not be resolved.";
        if (string.IsNullOrWhiteSpace(target)) return "A stable default gateway could not be resolved for the active adapter.";
        return null;
    }

    /// <summary>
    /// CreateDirectory does nothing when a directory already exists, so calling this on every run
    /// is harmless.
    /// </summary>
    private void EnsureStorageReady()
    {
        foreach (var directory in new[] { Path.Combine(_userRoot, "BenchmarkSessions"), Path.Combine(_userRoot, "Reports"), Path.Combine(_machineRoot, "Backups"), Path.Combine(_machineRoot, "Transactions"), Path.Combine(_machineRoot, "Recovery") })
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// The context keys are read by CreateExecutionOptions through the indexer, so removing or
    /// renaming one throws KeyNotFoundException at apply time. originalRegistryValues is fixed at
    /// "1" because ValidatePreflight accepts only that baseline.
    /// </summary>
    private static BenchmarkSessionDocument CreateSession(Guid sessionId, BenchmarkExperimentDefinition definition, string adapterName, string adapterDescription, string target) => new()
    {
        SessionId = sessionId,
        CreatedAtUtc = DateTimeOffset.UtcNow,
        Experiment = definition,
        Context = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["target"] = target,
            ["adapter"] = $"{adapterName} | {adapterDescription}",
            ["adapterName"] = adapterName,
            ["adapterDescription"] = adapterDescription,
            ["workload"] = $"MOLDS automatic EEE comparison to default gateway {target}; five aggregated samples per state, three warmups and twenty measured pings per sample.",
            ["originalRegistryValues"] = "1"
        }
    };

    /// <summary>
    /// Checks adapter attribution before sending anything, collects one sample with the arguments
    /// 3, 20 and 1500, and then requires every summary field that AddSample dereferences.
    /// </summary>
    internal static async ValueTask<WindowsNetworkBenchmarkSample> CollectBoundSampleAsync(string target, string adapterName, string adapterDescription, CancellationToken cancellationToken)
    {
        var unavailable = WindowsNetworkBenchmarkCollector.GetAdapterAttributionError();
        if (unavailable is not null)
            throw new InvalidOperationException(unavailable);
        // The 3 and 20 match the three warmups and twenty measured pings described in the
        // session's workload text.
        var sample = await new WindowsNetworkBenchmarkCollector().CollectAsync(target, 3, 20, 1500, cancellationToken);
        RequireQualifiedSampleAttribution(sample);
        // Median, P95 and jitter must all be non-null, so the null-forgiving reads in AddSample
        // hold for any sample returned from here.
        if (!sample.Summary.IsUsable || sample.Summary.MedianRoundTripTimeMs is null || sample.Summary.P95RoundTripTimeMs is null || sample.Summary.MeanSuccessiveJitterMs is null)
            throw new InvalidOperationException("The gateway did not return enough successful replies for a usable sample.");
        return sample;
    }

    /// <summary>
    /// After the null check it throws InvalidOperationException. The message is the collector's
    /// current attribution error when there is one, and a fixed text otherwise.
    /// </summary>
    internal static void RequireQualifiedSampleAttribution(WindowsNetworkBenchmarkSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        throw new InvalidOperationException(WindowsNetworkBenchmarkCollector.GetAdapterAttributionError() ?? "The measurement transport has no qualified per-sample adapter attribution contract.");
    }

    /// <summary>
    /// Pure transform: returns a new session with four observations added and the context copied,
    /// leaving the input record unchanged.
    /// </summary>
    internal static BenchmarkSessionDocument AddSample(BenchmarkSessionDocument session, string variantId, WindowsNetworkBenchmarkSample sample)
    {
        // Runs the same attribution check as collection, so a sample reaching this method directly
        // is checked too.
        RequireQualifiedSampleAttribution(sample);
        // Metric ids must match what the recommendation engine evaluates. Delivery rate is not
        // nullable, so it needs no null-forgiving read.
        var observations = new[]
        {
            new BenchmarkObservation { VariantId = variantId, MetricId = "median-rtt", Value = sample.Summary.MedianRoundTripTimeMs!.Value },
            new BenchmarkObservation { VariantId = variantId, MetricId = "p95-rtt", Value = sample.Summary.P95RoundTripTimeMs!.Value },
            new BenchmarkObservation { VariantId = variantId, MetricId = "successive-jitter", Value = sample.Summary.MeanSuccessiveJitterMs!.Value },
            new BenchmarkObservation { VariantId = variantId, MetricId = "delivery-rate", Value = sample.Summary.DeliveryRatePercent }
        };
        // Copies the ordinal context and stamps the time in round-trip "O" format. Repeated calls
        // overwrite the same key.
        var context = new Dictionary<string, string>(session.Context, StringComparer.Ordinal)
        {
            ["lastSampleUtc"] = DateTimeOffset.UtcNow.ToString("O")
        };
        // Concat builds a new array, so earlier session instances keep their own observation
        // lists.
        return session with { Observations = session.Observations.Concat(observations).ToArray(), Context = context };
    }

    /// <summary>
    /// Apply mode with advanced consent, tied to this session. The session GUID is written in
    /// hyphenated "D" form, and the adapter, target and workload are copied from the session
    /// context.
    /// </summary>
    private static ExecutionOptions CreateExecutionOptions(BenchmarkSessionDocument session, string sessionPath) => new()
    {
        Mode = ExecutionMode.Apply,
        AdvancedConsent = true,
        BenchmarkSessionId = session.SessionId.ToString("D"),
        Properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["experimentId"] = ExperimentId,
            ["variantId"] = CandidateVariantId,
            ["benchmarkSessionId"] = session.SessionId.ToString("D"),
            ["benchmarkSessionPath"] = sessionPath,
            ["requireElevation"] = bool.TrueString,
            ["sessionAdapter"] = session.Context["adapter"],
            ["sessionAdapterName"] = session.Context["adapterName"],
            ["sessionAdapterDescription"] = session.Context["adapterDescription"],
            ["sessionTarget"] = session.Context["target"],
            ["sessionWorkload"] = session.Context["workload"]
        }
    };

    /// <summary>
    /// Restores from the backup recorded for the single tweak in the report. No tweak entry, or an
    /// entry without a backup, returns false without trying. More than one entry makes
    /// SingleOrDefault throw.
    /// </summary>
    private static async ValueTask<bool> RestoreCandidateAsync(NetworkEeeExperimentTweak tweak, TransactionReport report, SystemProfile profile, FileBackupStore backupStore, JsonLinesExecutionJournal journal)
    {
        var backup = report.Tweaks.SingleOrDefault()?.Backup;
        if (backup is null) return false;
        // Only RestoreStatus.Succeeded counts as restored. Cancellation is ignored so the restore
        // always runs to the end.
        return (await new TweakRestoreEngine(backupStore, journal).RestoreAsync(tweak, profile, backup, CancellationToken.None)).Status == RestoreStatus.Succeeded;
    }

    /// <summary>
    /// Returns the result unchanged when nothing is pending. Otherwise it forces RecoveryRequired
    /// and the recovery-record labels, keeps the other fields, and appends to the summary. For
    /// example "X." becomes "X. Recovery metadata completion remains unresolved. Record completion
    /// error: IOException."
    /// </summary>
    internal static NetworkEeeBenchmarkResult ReviewRecoveryMetadata(NetworkEeeBenchmarkResult result, bool metadataPending, string? completionError = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!metadataPending)
            return result;
        var recovery = result with
        {
            Status = NetworkEeeBenchmarkRunStatus.RecoveryRequired,
            RecoveryMetadataPending = true,
            StageLabel = "Recovery record review required",
            RecommendationLabel = "Resolve recovery record",
            Summary = string.Concat(result.Summary, " Recovery metadata completion remains unresolved.", completionError is null ? "" : $" Record completion error: {completionError}.")
        };
        // Validate runs on the rewritten record as well, so an invalid combination is thrown
        // rather than returned.
        recovery.Validate();
        return recovery;
    }

    /// <summary>
    /// Hashes the session file as it is on disk, so the report binds to the saved bytes rather than
    /// to the in-memory session. Writes network-eee-final-{id}.json under the user Reports folder.
    /// </summary>
    private async ValueTask<string> SaveFinalizationAsync(BenchmarkSessionDocument session, string sessionPath, BenchmarkRecommendationReport recommendation, NetworkEeeSessionBaselineReport restoreAudit, Guid candidateTransactionId, CancellationToken cancellationToken)
    {
        // Reads the path that the last SaveJsonAtomicAsync replaced, so the hash covers the final
        // candidate sample.
        var sessionBytes = await File.ReadAllBytesAsync(sessionPath, cancellationToken);
        var document = new NetworkEeeDesktopFinalizationDocument
        {
            SessionId = session.SessionId,
            ExperimentId = ExperimentId,
            FinalizedAtUtc = DateTimeOffset.UtcNow,
            SessionSha256 = Convert.ToHexString(SHA256.HashData(sessionBytes)).ToLowerInvariant(),
            CandidateTransactionId = candidateTransactionId,
            Recommendation = recommendation,
            BaselineRestored = restoreAudit.BaselineRestored,
            BaselineStateAssessment = restoreAudit.Assessment,
            BaselineEvidence = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["adapterName"] = restoreAudit.AdapterName,
                ["interfaceDescription"] = restoreAudit.InterfaceDescription,
                ["target"] = restoreAudit.Target,
                ["expectedRegistryValues"] = string.Join(",", restoreAudit.ExpectedRegistryValues),
                ["observedRegistryValues"] = string.Join(",", restoreAudit.ObservedRegistryValues),
                ["stableMatchCount"] = restoreAudit.StableMatchCount.ToString(),
                ["routeMatchesAdapter"] = restoreAudit.RouteMatchesAdapter?.ToString() ?? "Unknown"
            },
            TemporaryWindowsConfigurationChangeMade = true,
            OriginalStateRestoredBeforeRecommendation = true
        };
        var path = Path.Combine(_userRoot, "Reports", $"network-eee-final-{session.SessionId:N}.json");
        await SaveJsonAtomicAsync(path, document, cancellationToken);
        return path;
    }

    /// <summary>
    /// Writes to a sibling ".molds.tmp" file, then moves it over the target with overwrite. Because
    /// both files are in the same directory, readers see the old file or the new one, never a
    /// half-written file.
    /// </summary>
    private static async ValueTask SaveJsonAtomicAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName returns null for a root path, which is why a blank directory skips
        // creation.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var temporaryPath = fullPath + ".molds.tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(value, JsonOptions), cancellationToken);
        File.Move(temporaryPath, fullPath, true);
    }

    /// <summary>
    /// Validates the progress value before reporting it, so an invalid value throws inside RunAsync
    /// instead of reaching the caller.
    /// </summary>
    private static void Report(IProgress<NetworkEeeBenchmarkProgress> progress, NetworkEeeBenchmarkStage stage, string title, string message, int completedUnits, bool mutationActive, bool windowsChangeMade)
    {
        var value = new NetworkEeeBenchmarkProgress
        {
            Stage = stage,
            Title = title,
            Message = message,
            CompletedUnits = completedUnits,
            TotalUnits = TotalProgressUnits,
            IsMutationActive = mutationActive,
            WindowsConfigurationChangesMade = windowsChangeMade
        };
        value.Validate();
        progress.Report(value);
    }

    /// <summary>
    /// Builds and validates the base result. RestartRequired is always false because the EEE change
    /// is applied and reverted within the run.
    /// </summary>
    private static NetworkEeeBenchmarkResult Result(
        Guid sessionId,
        NetworkEeeBenchmarkRunStatus status,
        string stageLabel,
        string summary,
        string recommendationLabel,
        string? recommendedVariantId,
        bool originalRestored,
        bool temporaryChangeMade,
        string? sessionPath,
        string? reportPath,
        Guid? transactionId,
        IReadOnlyList<NetworkEeeMetricResult> metrics)
    {
        var result = new NetworkEeeBenchmarkResult
        {
            SessionId = sessionId,
            Status = status,
            StageLabel = stageLabel,
            Summary = summary,
            RecommendationLabel = recommendationLabel,
            RecommendedVariantId = recommendedVariantId,
            OriginalStateRestored = originalRestored,
            TemporaryWindowsChangeMade = temporaryChangeMade,
            RestartRequired = false,
            SessionPath = sessionPath,
            ReportPath = reportPath,
            CandidateTransactionId = transactionId,
            Metrics = metrics
        };
        result.Validate();
        return result;
    }


    /// <summary>
    /// Uses the default file reader, which rejects directories and reparse points and caps the read
    /// at MaximumRecoveryMarkerBytes.
    /// </summary>
    internal static RecoveryMarkerObservation ObserveRecoveryMarker(string path)
        => ObserveRecoveryMarker(path, ReadRecoveryMarkerBytes);

    /// <summary>
    /// The companion path exists only while a removal is in progress. A relative path throws
    /// ArgumentException here rather than being treated as Unknown.
    /// </summary>
    internal static string GetRecoveryMarkerClosePath(string path)
        => RequireRecoveryMarkerPath(path) + ".closing";

    /// <summary>
    /// True when either the marker or its ".closing" companion is Present or Unknown. For example,
    /// a run that stopped between deleting the marker and deleting the companion still blocks the
    /// next run.
    /// </summary>
    internal static bool HasRecoveryMarkerObligation(string path)
        => ObserveRecoveryMarker(path).State != RecoveryMarkerState.Absent
            || ObserveRecoveryMarker(GetRecoveryMarkerClosePath(path)).State != RecoveryMarkerState.Absent;

    /// <summary>
    /// Observes an owned recovery marker through the supplied own-file octet
    /// reader, never enumerating its parent directory. Cancellation is
    /// unconsumed. Absence consumes only a native file/directory not-found
    /// result. Any other observation failure yields Unknown with only the type
    /// and native HRESULT. Every present read has a hard 4096-byte ceiling.
    /// </summary>
    internal static RecoveryMarkerObservation ObserveRecoveryMarker(string path, Func<string, byte[]> ownReader)
    {
        // A null reader is a programming error, so it throws instead of yielding Unknown.
        ArgumentNullException.ThrowIfNull(ownReader);
        try
        {
            // GetFullPath is inside the try, so an invalid path becomes Unknown through the
            // exception filter instead of escaping.
            var bytes = ownReader(Path.GetFullPath(path));
            // A null or oversized result becomes an IOException, which the filter below turns into
            // Unknown, so an oversized marker still counts as an obligation.
            if (bytes is null || bytes.Length > MaximumRecoveryMarkerBytes)
                throw new IOException("The EEE recovery marker exceeds its bounded observation contract.");
            return new RecoveryMarkerObservation(RecoveryMarkerState.Present, bytes);
        }
        catch (FileNotFoundException)
        {
            return new RecoveryMarkerObservation(RecoveryMarkerState.Absent);
        }
        catch (DirectoryNotFoundException)
        {
            return new RecoveryMarkerObservation(RecoveryMarkerState.Absent);
        }
        catch (Exception ex) when (IsRecoveryMarkerObservationError(ex))
        {
            return new RecoveryMarkerObservation(RecoveryMarkerState.Unknown, null, ex.GetType().Name, ex.HResult);
        }
    }

    /// <summary>
    /// Creates a new MutationPending marker only when neither the marker nor its companion exists.
    /// The order is: validate, lock, check absence, journal Pending, check absence again, create
    /// the file, read it back, journal Succeeded, register the receipt.
    /// </summary>
    internal static async ValueTask<OwnedRecoveryMarkerReceipt> ReserveOwnedRecoveryMarkerAsync(
        string path,
        Guid sessionId,
        string sessionPath,
        IExecutionJournal journal,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // Both the marker path and the recorded session path must be fully qualified, so the
        // marker records an absolute session location.
        var fullPath = RequireRecoveryMarkerPath(path);
        var fullSessionPath = RequireRecoveryMarkerPath(sessionPath);
        if (sessionId == Guid.Empty) throw new ArgumentException("An EEE recovery marker requires a nonempty session identity.", nameof(sessionId));
        cancellationToken.ThrowIfCancellationRequested();
        // The lock file sits next to the marker and is held until the method returns, so reserve,
        // update and remove on one marker run one at a time.
        await using var lease = await RecoveryMarkerGate(fullPath).AcquireAsync(cancellationToken);
        RequireRecoveryMarkerAbsent(fullPath);
        RequireRecoveryMarkerAbsent(GetRecoveryMarkerClosePath(fullPath));
        var marker = new NetworkEeeRecoveryMarker
        {
            SchemaVersion = 1,
            SessionId = sessionId,
            SessionPath = fullSessionPath,
            Phase = "MutationPending",
            CreatedAtUtc = DateTimeOffset.UtcNow,
            RequiredAction = "Restore candidate transaction and verify *EEE=1 on the session-bound adapter and route."
        };
        var bytes = SerializeRecoveryMarker(marker);
        // The Pending record is written before the file exists, so the journal shows the attempt
        // even if the write never completes. It is the last step that honours the token.
        await WriteRecoveryMarkerJournalAsync(journal, sessionId, StepOutcome.Pending, "Reserve", fullPath, fullSessionPath, null, bytes, cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireRecoveryMarkerAbsent(fullPath);
            RequireRecoveryMarkerAbsent(GetRecoveryMarkerClosePath(fullPath));
            // CreateNew fails if the file appeared after the absence check, so an existing marker
            // is never overwritten.
            await WriteNewRecoveryMarkerFileAsync(fullPath, bytes);
            // Reads the file back and compares it byte for byte before reporting success.
            RequireRecoveryMarkerBytes(fullPath, bytes);
            await WriteRecoveryMarkerJournalAsync(journal, sessionId, StepOutcome.Succeeded, "Reserve", fullPath, fullSessionPath, null, bytes, CancellationToken.None);
            // Registered only after the Succeeded record, so a receipt exists only for a marker
            // that is confirmed and journaled.
            return RegisterRecoveryMarkerReceipt(fullPath, sessionId, fullSessionPath, bytes);
        }
        catch (Exception ex)
        {
            // Logs the failure and rethrows the original exception. If logging also fails, an
            // AggregateException holding both errors is thrown instead.
            await RecordRecoveryMarkerFailureAsync(journal, sessionId, "Reserve", ex);
            throw;
        }
    }

    /// <summary>
    /// Rewrites the owned marker with a new phase and transaction id through a uniquely named
    /// pending file and an overwrite move, then issues a new receipt for the new bytes.
    /// </summary>
    internal static async ValueTask<OwnedRecoveryMarkerReceipt> UpdateOwnedRecoveryMarkerAsync(
        OwnedRecoveryMarkerReceipt receipt,
        Guid? candidateTransactionId,
        string phase,
        IExecutionJournal journal,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        var owned = RequireOwnedRecoveryMarker(receipt);
        // Only the two phases RunAsync uses are accepted. Closing is handled only by
        // RemoveOwnedRecoveryMarkerAsync.
        if (phase is not ("CandidateActive" or "RollbackIncomplete")) throw new ArgumentException("The EEE recovery marker update phase is not supported.", nameof(phase));
        // An empty id is rejected, and an id already recorded cannot be replaced. Repeating the
        // same id or passing null is allowed.
        if (candidateTransactionId == Guid.Empty || (owned.CandidateTransactionId is Guid expectedCandidate && candidateTransactionId != expectedCandidate))
            throw new ArgumentException("An EEE recovery marker cannot replace its transaction identity.", nameof(candidateTransactionId));
        cancellationToken.ThrowIfCancellationRequested();
        await using var lease = await RecoveryMarkerGate(receipt.Path).AcquireAsync(cancellationToken);
        // Ownership is checked again after the lock, because a concurrent update or removal may
        // have unregistered this receipt while waiting.
        RequireOwnedRecoveryMarker(receipt);
        var expectedBytes = receipt.Bytes;
        // The disk must still hold exactly the receipt's bytes and no closing companion, or the
        // update throws without writing anything.
        RequireRecoveryMarkerBytes(receipt.Path, expectedBytes);
        RequireRecoveryMarkerAbsent(GetRecoveryMarkerClosePath(receipt.Path));
        var updated = owned with { CandidateTransactionId = candidateTransactionId, Phase = phase };
        var replacementBytes = SerializeRecoveryMarker(updated);
        await WriteRecoveryMarkerJournalAsync(journal, receipt.SessionId, StepOutcome.Pending, "Update", receipt.Path, receipt.SessionPath, expectedBytes, replacementBytes, cancellationToken);
        // A random suffix keeps pending files from different attempts apart. On failure the
        // pending file is not deleted, and the journal message asks for it to be preserved.
        var pendingPath = receipt.Path + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireRecoveryMarkerBytes(receipt.Path, expectedBytes);
            RequireRecoveryMarkerAbsent(GetRecoveryMarkerClosePath(receipt.Path));
            await WriteNewRecoveryMarkerFileAsync(pendingPath, replacementBytes);
            // Checked again just before the move, so a change made while the pending file was
            // written is caught before replacement.
            RequireRecoveryMarkerBytes(receipt.Path, expectedBytes);
            RequireRecoveryMarkerAbsent(GetRecoveryMarkerClosePath(receipt.Path));
            File.Move(pendingPath, receipt.Path, true);
            // Confirms the move produced the new bytes. If this fails, the old receipt stays
            // registered but no longer matches the disk, so later calls with it throw.
            RequireRecoveryMarkerBytes(receipt.Path, replacementBytes);
            await WriteRecoveryMarkerJournalAsync(journal, receipt.SessionId, StepOutcome.Succeeded, "Update", receipt.Path, receipt.SessionPath, expectedBytes, replacementBytes, CancellationToken.None);
            var updatedReceipt = RegisterRecoveryMarkerReceipt(receipt.Path, receipt.SessionId, receipt.SessionPath, replacementBytes);
            // The old receipt is removed only after the new one is registered, so at no point is
            // no receipt registered.
            OwnedRecoveryMarkers.Remove(receipt);
            return updatedReceipt;
        }
        catch (Exception ex)
        {
            await RecordRecoveryMarkerFailureAsync(journal, receipt.SessionId, "Update", ex);
            throw;
        }
    }

    /// <summary>
    /// Two-phase removal: write a ClosePending companion, delete the marker, journal success, then
    /// delete the companion. A stop anywhere in between leaves a file that
    /// HasRecoveryMarkerObligation detects. The method never takes a token, so it cannot be
    /// cancelled.
    /// </summary>
    internal static async ValueTask RemoveOwnedRecoveryMarkerAsync(
        OwnedRecoveryMarkerReceipt receipt,
        IExecutionJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        var owned = RequireOwnedRecoveryMarker(receipt);
        await using var lease = await RecoveryMarkerGate(receipt.Path).AcquireAsync(CancellationToken.None);
        RequireOwnedRecoveryMarker(receipt);
        var expectedBytes = receipt.Bytes;
        RequireRecoveryMarkerBytes(receipt.Path, expectedBytes);
        RequireRecoveryMarkerAbsent(GetRecoveryMarkerClosePath(receipt.Path));
        // The companion keeps the session fields and records Base64 SHA-256 digests of the marker
        // path and of its confirmed bytes.
        var closing = owned with { Phase = "ClosePending", RequiredAction = $"Complete EEE recovery metadata closure; marker={RecoveryMarkerDigest(Encoding.UTF8.GetBytes(receipt.Path))}; expected={RecoveryMarkerDigest(expectedBytes)}. Metadata intent only; these digests do not confer mutation or restoration authority." };
        var closingPath = GetRecoveryMarkerClosePath(receipt.Path);
        var closingBytes = SerializeRecoveryMarker(closing);
        // The Pending record has no replacement bytes, which marks this operation as a deletion.
        await WriteRecoveryMarkerJournalAsync(journal, receipt.SessionId, StepOutcome.Pending, "Remove", receipt.Path, receipt.SessionPath, expectedBytes, null, CancellationToken.None);
        try
        {
            RequireRecoveryMarkerBytes(receipt.Path, expectedBytes);
            RequireRecoveryMarkerAbsent(closingPath);
            await WriteNewRecoveryMarkerFileAsync(closingPath, closingBytes);
            RequireRecoveryMarkerBytes(closingPath, closingBytes);
            // Checked again right before deletion, so only the exact confirmed marker is deleted.
            RequireRecoveryMarkerBytes(receipt.Path, expectedBytes);
            File.Delete(receipt.Path);
            RequireRecoveryMarkerAbsent(receipt.Path);
            // Success is journaled once the main marker is gone. The companion still blocks new
            // runs until it is deleted below.
            await WriteRecoveryMarkerJournalAsync(journal, receipt.SessionId, StepOutcome.Succeeded, "Remove", receipt.Path, receipt.SessionPath, expectedBytes, null, CancellationToken.None);
            RequireRecoveryMarkerBytes(closingPath, closingBytes);
            File.Delete(closingPath);
            RequireRecoveryMarkerAbsent(closingPath);
            // Unregistered last, so any earlier failure leaves the receipt usable for a later
            // attempt.
            OwnedRecoveryMarkers.Remove(receipt);
        }
        catch (Exception ex)
        {
            await RecordRecoveryMarkerFailureAsync(journal, receipt.SessionId, "Remove", ex);
            throw;
        }
    }

    /// <summary>
    /// Rejects null, blank and relative paths with ArgumentException, and returns the normalized
    /// full path.
    /// </summary>
    private static string RequireRecoveryMarkerPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An EEE recovery marker requires a fully qualified path.", nameof(path));
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Returns a new gate object each call. Exclusion comes from the shared lock file path, not
    /// from the object.
    /// </summary>
    private static FileGeneralSafeActionOperationGate RecoveryMarkerGate(string path)
        => new(path + ".molds.lock");

    /// <summary>
    /// Missing files surface as FileNotFoundException or DirectoryNotFoundException from
    /// GetAttributes or open, which the observer maps to Absent.
    /// </summary>
    private static byte[] ReadRecoveryMarkerBytes(string path)
    {
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("The EEE recovery marker is not an ordinary file leaf.");
        // FileShare.Read lets other readers in but blocks writers while the read is in progress.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumRecoveryMarkerBytes)
            throw new IOException("The EEE recovery marker exceeds its bounded observation contract.");
        // The length is already capped at 4096, so the checked cast cannot overflow.
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // Any byte beyond the measured length means the file grew during the read, which is
        // reported as an error rather than returned as truncated data.
        if (stream.ReadByte() != -1)
            throw new IOException("The EEE recovery marker changed during its bounded read.");
        return bytes;
    }

    /// <summary>
    /// ArgumentException also covers its subclasses, such as ArgumentNullException. Any exception
    /// not listed here propagates out of the observer.
    /// </summary>
    private static bool IsRecoveryMarkerObservationError(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException;

    /// <summary>
    /// Unknown also fails, because absence has to be proven, not assumed.
    /// </summary>
    private static void RequireRecoveryMarkerAbsent(string path)
    {
        if (ObserveRecoveryMarker(path).State != RecoveryMarkerState.Absent)
            throw new IOException("The EEE recovery marker is present or its absence could not be established.");
    }

    /// <summary>
    /// Throws unless the file is Present and equal byte for byte to the expected bytes. An
    /// unreadable file fails as a mismatch.
    /// </summary>
    private static void RequireRecoveryMarkerBytes(string path, byte[] expectedBytes)
    {
        var observation = ObserveRecoveryMarker(path);
        if (observation.State != RecoveryMarkerState.Present || observation.Bytes is null || !observation.Bytes.AsSpan().SequenceEqual(expectedBytes))
            throw new IOException("The EEE recovery marker no longer matches this session's confirmed bytes.");
    }

    /// <summary>
    /// The receipt must be registered, its bytes must deserialize, and the schema version, session
    /// id and session path must match the receipt, compared ordinally.
    /// </summary>
    private static NetworkEeeRecoveryMarker RequireOwnedRecoveryMarker(OwnedRecoveryMarkerReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (!OwnedRecoveryMarkers.TryGetValue(receipt, out _)) throw new InvalidOperationException("This EEE recovery marker receipt was not confirmed by the current reservation.");
        var marker = JsonSerializer.Deserialize<NetworkEeeRecoveryMarker>(receipt.Bytes, JsonOptions)
            ?? throw new InvalidOperationException("The confirmed EEE recovery marker metadata is unavailable.");
        if (marker.SchemaVersion != 1 || marker.SessionId != receipt.SessionId || !StringComparer.Ordinal.Equals(marker.SessionPath, receipt.SessionPath))
            throw new InvalidOperationException("The EEE recovery marker receipt has inconsistent session metadata.");
        return marker;
    }

    /// <summary>
    /// The stored value is a placeholder. Only the presence of the key matters.
    /// </summary>
    private static OwnedRecoveryMarkerReceipt RegisterRecoveryMarkerReceipt(string path, Guid sessionId, string sessionPath, byte[] bytes)
    {
        var receipt = new OwnedRecoveryMarkerReceipt(path, sessionId, sessionPath, bytes);
        OwnedRecoveryMarkers.Add(receipt, new object());
        return receipt;
    }

    /// <summary>
    /// The size is checked at write time, so any marker written will later be observed as Present
    /// rather than Unknown.
    /// </summary>
    private static byte[] SerializeRecoveryMarker(NetworkEeeRecoveryMarker marker)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(marker, JsonOptions);
        if (bytes.Length > MaximumRecoveryMarkerBytes)
            throw new InvalidOperationException("The EEE recovery marker exceeds its bounded persistence contract.");
        return bytes;
    }

    /// <summary>
    /// CreateNew with no sharing and write-through. The bytes are written and flushed, then flushed
    /// to disk, all ignoring cancellation once the file is opened.
    /// </summary>
    private static async ValueTask WriteNewRecoveryMarkerFileAsync(string path, byte[] bytes)
    {
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.WriteThrough | FileOptions.Asynchronous
        });
        await stream.WriteAsync(bytes, CancellationToken.None);
        await stream.FlushAsync(CancellationToken.None);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Journal entries store only digests of the marker path, the session path and the expected and
    /// replacement bytes, not the bytes themselves. The entries are filed under StepStage.Backup
    /// with the experiment id.
    /// </summary>
    private static ValueTask WriteRecoveryMarkerJournalAsync(
        IExecutionJournal journal,
        Guid sessionId,
        StepOutcome outcome,
        string operation,
        string path,
        string sessionPath,
        byte[]? expectedBytes,
        byte[]? replacementBytes,
        CancellationToken cancellationToken)
        => journal.WriteAsync(new StepRecord(
            sessionId,
            ExperimentId,
            StepStage.Backup,
            outcome,
            $"EEE recovery metadata {operation}; marker={RecoveryMarkerDigest(Encoding.UTF8.GetBytes(path))}; " +
            $"session={RecoveryMarkerDigest(Encoding.UTF8.GetBytes(sessionPath))}; " +
            $"expected={RecoveryMarkerDigest(expectedBytes)}; replacement={RecoveryMarkerDigest(replacementBytes)}. " +
            "Metadata receipt only; not native mutation or restoration authority.",
            DateTimeOffset.UtcNow), cancellationToken);

    /// <summary>
    /// Base64 of the SHA-256 hash, or the word "absent" when there are no bytes, for example a
    /// reservation's expected bytes or a removal's replacement.
    /// </summary>
    private static string RecoveryMarkerDigest(byte[]? bytes)
        => bytes is null ? "absent" : Convert.ToBase64String(SHA256.HashData(bytes));

    /// <summary>
    /// Writes a Failed record with the exception type and HResult and ignores cancellation. It
    /// returns normally when logged, so the caller rethrows the original error.
    /// </summary>
    private static async ValueTask RecordRecoveryMarkerFailureAsync(IExecutionJournal journal, Guid sessionId, string operation, Exception operationError)
    {
        try
        {
            await journal.WriteAsync(new StepRecord(
                sessionId,
                ExperimentId,
                StepStage.Backup,
                StepOutcome.Failed,
                $"EEE recovery metadata {operation} failed; error={operationError.GetType().Name}; " +
                $"hresult={operationError.HResult}. Preserve the marker and any pending data; do not repeat uncertain operations.",
                DateTimeOffset.UtcNow), CancellationToken.None);
        }
        catch (Exception journalError)
        {
            // Both the original failure and the journal failure are kept as inner exceptions.
            throw new AggregateException("EEE recovery metadata failed and its failure journal was not acknowledged.", operationError, journalError);
        }
    }
}
