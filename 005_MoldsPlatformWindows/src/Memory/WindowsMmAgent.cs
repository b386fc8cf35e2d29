/*
 * Runs MMAgent provider commands one at a time and ties each result to a hashed observation of the
 * native provider, taken before and after the command. An Identity call yields a context that is
 * remembered. The next non-Identity call must present the outer, binding-hashed form of that
 * context, which is swapped for the inner form before dispatch. Every run consumes the remembered
 * context, so each non-Identity call needs a fresh successful Identity call before it. Failures
 * from the command, the after-observation and lease disposal are collected. Apart from
 * cancellation, they surface wrapped in InvalidDataException.
 */
using System.Text.Json;
using Molds.Core.Execution;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Memory;

internal sealed class WindowsMMAgentProviderInvocation
{
    private readonly Func<CancellationToken, IMMAgentNativeProviderLease> open;
    private readonly Func<MMAgentChannelRequest, string, CancellationToken, ValueTask<WindowsCommandResult>> run;
    /// <summary>
    /// Admits one RunAsync at a time, so reading and replacing previous never interleave between
    /// calls.
    /// </summary>
    private readonly SemaphoreSlim lane = new(1, 1);
    /// <summary>
    /// Holds the inner and outer identity from the last successful Identity call and is null
    /// otherwise.
    /// </summary>
    private Previous? previous;
    internal WindowsMMAgentProviderInvocation(Func<CancellationToken, IMMAgentNativeProviderLease> open, Func<MMAgentChannelRequest, string, CancellationToken, ValueTask<WindowsCommandResult>> run)
    { ArgumentNullException.ThrowIfNull(open); ArgumentNullException.ThrowIfNull(run); this.open = open; this.run = run; }

    internal async ValueTask<WindowsCommandResult> RunAsync(MMAgentChannelRequest request, string script, CancellationToken token)
    {
        // A rejected request or a cancelled wait also drops the remembered context. The lane is
        // not held here, hence the interlocked write.
        try { WindowsMMAgentCommandChannel.ValidateRequest(request); await lane.WaitAsync(token); }
        catch { Interlocked.Exchange(ref previous, null); throw; }
        try
        {
            // The context is taken out before anything can fail, so every failing path leaves
            // previous null.
            var expected = previous; previous = null; token.ThrowIfCancellationRequested();
            IMMAgentNativeProviderLease? lease = null; Previous? acquired = null; WindowsCommandResult? completed = null;
            var failures = new List<Exception>();
            try
            {
                lease = open(token) ?? throw new InvalidDataException("MMAgent provider read lease is unavailable.");
                var before = lease.Observe(token); before.Validate();
                MMAgentChannelRequest invocation;
                if (request.Operation == MMAgentChannelOperation.Identity) invocation = request;
                else
                {
                    // The caller's Expected must equal the stored outer identity. Rebinding the
                    // stored inner identity with the current binding hash must also give that
                    // value, so a binding hash that changed since the Identity call fails here.
                    if (expected is null || request.Expected != expected.Outer || Bind(expected.Inner, before.BindingSha256) != request.Expected)
                        throw new InvalidDataException("MMAgent native provider changed before dispatch.");
                    // The command sees the inner identity, without the binding hash mixed in.
                    invocation = request with { Expected = expected.Inner };
                }
                (MMAgentResourceIdentity Context, bool? Committed)? decoded = null;
                try
                {
                    var result = await run(invocation, WindowsMMAgentCommandChannel.BuildScript(invocation), token);
                    var failed = false; if (result is not null)
                    {
                        var stderr = !string.IsNullOrWhiteSpace(result.StandardError);
                        // A nonzero exit code or any non-blank standard error counts as failure,
                        // and decoding is then skipped.
                        failed = result.ExitCode != 0 || stderr;
                        if (failed) failures.Add(new MMAgentProviderCommandException(result.ExitCode, stderr));
                    }
                    token.ThrowIfCancellationRequested();
                    if (!failed) decoded = WindowsMMAgentCommandChannel.DecodeInvocation(invocation, result);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { failures.Add(ex); }
                // Uses CancellationToken.None so the after-observation still runs once
                // cancellation is requested. Any difference from the before snapshot invalidates
                // the result.
                try { var after = lease.Observe(CancellationToken.None); after.Validate(); if (before != after) throw new InvalidDataException("MMAgent provider context changed during the invocation."); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { failures.Add(ex); }
                if (failures.Count == 0)
                {
                    if (decoded is null) throw new InvalidDataException("MMAgent provider invocation did not complete cleanly.");
                    token.ThrowIfCancellationRequested();
                    // The outer key is the decoded context with its provider hash rebound to the
                    // binding hash seen before the command.
                    var key = Bind(decoded.Value.Context, before.BindingSha256);
                    if (request.Expected is not null && key != request.Expected) throw new InvalidDataException("MMAgent provider invocation belongs to another acquired context.");
                    // Only Identity stores a pair. For other operations acquired stays null, so
                    // previous is cleared even on success.
                    if (request.Operation == MMAgentChannelOperation.Identity) acquired = new(decoded.Value.Context, key);
                    // Expected and Actual both carry the key, because the check above already
                    // required a given Expected to match it.
                    completed = new(0, JsonSerializer.Serialize(new
                    {
                        Version = 1, RequestId = request.RequestId.ToString("N"), Operation = request.Operation.ToString(),
                        Capability = "PageCombining", Expected = key, Actual = key, decoded.Value.Committed
                    }), "");
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { failures.Add(ex); }
            finally { if (lease is not null) try { lease.Dispose(); } catch (Exception ex) when (ex is not OutOfMemoryException) { failures.Add(ex); } }
            // A single failure is rethrown with its original stack, so a lone cancellation reaches
            // the OperationCanceledException handler unwrapped.
            if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
            if (failures.Count > 1) throw new AggregateException("MMAgent operation, endpoint observation or cleanup failed.", failures);
            token.ThrowIfCancellationRequested();
            var finished = completed
                ?? throw new InvalidDataException("MMAgent provider invocation did not produce a complete receipt.");
            previous = acquired;
            return finished;
        }
        catch (OperationCanceledException) { previous = null; throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { previous = null; throw new InvalidDataException("MMAgent provider binding was unavailable; no context was inferred.", ex); }
        finally { lane.Release(); }
    }

    /// <summary>
    /// Folds the native binding hash into the provider hash, so one inner identity gives a
    /// different outer key for each binding hash.
    /// </summary>
    private static MMAgentResourceIdentity Bind(MMAgentResourceIdentity inner, string native)
        => inner with { ProviderSha256 = BoundResourceMutationEvidence.Hash("MMAgent.InvocationProvider/1:" + inner.ProviderSha256 + ":" + native) };
    private sealed record Previous(MMAgentResourceIdentity Inner, MMAgentResourceIdentity Outer);
}
internal sealed record MMAgentNativeProviderSnapshot(string BindingSha256, string RuntimeSha256)
{
    internal void Validate()
    {
        // Each hash must be exactly 64 characters of digits or uppercase A to F. Lowercase, other
        // lengths and null all fail.
        foreach (var value in new[] { BindingSha256, RuntimeSha256 })
            if (value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F')) continue;
            else throw new InvalidDataException("MMAgent native provider observation is incomplete.");
    }
}
