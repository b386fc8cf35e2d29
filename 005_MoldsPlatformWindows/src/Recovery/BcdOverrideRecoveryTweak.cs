/*
 * Reads the exact BCD elements an operator selected and reports them, while every mutating step
 * refuses to run. The constructor copies and validates the requested element names, then binds one
 * capture delegate: the store's CaptureAsync, or a delegate injected through the internal
 * constructor. Detection captures a snapshot, checks that it stays within the requested scope, and
 * always returns a blocked detection that lists the values read. Rollback validates the saved
 * backup, captures twice, and compares each capture with the saved values. Backup capture throws,
 * and apply and verify only return blocked results.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// Exact, operator-selected BCD observation only. Removal is unavailable until
/// entry identity, complete acquisition, clean-value equivalents, ownership,
/// verification and recovery behavior are qualified together.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class BcdOverrideRecoveryTweak : ITweak
{
    private readonly IReadOnlyList<string> _elementNames;
    private readonly WindowsBcdOverrideStore _store;
    /// <summary>
    /// Every observation goes through this delegate. The public constructor binds it to the store's
    /// CaptureAsync, and the internal constructor then overwrites it.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, ValueTask<BcdOverrideSnapshot>> _captureAsync;
    public BcdOverrideRecoveryTweak(TweakMetadata metadata, IReadOnlyList<string> elementNames, WindowsBcdOverrideStore? store = null)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        ArgumentNullException.ThrowIfNull(elementNames);
        // The names are copied before validation, so the names that were checked are exactly the
        // names stored, even if the caller's list changes later.
        var requested = elementNames.ToArray(); WindowsBcdOverrideStore.ValidateRequestedElements(requested); _elementNames = Array.AsReadOnly(requested);
        // A null store is replaced by a new default WindowsBcdOverrideStore before its
        // CaptureAsync is bound.
        _store = store ?? new(); _captureAsync = _store.CaptureAsync;
    }
    /// <summary>
    /// Chains to the public constructor with a null store, so names are still validated and a
    /// default store is still built before the delegate is replaced. A null captureAsync throws
    /// only after that chained constructor has run.
    /// </summary>
    internal BcdOverrideRecoveryTweak(TweakMetadata metadata, IReadOnlyList<string> elementNames, Func<IReadOnlyCollection<string>, CancellationToken, ValueTask<BcdOverrideSnapshot>> captureAsync) : this(metadata, elementNames, (WindowsBcdOverrideStore?)null) =>
        _captureAsync = captureAsync ?? throw new ArgumentNullException(nameof(captureAsync));
    public TweakMetadata Metadata { get; }
    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        var snapshot = await _captureAsync(_elementNames, cancellationToken);
        // Scope is checked before any value is formatted into the message, so out-of-scope data is
        // never reported.
        WindowsBcdOverrideStore.ValidateSnapshotScope(_elementNames, snapshot);
        // The result is Blocked in both cases. An empty snapshot gives a message saying absence is
        // unverified rather than claiming the fields are absent; a snapshot such as {b=2, A=1}
        // reads "Selected BCD fields were read: A=1, b=2."
        return TweakDetection.Blocked((snapshot.Values.Count == 0 ? "No selected fields were returned; complete acquisition and original absence are unverified." : $"Selected BCD fields were read: {Format(snapshot.Values)}.") + " Automatic removal remains unavailable until entry identity, complete originals and recovery ownership are qualified.");
    }
    /// <summary>
    /// Because this member is expression-bodied and not async, the exception is thrown at the call
    /// itself rather than stored in a returned ValueTask.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw new InvalidOperationException("A mutable BCD backup cannot be qualified by this reader. Entry identity, complete originals and recovery ownership remain unqualified; historical backups are retained.");
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => ValueTask.FromResult(OperationResult.Blocked("BCD override removal is unavailable: entry identity, complete originals and recovery ownership have not been qualified. No change was attempted."));
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => ValueTask.FromResult(OperationResult.Blocked("There is no qualified BCD removal attempt to verify. Selected read-only observations do not establish a recovered or applied state."));
    [SuppressMessage("Design", "MOLDS001:Exceptional observation failures are normalized into a disposable incomplete result; programming defects propagate.", Justification = "Repeated selected-only BCD observation failures normalize into a non-mutating incomplete result so orchestration can continue safely.")]
    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // This recovery path validates the saved envelope and then observes only
        // the exact selected fields. It never constructs bcdedit, startup repair,
        // dump, repartition, repair or persistent recovery behavior.
        var saved = WindowsBcdOverrideStore.DeserializeValidatedBackup(backup, Metadata.Id, _elementNames);
        // The two failure slots are kept separately so that a failed first read does not skip the
        // second read, and both failures can be named together.
        Exception? initialFailure = null, finalFailure = null;
        BcdOverrideSnapshot? initial = null, final = null;
        // Both captures use CancellationToken.None, so the rollback's cancellation token does not
        // stop either observation.
        try { initial = await _captureAsync(_elementNames, CancellationToken.None); WindowsBcdOverrideStore.ValidateSnapshotScope(_elementNames, initial); }
        catch (Exception exception) when (IsObservationFailure(exception)) { initialFailure = exception; }
        try { final = await _captureAsync(_elementNames, CancellationToken.None); WindowsBcdOverrideStore.ValidateSnapshotScope(_elementNames, final); }
        catch (Exception exception) when (IsObservationFailure(exception)) { finalFailure = exception; }
        if (initialFailure is not null || finalFailure is not null)
        {
            // Lists only the failed reads by exception type name, for example "IOException" or
            // "IOException, TimeoutException".
            var failedObservations = new[] { initialFailure?.GetType().Name, finalFailure?.GetType().Name }.Where(value => value is not null);
            return OperationResult.Fail($"Selected BCD observations were incomplete ({string.Join(", ", failedObservations)}). No recovery write was attempted; historical originals remain retained.");
        }
        // Reaching this line means neither capture threw a listed exception, so both snapshots
        // were assigned.
        bool initialMatches = MatchesSelected(initial!, saved);
        bool finalMatches = MatchesSelected(final!, saved);
        // Matching only chooses the wording; the result is Blocked in both branches.
        return OperationResult.Blocked((initialMatches && finalMatches
            ? "The saved selected representation matches both read-only observations."
            : "The selected representation differs from the saved material or changed between read-only observations.") +
            " No recovery write was attempted. Entry identity, acquisition completeness and ownership remain unqualified; historical originals are retained.");
    }

    /// <summary>
    /// Requires equal counts and every current key to be found in saved, using saved's own key
    /// comparer, with values compared ignoring case. {a=On} matches {a=on}; {a=On} fails against
    /// {a=On, b=Off} on count alone.
    /// </summary>
    private static bool MatchesSelected(BcdOverrideSnapshot current, BcdOverrideSnapshot saved) =>
        current.Values.Count == saved.Values.Count && current.Values.All(pair => saved.Values.TryGetValue(pair.Key, out var expected) && string.Equals(pair.Value, expected, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only these exception types are treated as observation failures. Any other type propagates
    /// out of RollbackAsync. ArgumentException also catches its subclasses, such as
    /// ArgumentNullException.
    /// </summary>
    private static bool IsObservationFailure(Exception exception) => exception is InvalidDataException or IOException or UnauthorizedAccessException or SecurityException or InvalidOperationException or NotSupportedException or JsonException or Win32Exception or OperationCanceledException or ArgumentException or TimeoutException;
    /// <summary>
    /// Keys are sorted ignoring case, so the message does not depend on dictionary order.
    /// </summary>
    private static string Format(IReadOnlyDictionary<string, string> settings) => string.Join(", ", settings.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => $"{pair.Key}={pair.Value}"));
}
