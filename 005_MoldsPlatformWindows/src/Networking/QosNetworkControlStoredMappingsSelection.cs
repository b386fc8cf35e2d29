/*
 * Maps three fixed QoS mapping ids to registry policy key paths and turns a validated request into
 * a value for each key. Path, Requested, Desired and Targets each switch on the same three ids, so
 * any other id throws InvalidDataException.
 */
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Networking;

internal static class QosNetworkControlStoredMappingsSelection
{
    internal const string Conforming = "ConformingDscp";
    internal const string NonConforming = "NonConformingDscp";
    internal const string Priority = "Layer2Priority";

    internal static string[] Ids() => new[] { Conforming, NonConforming, Priority };

    /// <summary>
    /// Any id other than the three constants throws; there is no default path.
    /// </summary>
    internal static string Path(string id) => id switch
    {
        Conforming => @"SOFTWARE\Policies\Microsoft\Windows\Psched\DiffservByteMappingConforming",
        NonConforming => @"SOFTWARE\Policies\Microsoft\Windows\Psched\DiffservByteMappingNonConforming",
        Priority => @"SOFTWARE\Policies\Microsoft\Windows\Psched\UserPriorityMapping",
        _ => throw new InvalidDataException("The QoS mapping is outside the three selected policy elements."),
    };

    /// <summary>
    /// The match ignores case, so a path spelled in different letter case still counts as one of
    /// the three keys.
    /// </summary>
    internal static bool IsPath(string path) => Ids().Any(id =>
        string.Equals(Path(id), path, StringComparison.OrdinalIgnoreCase));

    internal static uint Requested(QosNetworkControlStoredMappingsRequest request, string id)
    {
        request.Validate();
        return id switch
        {
            Conforming => request.ConformingDscp,
            NonConforming => request.NonConformingDscp,
            Priority => request.Layer2Priority,
            _ => throw new InvalidDataException("The QoS mapping is outside the explicit request."),
        };
    }

    /// <summary>
    /// The checked cast makes a requested value above int.MaxValue, such as 3000000000, throw
    /// OverflowException instead of wrapping to a negative DWORD.
    /// </summary>
    internal static RegistryValueSnapshot Desired(QosNetworkControlStoredMappingsRequest request, string id) =>
        new(true, RegistryValueKind.DWord,
            new RegistryCapturedValue(null, checked((int)Requested(request, id)), null, null, null));

    internal static LocalMachineRegistryPreferenceTarget[] Targets(QosNetworkControlStoredMappingsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // Yields one target per id, in Ids order, all naming the ServiceTypeNetworkControl value
        // under different keys.
        return Ids().Select(id => new LocalMachineRegistryPreferenceTarget(
            Path(id),
            "ServiceTypeNetworkControl",
            checked((int)Requested(request, id)))).ToArray();
    }
}
