/*
 * Reads and toggles network adapter protocol bindings through WMI queries in the
 * root\StandardCimv2 namespace. Read and SetEnabled validate their IDs on the calling thread, then
 * run their core work inside ManagementThreadTokenGuard.Run. ReadCore first collects physical
 * adapter GUIDs, then queries the bindings for one component, rejects any incomplete record, flags
 * each as physical or not, caps the count and sorts the result. SetEnabledCore looks up a single
 * binding by InstanceID and invokes Enable or Disable on it, treating any non-zero return as a
 * failure.
 */
using System.Management;
using System.Runtime.Versioning;
using Molds.Core.Network;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Networking;

// Fixed root\StandardCimv2 NetAdapter provider operations only. No query is free-form and
// no execution policy or shell text is ever selected.
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeNetworkAdapterBindingIo : INetworkAdapterBindingIo
{
    /// <summary>
    /// Every query in this class, including the physical adapter query, runs against this
    /// namespace.
    /// </summary>
    private const string Namespace = @"root\StandardCimv2";
    /// <summary>
    /// Read accepts up to 64 bindings, and a 65th one throws.
    /// </summary>
    private const int MaximumBindings = 64;
    internal static NativeNetworkAdapterBindingIo Instance { get; } = new();

    /// <summary>
    /// Only formats the machine name and WMI class name into a context string, without running any
    /// query.
    /// </summary>
    public string ReadContext() =>
        $"machine={Environment.MachineName}|api=MSFT_NetAdapterBindingSettingData";

    public IReadOnlyList<NetworkAdapterBindingObservation> Read(string componentId)
    {
        RequireComponent(componentId);
        // The component ID is checked before the guarded call, so an invalid ID throws without
        // touching WMI.
        return ManagementThreadTokenGuard.Run(() => ReadCore(componentId));
    }

    private static IReadOnlyList<NetworkAdapterBindingObservation> ReadCore(string componentId)
    {
        // The physical GUID set is read inside the same guarded call, before the binding query.
        var physical = ReadPhysicalAdapterGuids();
        var result = new List<NetworkAdapterBindingObservation>();
        // The component ID is escaped by WqlLiteral before it goes into the quoted WQL literal.
        using var searcher = new ManagementObjectSearcher(
            Namespace,
            $"SELECT InstanceID, Name, InterfaceDescription, ComponentID, Enabled FROM MSFT_NetAdapterBindingSettingData WHERE ComponentID = '{WqlLiteral(componentId)}'");
        using var objects = searcher.Get();
        foreach (ManagementBaseObject item in objects)
        {
            using (item)
            {
                // A record that fails any of these checks fails the whole read instead of being
                // skipped. This includes a missing or blank Name, a non-bool Enabled, or a
                // ComponentID that is not an ordinal match.
                if (item["InstanceID"] is not string instanceId
                    || !NetworkAdapterBindingDefinitions.IsInstanceId(instanceId, componentId)
                    || item["ComponentID"] as string is not string binding
                    || !string.Equals(binding, componentId, StringComparison.Ordinal)
                    || item["Name"] as string is not string alias
                    || string.IsNullOrWhiteSpace(alias)
                    || item["Enabled"] is not bool enabled)
                {
                    throw new InvalidDataException("A network adapter binding was reported without a complete identity and state.");
                }

                // A missing InterfaceDescription falls back to the alias. The physical flag is a
                // case-insensitive lookup of the GUID that AdapterGuid takes from the instance ID.
                result.Add(new NetworkAdapterBindingObservation(
                    instanceId,
                    alias,
                    item["InterfaceDescription"] as string ?? alias,
                    physical.Contains(NetworkAdapterBindingDefinitions.AdapterGuid(instanceId)),
                    enabled));

                // The count is checked after adding, so the limit trips on the 65th binding.
                if (result.Count > MaximumBindings)
                {
                    throw new InvalidDataException("The network adapter binding list exceeds its bound.");
                }
            }
        }

        var deterministic = new List<NetworkAdapterBindingObservation>();
        // Sorting by instance ID (ordinal, ignoring case) makes the output order independent of
        // the order WMI enumerates results.
        deterministic.AddRange(result.OrderBy(binding => binding.InstanceId, StringComparer.OrdinalIgnoreCase));
        return deterministic.AsReadOnly();
    }

    public void SetEnabled(string instanceId, string componentId, bool enabled)
    {
        RequireComponent(componentId);
        // The instance ID must be accepted for this same component, not merely be any binding.
        if (!NetworkAdapterBindingDefinitions.IsInstanceId(instanceId, componentId))
        {
            throw new ArgumentException(
                "Only a declared adapter binding instance can be changed.",
                nameof(instanceId));
        }

        ManagementThreadTokenGuard.Run(() => SetEnabledCore(instanceId, enabled));
    }

    private static void SetEnabledCore(string instanceId, bool enabled)
    {
        using var searcher = new ManagementObjectSearcher(
            Namespace,
            $"SELECT * FROM MSFT_NetAdapterBindingSettingData WHERE InstanceID = '{WqlLiteral(instanceId)}'");
        using var objects = searcher.Get();
        // All results are materialized so the count can be checked and every object disposed in
        // the finally block.
        var matches = objects.Cast<ManagementObject>().ToArray();
        try
        {
            // Zero matches and duplicate matches both throw before any method is invoked.
            if (matches.Length != 1)
            {
                throw new InvalidOperationException("The adapter binding is no longer present exactly once.");
            }

            using ManagementBaseObject? result = matches[0].InvokeMethod(
                enabled ? "Enable" : "Disable",
                null,
                null);
            // Success requires ReturnValue to be a uint equal to 0. A null result, another type or
            // a non-zero code all throw and report the value or "no result".
            if (result?["ReturnValue"] is not uint code || code != 0)
            {
                throw new InvalidOperationException(
                    $"The NetAdapter binding provider refused the change ({result?["ReturnValue"] ?? "no result"}).");
            }
        }
        finally
        {
            // Each matched object is disposed, even when the count check or the invoke throws.
            foreach (ManagementObject match in matches)
            {
                match.Dispose();
            }
        }
    }

    private static HashSet<string> ReadPhysicalAdapterGuids()
    {
        var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var searcher = new ManagementObjectSearcher(
            Namespace,
            "SELECT InterfaceGuid, HardwareInterface, Virtual FROM MSFT_NetAdapter");
        using var objects = searcher.Get();
        foreach (ManagementBaseObject item in objects)
        {
            using (item)
            {
                // An adapter counts as physical only when HardwareInterface is exactly true and
                // Virtual is exactly false, so a null in either excludes it.
                if (item["InterfaceGuid"] as string is string guid
                    && item["HardwareInterface"] is true
                    && item["Virtual"] is false)
                {
                    guids.Add(guid);
                }
            }
        }

        return guids;
    }

    private static void RequireComponent(string componentId)
    {
        if (!NetworkAdapterBindingDefinitions.IsComponentId(componentId))
        {
            throw new ArgumentException(
                "Only a fixed network component ID can be queried.",
                nameof(componentId));
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the escaping backslash is not doubled
    /// again. For example, a\b'c becomes a\\b\'c.
    /// </summary>
    private static string WqlLiteral(string value) =>
        value.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("'", @"\'", StringComparison.Ordinal);
}
