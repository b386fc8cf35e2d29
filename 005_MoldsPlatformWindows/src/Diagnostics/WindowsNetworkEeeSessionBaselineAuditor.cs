/*
 * Checks a benchmark session of the network EEE experiment and reports whether its adapter
 * baseline holds. It recovers the adapter name, description and target from the session context,
 * then has NetworkEeeStore capture stable state for that adapter. The baseline counts as restored
 * only if the registry shows exactly "1", the adapter is Up, at least three reads matched and the
 * route stays on the adapter. Every report sets WindowsConfigurationChangesMade to false.
 */
using Molds.Core.Benchmarking;
using Molds.Platform.Windows.Networking;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>通过检查源进程记录的会话上下文恢复原始适配器身份，并只读核验原始 EEE 基线。</summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsNetworkEeeSessionBaselineAuditor
{
    public async ValueTask<NetworkEeeSessionBaselineReport> AuditAsync(
        BenchmarkSessionDocument session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The id check is ordinal and exact, so any other session gets the invalid report before
        // any probe runs.
        if (!session.Experiment.Id.Equals("experiment.network-eee", StringComparison.Ordinal))
        {
            return Invalid("The session is not the trusted EEE experiment.");
        }

        if (!TryReadContext(session, out var adapterName, out var description, out var target))
        {
            return Invalid("The session does not contain the bound adapter name, description, and target.");
        }

        // The observed list must equal this one-element sequence, so ["1","0"] or an empty list
        // fails the SequenceEqual check below.
        var expectedValues = new[] { "1" };
        var state = await new NetworkEeeStore().CaptureStableForAdapterAsync(
            adapterName,
            description,
            expectedValues,
            target,
            cancellationToken).ConfigureAwait(false);
        // The adapter status check ignores case, so "up" passes, while the probe status must be
        // exactly "Succeeded". RouteMatchesAdapter is nullable, so null fails the check just like
        // false. A StableMatchCount of 2 also fails.
        var restored = state.ProbeStatus.Equals("Succeeded", StringComparison.Ordinal)
                       && state.Property is not null
                       && state.Property.AdapterName.Equals(adapterName, StringComparison.Ordinal)
                       && state.Property.InterfaceDescription.Equals(description, StringComparison.Ordinal)
                       && state.Property.RegistryValues.SequenceEqual(expectedValues, StringComparer.Ordinal)
                       && state.Property.AdapterStatus.Equals("Up", StringComparison.OrdinalIgnoreCase)
                       && state.StableMatchCount >= 3
                       && state.RouteMatchesAdapter == true;
        // Status carries the probe status even when restored is false. Observed values become
        // empty when the probe returned no property.
        return new NetworkEeeSessionBaselineReport
        {
            Status = state.ProbeStatus,
            AdapterName = adapterName,
            InterfaceDescription = description,
            Target = target,
            ExpectedRegistryValues = expectedValues,
            ObservedRegistryValues = state.Property?.RegistryValues ?? [],
            StableMatchCount = state.StableMatchCount,
            RouteMatchesAdapter = state.RouteMatchesAdapter,
            BaselineRestored = restored,
            Decision = restored ? "BaselineRestored" : "RestoreRequired",
            Assessment = restored
                ? "The original session-bound adapter remained Up with *EEE=1 for three consecutive reads and the target route stayed on that adapter."
                : "The original EEE baseline is not yet verified on the session-bound adapter and route. Do not close the experiment until exact restoration succeeds.",
            WindowsConfigurationChangesMade = false
        };
    }

    /// <summary>
    /// Target is required; the newer adapterName and adapterDescription keys are tried first, and
    /// the older combined "adapter" key is the fallback.
    /// </summary>
    private static bool TryReadContext(
        BenchmarkSessionDocument session,
        out string adapterName,
        out string description,
        out string target)
    {
        // Each out value starts empty, so a missing key leaves that value empty.
        adapterName = string.Empty;
        description = string.Empty;
        target = string.Empty;
        var context = session.Context;
        if (context is null
            || !context.TryGetValue("target", out var observedTarget)
            || string.IsNullOrWhiteSpace(observedTarget))
        {
            return false;
        }

        target = observedTarget;
        if (context.TryGetValue("adapterName", out var observedAdapter))
        {
            adapterName = observedAdapter;
        }

        if (context.TryGetValue("adapterDescription", out var observedDescription))
        {
            description = observedDescription;
        }

        // If either new key is blank, control falls through to the older key, which overwrites
        // both values.
        if (!string.IsNullOrWhiteSpace(adapterName) && !string.IsNullOrWhiteSpace(description))
        {
            return true;
        }

        if (!context.TryGetValue("adapter", out var adapter) || string.IsNullOrWhiteSpace(adapter))
        {
            return false;
        }

        // 兼容旧会话：旧格式使用 "<name | description>"，不能丢失原始适配器身份。
        const string separator = " | ";
        var index = adapter.IndexOf(separator, StringComparison.Ordinal);
        // A result of -1 or 0 means no separator or no name before it. The upper bound rejects a
        // separator with nothing after it. For "Ethernet | Intel NIC" (length 20), index 8 passes
        // because it is below 17.
        if (index <= 0 || index >= adapter.Length - separator.Length)
        {
            return false;
        }

        adapterName = adapter[..index].Trim();
        description = adapter[(index + separator.Length)..].Trim();
        // Trimming can still leave a blank part, as in "  | x", whose name trims to empty, so the
        // method returns false.
        return !string.IsNullOrWhiteSpace(adapterName) && !string.IsNullOrWhiteSpace(description);
    }

    /// <summary>
    /// The invalid report keeps the expected "1" so it has the same shape as a probed report.
    /// RouteMatchesAdapter is null because no route was checked.
    /// </summary>
    private static NetworkEeeSessionBaselineReport Invalid(string assessment) => new()
    {
        Status = "InvalidSessionContext",
        AdapterName = string.Empty,
        InterfaceDescription = string.Empty,
        Target = string.Empty,
        ExpectedRegistryValues = ["1"],
        StableMatchCount = 0,
        RouteMatchesAdapter = null,
        BaselineRestored = false,
        Decision = "InvalidSessionContext",
        Assessment = assessment,
        WindowsConfigurationChangesMade = false
    };
}
