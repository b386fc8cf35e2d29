/*
 * Declares two records inside the detector: one holds the raw registry values for a network
 * interface, and the other carries the keyed rows plus completion state and row counts.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Detection;

public sealed partial class WindowsSystemDetector : ISystemDetector
{
    /// <summary>
    /// Characteristics is typed object, with its registry value kind stored beside it.
    /// </summary>
    internal sealed record NetworkRegistrySourceRow(
        string InterfaceId,
        string Name,
        string Vendor,
        string DriverVersion,
        object Characteristics,
        RegistryValueKind? CharacteristicsKind);
    /// <summary>
    /// IncompleteReason accompanies Complete; RowsProcessed and MaximumRows report the count
    /// against its cap.
    /// </summary>
    internal sealed record NetworkRegistryReadResult(
        IReadOnlyDictionary<string, NetworkRegistryData> Rows,
        bool Complete,
        string IncompleteReason,
        int RowsProcessed,
        int MaximumRows);
}
