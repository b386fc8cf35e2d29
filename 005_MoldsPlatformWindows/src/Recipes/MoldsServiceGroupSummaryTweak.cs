/*
 * Reports how many services in a fixed group are disabled and how many are missing, as a read-only
 * informational row that never changes the system. DetectAsync reads each service's startup state
 * through an injectable reader, which defaults to a 64-bit registry read. It counts Start value 4
 * as disabled. Backup capture throws, and apply, verify and rollback always return Blocked.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Recipes;

internal sealed class MoldsServiceGroupSummaryTweak : ITweak
{
    private readonly IReadOnlyList<string> _serviceNames;
    /// <summary>
    /// Returns whether the service is installed and its Start value, or null when Start is absent
    /// or not an integer.
    /// </summary>
    private readonly Func<string, (bool Found, int? Start)> _read;
    internal MoldsServiceGroupSummaryTweak(TweakMetadata metadata, IReadOnlyList<string> serviceNames, Func<string, (bool Found, int? Start)>? read = null)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        // Only metadata marked ReadOnly and Informational is accepted, which matches the blocked
        // mutation methods.
        if (metadata.Reversibility != Reversibility.ReadOnly || metadata.Decision != ProductDecision.Informational) throw new ArgumentException("A group summary is read-only.", nameof(metadata));
        if (serviceNames == null || serviceNames.Count <= 0) throw new ArgumentException("A group needs services.", nameof(serviceNames));
        _serviceNames = serviceNames; _read = read ?? ReadNative;
    }
    public TweakMetadata Metadata { get; }
    /// <summary>
    /// Summary(2, 5, 1) gives "2 of 5 disabled (1 not installed)", and with zero missing the
    /// parenthesis is omitted.
    /// </summary>
    internal static string Summary(int disabled, int total, int notInstalled) => $"{disabled} of {total} disabled" + (notInstalled > 0 ? $" ({notInstalled} not installed)" : string.Empty);
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Installed services whose Start is not 4, including those with no integer Start, count
        // toward the total but not as disabled.
        try { var states = _serviceNames.Select(_read).ToArray(); return ValueTask.FromResult(TweakDetection.NotApplicable(Summary(states.Count(state => state.Found && state.Start == 4), states.Length, states.Count(state => !state.Found)))); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return ValueTask.FromResult(TweakDetection.NotApplicable($"The service startup summary could not be read ({error.GetType().Name}).")); }
    }
    private static (bool Found, int? Start) ReadNative(string serviceName)
    {
        using var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = basis.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, false);
        // A service key counts as installed only if it exists and has an integer Type value.
        if (key == null || key.GetValue("Type") is not int) return (false, null);
        return (true, key.GetValue("Start") is int start ? start : null);
    }
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw new InvalidOperationException("A service group summary cannot create a mutation backup.");
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => ValueTask.FromResult(OperationResult.Blocked("This row summarizes the startup controls below and does not change services."));
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => ValueTask.FromResult(OperationResult.Blocked("This row does not change services."));
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) => ValueTask.FromResult(OperationResult.Blocked("This row has no saved state."));
}
