/*
 * Wraps one prepared silent import mutation (merge or replace) so that it runs at most once, only
 * on the thread that created it, and decides when the tool-launch and import file leases are
 * released. Create or CreateTestOwned first validates the leases. It then asks the
 * process-lifetime type to prepare the run, and BindPreparedLifetime registers this object as that
 * run's owner. ExecutePrepared runs the mutation and records whether the leases must outlive it.
 * Dispose then either releases the leases, or hands this object to the retention owner, falling
 * back to a static list that this class never removes entries from.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Executes a held NVIDIA mutation once on its owning thread. It owns the exact file leases
/// and keeps them while the launched process tree is not verified as quiescent.
/// </summary>
internal sealed class NvidiaProfileInspectorPreparedMutationExecution : IDisposable
{
    /// <summary>
    /// Guards FailClosedRetainedAuthorities, because Dispose on different instances and threads may
    /// append to it at the same time.
    /// </summary>
    private static readonly object FailClosedRetentionSync = new();
    /// <summary>
    /// Keeps disposed executions reachable when the retention owner did not take them, so their
    /// leases stay held.
    /// </summary>
    private static readonly List<NvidiaProfileInspectorPreparedMutationExecution> FailClosedRetainedAuthorities = [];
    private readonly NvidiaProfileInspectorAutomatedProcessLifetime.PreparedExecution _preparedLifetime;
    private readonly INvidiaProfileInspectorMutationLeaseRetention _retentionOwner;
    /// <summary>
    /// Captured in the constructor; ExecutePrepared and Dispose throw when called from any other
    /// managed thread.
    /// </summary>
    private readonly int _ownerManagedThreadId;
    /// <summary>
    /// Cleared by ReleaseFileAuthorities, so ToolAuthorityLeaseHeld becomes false once the lease
    /// has been released.
    /// </summary>
    private VerifiedNvidiaProfileInspectorLaunch? _toolLaunch;
    private VerifiedNvidiaProfileInspectorImportLease? _importLease;
    /// <summary>
    /// Set only by ExecutePrepared; if it never ran, this stays false and Dispose releases the
    /// leases.
    /// </summary>
    private bool _retainLeasesForUnverifiedLifetime;
    /// <summary>
    /// Both flags move from 0 to 1 through Interlocked calls, which makes execution and disposal
    /// each one-shot.
    /// </summary>
    private int _consumed;
    private int _disposed;

    private NvidiaProfileInspectorPreparedMutationExecution(
        NvidiaProfileInspectorAutomatedCommandKind commandKind,
        string expectedImportSha256,
        long? expectedImportLength,
        VerifiedNvidiaProfileInspectorLaunch toolLaunch,
        VerifiedNvidiaProfileInspectorImportLease importLease,
        NvidiaProfileInspectorAutomatedProcessLifetime.PreparedExecution preparedLifetime,
        INvidiaProfileInspectorMutationLeaseRetention retentionOwner)
    {
        CommandKind = commandKind;
        ExpectedImportSha256 = expectedImportSha256;
        ExpectedImportLength = expectedImportLength;
        _toolLaunch = toolLaunch;
        _importLease = importLease;
        _preparedLifetime = preparedLifetime;
        _retentionOwner = retentionOwner;
        // BindPreparedLifetime builds the object synchronously inside Create, so the owner is the
        // thread that called Create or CreateTestOwned.
        _ownerManagedThreadId = Environment.CurrentManagedThreadId;
    }

    internal NvidiaProfileInspectorAutomatedCommandKind CommandKind { get; }
    internal string ExpectedImportSha256 { get; }
    internal long? ExpectedImportLength { get; }
    internal int OwnerManagedThreadId => _ownerManagedThreadId;
    internal bool ToolAuthorityLeaseHeld => _toolLaunch is not null;
    /// <summary>
    /// Unlike the tool lease, the import lease must also report IsHeld; a present but released
    /// lease reads false.
    /// </summary>
    internal bool ImportAuthorityLeaseHeld => _importLease?.IsHeld == true;
    internal bool JobWasEmptyBeforeCompletionPortAssociation
        => _preparedLifetime.JobWasEmptyBeforeCompletionPortAssociation;
    internal bool CompletionPortAssociatedWhileJobInactive
        => _preparedLifetime.CompletionPortAssociatedWhileJobInactive;
    internal bool KillOnJobCloseEnabled => _preparedLifetime.KillOnJobCloseEnabled;
    internal bool BreakawayAllowed => _preparedLifetime.BreakawayAllowed;
    internal bool ProcessCreated => _preparedLifetime.ProcessCreated;
    internal bool ProcessResumed => _preparedLifetime.ProcessResumed;
    internal bool ProcessMayHaveExecuted => _preparedLifetime.ProcessMayHaveExecuted;

    /// <summary>
    /// Validation runs before PrepareMutation, so rejected inputs never start preparing a process.
    /// </summary>
    internal static NvidiaProfileInspectorPreparedMutationExecution Create(
        NvidiaProfileInspectorAutomatedCommand command,
        string expectedImportSha256,
        long? expectedImportLength,
        VerifiedNvidiaProfileInspectorLaunch toolLaunch,
        VerifiedNvidiaProfileInspectorImportLease importLease,
        INvidiaProfileInspectorMutationLeaseRetention retentionOwner,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(command);
        ValidateAuthorityInputs(
            command.Kind,
            expectedImportSha256,
            expectedImportLength,
            toolLaunch,
            importLease,
            retentionOwner);

        NvidiaProfileInspectorAutomatedProcessLifetime.PreparedExecution preparedLifetime =
            NvidiaProfileInspectorAutomatedProcessLifetime.PrepareMutation(
                toolLaunch,
                importLease,
                command,
                timeout);
        return BindPreparedLifetime(
            command.Kind,
            expectedImportLength,
            toolLaunch,
            importLease,
            retentionOwner,
            preparedLifetime);
    }

    /// <summary>
    /// Uses the same validation and binding as Create, but the lifetime launches the given
    /// executable, arguments and failpoint instead of ones derived from the leases and command.
    /// </summary>
    internal static NvidiaProfileInspectorPreparedMutationExecution CreateTestOwned(
        NvidiaProfileInspectorAutomatedCommandKind commandKind,
        string expectedImportSha256,
        long? expectedImportLength,
        VerifiedNvidiaProfileInspectorLaunch toolLaunch,
        VerifiedNvidiaProfileInspectorImportLease importLease,
        INvidiaProfileInspectorMutationLeaseRetention retentionOwner,
        string executablePath,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        NvidiaProfileInspectorProcessLifetimeTestFailpoint failpoint)
    {
        ValidateAuthorityInputs(
            commandKind,
            expectedImportSha256,
            expectedImportLength,
            toolLaunch,
            importLease,
            retentionOwner);

        NvidiaProfileInspectorAutomatedProcessLifetime.PreparedExecution preparedLifetime =
            NvidiaProfileInspectorAutomatedProcessLifetime.PrepareTestOwnedMutation(
                executablePath,
                arguments,
                commandKind,
                timeout,
                failpoint);
        return BindPreparedLifetime(
            commandKind,
            expectedImportLength,
            toolLaunch,
            importLease,
            retentionOwner,
            preparedLifetime);
    }

    internal NvidiaProfileInspectorProcessLifetimeResult ExecutePrepared()
    {
        // Checks run in order: thread, then disposal, then consumption. A wrong-thread call
        // therefore never consumes the one-shot.
        if (Environment.CurrentManagedThreadId != _ownerManagedThreadId)
        {
            throw new InvalidOperationException(
                "The prepared NVIDIA mutation must execute on its owning managed thread.");
        }

        if (Volatile.Read(in _disposed) != 0)
            throw new ObjectDisposedException(nameof(NvidiaProfileInspectorPreparedMutationExecution));

        // The flag is set before executing, so a run that throws still cannot be retried.
        if (Interlocked.CompareExchange(ref _consumed, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "The prepared NVIDIA mutation authority is one-shot and already consumed.");
        }

        try
        {
            NvidiaProfileInspectorProcessLifetimeResult result =
                _preparedLifetime.ExecutePreparedMutation(this);
            // Leases are retained whenever the result says a follow-up operation is not safe.
            _retainLeasesForUnverifiedLifetime = !result.FollowUpNpiOperationSafe;
            return result;
        }
        catch
        {
            // On an exception, leases are retained only if a process was created and its tree was
            // not verified quiescent; otherwise Dispose releases them.
            _retainLeasesForUnverifiedLifetime = _preparedLifetime.ProcessCreated
                && !_preparedLifetime.ProcessTreeQuiescenceVerified;
            throw;
        }
    }

    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId != _ownerManagedThreadId)
        {
            throw new InvalidOperationException(
                "The prepared NVIDIA mutation must be disposed on its owning managed thread.");
        }

        // A second Dispose returns here, so the retain-or-release step happens only once; the
        // thread check above still applies to it.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // The prepared lifetime is disposed first in both branches, before the leases are retained
        // or released.
        _preparedLifetime.Dispose();
        if (_retainLeasesForUnverifiedLifetime)
        {
            // Keep the exact file handles while the process lifetime is unverified.
            bool retained = false;
            try
            {
                // The owner receives this object itself, which keeps the lease fields alive
                // through it.
                retained = _retentionOwner.TryRetainUnverifiedMutationAuthority(this);
            }
            catch
            {
                // No exception may cross Dispose(); the fail-closed registry takes the authority instead.
            }

            // A false return and a thrown exception both end here, so the leases stay held in
            // either case.
            if (!retained)
            {
                lock (FailClosedRetentionSync)
                    FailClosedRetainedAuthorities.Add(this);
            }

            // Returning here skips ReleaseFileAuthorities; retained leases are freed only by the
            // explicit release method.
            return;
        }

        ReleaseFileAuthorities();
    }

    /// <summary>
    /// Valid only after Dispose chose retention. It releases the leases even though the object may
    /// still be listed with the retention owner or in the static list.
    /// </summary>
    internal void ReleaseRetainedFileAuthoritiesAfterVerifiedQuiescenceForTests()
    {
        if (Volatile.Read(in _disposed) == 0 || !_retainLeasesForUnverifiedLifetime)
        {
            throw new InvalidOperationException(
                "Only a disposed test-owned unverified authority can be explicitly released.");
        }

        ReleaseFileAuthorities();
    }

    private static void ValidateAuthorityInputs(
        NvidiaProfileInspectorAutomatedCommandKind commandKind,
        string expectedImportSha256,
        long? expectedImportLength,
        VerifiedNvidiaProfileInspectorLaunch toolLaunch,
        VerifiedNvidiaProfileInspectorImportLease importLease,
        INvidiaProfileInspectorMutationLeaseRetention retentionOwner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedImportSha256);
        ArgumentNullException.ThrowIfNull(toolLaunch);
        ArgumentNullException.ThrowIfNull(importLease);
        ArgumentNullException.ThrowIfNull(retentionOwner);

        // Only the two silent import kinds pass; any other kind is reported as an authority
        // mismatch rather than an argument error.
        if (commandKind != NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent
            && commandKind != NvidiaProfileInspectorAutomatedCommandKind.ReplaceImportSilent)
        {
            throw new UnauthorizedAccessException(
                "The prepared NVIDIA mutation inputs do not match their exact import authority.");
        }

        // The tool launch must hold exactly four file leases. The hash comparison ignores case, so
        // "AB" matches "ab". A null expected length skips the length check, while 1024 requires an
        // import lease length of exactly 1024.
        if (!toolLaunch.IsHeld || toolLaunch.HeldFileLeaseCount != 4
            || !importLease.IsHeld
            || !importLease.Sha256.Equals(expectedImportSha256, StringComparison.OrdinalIgnoreCase)
            || (expectedImportLength.HasValue
                && importLease.Length != expectedImportLength.Value))
        {
            throw new UnauthorizedAccessException(
                "The prepared NVIDIA mutation inputs do not match their exact import authority.");
        }
    }

    private static NvidiaProfileInspectorPreparedMutationExecution BindPreparedLifetime(
        NvidiaProfileInspectorAutomatedCommandKind commandKind,
        long? expectedImportLength,
        VerifiedNvidiaProfileInspectorLaunch toolLaunch,
        VerifiedNvidiaProfileInspectorImportLease importLease,
        INvidiaProfileInspectorMutationLeaseRetention retentionOwner,
        NvidiaProfileInspectorAutomatedProcessLifetime.PreparedExecution preparedLifetime)
    {
        try
        {
            // The stored hash comes from the lease, which validation has already matched to the
            // caller's hash ignoring case.
            var execution = new NvidiaProfileInspectorPreparedMutationExecution(
                commandKind,
                importLease.Sha256,
                expectedImportLength,
                toolLaunch,
                importLease,
                preparedLifetime,
                retentionOwner);
            preparedLifetime.BindMutationOwner(execution);
            return execution;
        }
        catch
        {
            // If construction or BindMutationOwner fails, only the prepared lifetime is disposed;
            // the leases stay with the caller because no execution took them.
            preparedLifetime.Dispose();
            throw;
        }
    }

    private void ReleaseFileAuthorities()
    {
        // Exchanging each field to null means every lease is disposed at most once, even if
        // release is reached twice; the import lease goes first.
        Interlocked.Exchange(ref _importLease, null)?.Dispose();
        Interlocked.Exchange(ref _toolLaunch, null)?.Dispose();
    }
}
