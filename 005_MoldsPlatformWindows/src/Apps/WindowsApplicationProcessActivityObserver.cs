/*
 * Reports which of a bounded set of process names currently have running processes, and brackets
 * the whole scan with two account-context reads and a stopwatch interval. Each name is queried
 * once. The count of disposable leases that comes back is kept, and every lease is disposed before
 * that count is used. Any dispose failures are folded together with the query failure. The
 * observation is refused if the context read after the scan differs from the one read before, or
 * if the timestamps run backward. The native factory wires the queries to
 * Process.GetProcessesByName and the context to a clock-driven reader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Molds.Core.Contracts;
namespace Molds.Platform.Windows.Apps;

internal sealed class WindowsApplicationProcessActivityObserver : IApplicationProcessActivityObserver
{
    /// <summary>
    /// Upper bound on names per observation; FreezeNames rejects a list longer than this.
    /// </summary>
    internal const int MaximumNames = 64;
    /// <summary>
    /// Upper bound on leases per name; a larger query result is refused rather than partially
    /// counted.
    /// </summary>
    internal const int MaximumProcessesPerName = 4096;
    private readonly Func<CancellationToken, ApplicationIniFileContext> _readContext;
    /// <summary>
    /// Returns disposable leases for one name; the observer takes ownership and disposes every
    /// lease it admits.
    /// </summary>
    private readonly Func<string, IReadOnlyList<IDisposable>> _query;

    internal WindowsApplicationProcessActivityObserver(
        Func<CancellationToken, ApplicationIniFileContext> readContext,
        Func<string, IReadOnlyList<IDisposable>> query)
    {
        _readContext = readContext ?? throw new ArgumentNullException(nameof(readContext));
        _query = query ?? throw new ArgumentNullException(nameof(query));
    }

    /// <summary>
    /// The clock is used only by the context reader; process queries take no time input.
    /// </summary>
    internal static WindowsApplicationProcessActivityObserver Native(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        static IReadOnlyList<IDisposable> QueryNative(string name)
        {
            var processes = Process.GetProcessesByName(name);
            // Within the bound, the whole array goes to QueryAndRelease, which disposes each
            // process.
            if (processes.Length <= MaximumProcessesPerName)
            {
                return processes;
            }
            // The bound violation is listed first so it leads the aggregate, ahead of any dispose
            // failures.
            var failures = new List<Exception>
            {
                new InvalidDataException("The native selected process result exceeds its complete observation bound.")
            };
            // Over the bound the caller never receives the processes, so each one is disposed here
            // before refusing.
            foreach (var process in processes)
            {
                try
                {
                    process.Dispose();
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                    failures.Add(failure);
                }
            }

            throw new IOException(
                "The native selected process result was refused after owned component cleanup.",
                new AggregateException(failures));
        }

        return new WindowsApplicationProcessActivityObserver(
            cancellation => ApplicationNativeReadContextReader.AcquireNative(
                clock,
                cancellation).FileContext,
            QueryNative);
    }

    public ApplicationProcessActivityObservation Observe(
        IReadOnlyList<string> names,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(names);
        token.ThrowIfCancellationRequested();
        // The names are copied and checked once, so the reported scope cannot change while
        // querying.
        var frozenNames = FreezeNames(names);
        var start = Stopwatch.GetTimestamp();
        // The context is read before any query and compared with a second read afterwards.
        var expected = Context(token);
        var running = new List<string>();

        foreach (var name in frozenNames)
        {
            token.ThrowIfCancellationRequested();
            // A name counts as running only when its query returned at least one lease; zero means
            // none matched.
            if (QueryAndRelease(name, token) != 0)
            {
                running.Add(name);
            }
            token.ThrowIfCancellationRequested();
        }

        var after = Context(token);
        token.ThrowIfCancellationRequested();
        var end = Stopwatch.GetTimestamp();
        // The context must be equal across the scan, and the timestamps must form a forward,
        // non-negative interval.
        if (expected != after || start < 0 || end < start)
        {
            throw new InvalidDataException("The selected process observation context or interval changed.");
        }

        // Both lists are read-only wrappers over private arrays, so the caller cannot alter the
        // recorded names or results.
        return new ApplicationProcessActivityObservation(
            expected,
            start,
            end,
            true,
            Array.AsReadOnly(frozenNames),
            Array.AsReadOnly(running.ToArray()));
    }

    private static string[] FreezeNames(IReadOnlyList<string> names)
    {
        var count = names.Count;
        if (count < 0 || count > MaximumNames)
        {
            throw new InvalidDataException("The selected application process scope exceeds its bound.");
        }

        var frozen = new List<string>(count);
        foreach (var name in names)
        {
            // Because Count is checked first, an enumeration that yields more items than Count
            // reported is rejected; with Count 2, a third item throws. Names must not carry an
            // ".exe" suffix, which GetProcessesByName does not expect, nor wildcard or path
            // characters.
            if (frozen.Count == count
                || string.IsNullOrWhiteSpace(name)
                || name.Length > 260
                || name != name.Trim()
                || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || name.Any(character => char.IsControl(character)
                    || character is '*' or '/' or '?' or '\\'))
            {
                throw new InvalidDataException("The selected application process names are incomplete or ambiguous.");
            }

            frozen.Add(name);
        }

        // This catches enumerations that yield fewer items than Count, a Count that changed, and
        // case-insensitive duplicates such as "Notepad" and "notepad".
        if (frozen.Count != count
            || names.Count != count
            || frozen.Distinct(StringComparer.OrdinalIgnoreCase).Count() != frozen.Count)
        {
            throw new InvalidDataException("The selected application process names changed or contain duplicates.");
        }

        return frozen.ToArray();
    }

    private int QueryAndRelease(string name, CancellationToken token)
    {
        IReadOnlyList<IDisposable>? processes = null;
        // Count stays null until the query succeeds, so the final return can tell when it was
        // never acquired.
        int? count = null;
        Exception? failure = null;
        var owned = new List<IDisposable>();
        // Leases are compared by reference, so the same object returned twice is refused instead
        // of being disposed twice.
        var identities = new HashSet<IDisposable>(ReferenceEqualityComparer.Instance);
        var failures = new List<Exception>();
        try
        {
            processes = _query(name)
                ?? throw new InvalidDataException("The selected process query returned no complete result.");
            count = processes.Count;
            if (count is < 0 or > MaximumProcessesPerName)
            {
                throw new InvalidDataException("The selected process query exceeds its complete observation bound.");
            }

            var acquisitionFailures = new List<Exception>();
            // A failing element is recorded rather than ending the loop, so every valid lease is
            // still admitted and later disposed.
            for (var index = 0; index < count.Value; index++)
            {
                try
                {
                    var current = processes[index]
                        ?? throw new InvalidDataException("A selected process lease is missing.");
                    if (!identities.Add(current))
                    {
                        throw new InvalidDataException("A selected process query repeated an owned lease.");
                    }

                    owned.Add(current);
                }
                catch (Exception acquisitionFailure) when (acquisitionFailure is not OutOfMemoryException)
                {
                    acquisitionFailures.Add(acquisitionFailure);
                }
            }

            // Count is read again to detect a result list that changed while its elements were
            // being admitted.
            if (processes.Count != count.Value)
            {
                acquisitionFailures.Add(new InvalidDataException(
                    "The selected process result changed during acquisition."));
            }

            if (acquisitionFailures.Count != 0)
            {
                throw new IOException(
                    "The selected process ownership set is incomplete.",
                    new AggregateException(acquisitionFailures));
            }

            // Cancellation is checked inside the try, so a cancelled query still disposes its
            // leases in the finally block.
            token.ThrowIfCancellationRequested();
        }
        catch (Exception captured) when (captured is not OutOfMemoryException)
        {
            failure = captured;
        }
        finally
        {
            // Release every admitted lease even when acquisition fails.
            foreach (var process in owned)
            {
                try
                {
                    process.Dispose();
                }
                catch (Exception cleanupFailure) when (cleanupFailure is not OutOfMemoryException)
                {
                    failures.Add(cleanupFailure);
                }
            }
        }

        // When any dispose failed, the query failure is put first and both are reported together.
        if (failures.Count != 0)
        {
            if (failure is not null)
            {
                failures.Insert(0, failure);
            }

            throw new IOException(
                "The selected process observation and owned lease cleanup are incomplete.",
                new AggregateException(failures));
        }

        if (failure is not null)
        {
            // Rethrows the original exception with its stack trace intact, after every lease has
            // been released.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Do not interpret a native snapshot that crosses an external deadline.
        token.ThrowIfCancellationRequested();
        // With no failure the count is always set; three leases return 3 after all three are
        // disposed.
        return count ?? throw new InvalidDataException("The selected process count was not acquired.");
    }

    /// <summary>
    /// Both null and contexts that fail ApplicationIniFileBinding.ValidateContext are rejected,
    /// with cancellation checked on each side of the read.
    /// </summary>
    private ApplicationIniFileContext Context(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var context = _readContext(token)
            ?? throw new InvalidDataException("The selected process account context is missing.");
        ApplicationIniFileBinding.ValidateContext(context);
        token.ThrowIfCancellationRequested();
        return context;
    }
}
