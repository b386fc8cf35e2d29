/*
 * Builds graphics adapter inventories from two kinds of evidence and then picks which adapter list
 * to trust. The fast path takes a probe outcome, a claimed count and devices that are already
 * built. The detailed path takes a provider status string, a raw count and raw records, and checks
 * them in a fixed order. Both paths pass their devices through AdjudicateDevices, which drops
 * invalid entries, merges exact duplicates sharing an Id and flags identity conflicts. Reconcile
 * then compares the fast list with a detailed inventory to choose the result, and every member is
 * static with no shared state.
 */
using System.Globalization;
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Detection;

internal static class WindowsGraphicsAdapterEnumeration
{
    /// <summary>
    /// Never yields Complete: Missing and DetectionError outcomes return no adapters, a null
    /// observed count and zero counts, a conflict yields Ambiguous, and every other case yields
    /// Incomplete with a ranked reason.
    /// </summary>
    public static GraphicsAdapterInventory AdjudicateFast(
        WindowsGraphicsAdapterProbeOutcome outcome,
        int? observedCount,
        IReadOnlyList<HardwareDevice>? observedAdapters,
        bool hadPartialRecord)
    {
        if (outcome == WindowsGraphicsAdapterProbeOutcome.Missing)
        {
            return new GraphicsAdapterInventory(
                Array.Empty<HardwareDevice>(),
                GraphicsAdapterEnumerationStatus.Missing,
                null,
                0,
                0,
                GraphicsAdapterInventoryReason.FastRegistryMissing);
        }

        if (outcome == WindowsGraphicsAdapterProbeOutcome.DetectionError)
        {
            return new GraphicsAdapterInventory(
                Array.Empty<HardwareDevice>(),
                GraphicsAdapterEnumerationStatus.DetectionError,
                null,
                0,
                0,
                GraphicsAdapterInventoryReason.FastRegistryDetectionError);
        }

        // Adapters are still adjudicated and returned when the claimed count turns out to be
        // wrong, so callers get partial evidence together with the reason.
        var adjudication = AdjudicateDevices(observedAdapters);
        if (adjudication.HasConflict)
        {
            return new GraphicsAdapterInventory(
                adjudication.Adapters,
                GraphicsAdapterEnumerationStatus.Ambiguous,
                observedCount,
                adjudication.AdjudicatedCount,
                adjudication.ExactDuplicateCount,
                GraphicsAdapterInventoryReason.ContradictoryIdentity);
        }

        // A null or negative claim counts as inconsistent, and the claim is compared against the
        // raw list length, which includes null or blank entries; for example, a claim of 2 with 3
        // listed entries gives FastRegistryCountMismatch.
        var observedCountIsInconsistent = observedCount is null or < 0;
        var observedAdapterCount = observedAdapters?.Count ?? 0;
        var observedCountMismatch = !observedCountIsInconsistent
            && observedCount!.Value != observedAdapterCount;
        var incompleteRecord = hadPartialRecord || adjudication.HasInvalidRecord;
        // Reasons are ranked: count problems outrank incomplete records, which outrank duplicates.
        // The fast path never reports Complete, only Incomplete or Ambiguous.
        var reason = observedCountIsInconsistent || observedCountMismatch
            ? GraphicsAdapterInventoryReason.FastRegistryCountMismatch
            : incompleteRecord
                ? GraphicsAdapterInventoryReason.FastRegistryPartial
                : adjudication.ExactDuplicateCount > 0
                    ? GraphicsAdapterInventoryReason.ExactDuplicatesAdjudicated
                    : GraphicsAdapterInventoryReason.FastRegistryEnumerated;

        return new GraphicsAdapterInventory(
            adjudication.Adapters,
            GraphicsAdapterEnumerationStatus.Incomplete,
            observedCount,
            adjudication.AdjudicatedCount,
            adjudication.ExactDuplicateCount,
            reason);
    }

    /// <summary>
    /// Gates run in order: status missing, status unparseable, status not Complete, count null,
    /// count negative, payload null, count not matching the record list. The first gate that fails
    /// returns an empty inventory, so later gates never see bad input.
    /// </summary>
    public static GraphicsAdapterInventory AdjudicateDetailed(
        string? providerStatus,
        int? rawCount,
        IReadOnlyList<WindowsGraphicsAdapterData>? rawAdapters)
    {
        if (providerStatus is null)
        {
            return UnavailableDetailed(
                GraphicsAdapterEnumerationStatus.DetectionError,
                rawCount,
                GraphicsAdapterInventoryReason.DetailedStatusMissing);
        }

        var rawStatus = GraphicsAdapterEnumerationStatus.DetectionError;
        if (!GraphicsAdapterEnumerationStatusContract.TryParse(providerStatus, out rawStatus))
        {
            return UnavailableDetailed(
                GraphicsAdapterEnumerationStatus.DetectionError,
                rawCount,
                GraphicsAdapterInventoryReason.DetailedStatusMalformed);
        }

        if (rawStatus != GraphicsAdapterEnumerationStatus.Complete)
        {
            // Keeps the provider's own non-Complete status and only picks a matching reason; an
            // enum value not listed here falls back to DetailedStatusMalformed.
            var withheldReason = rawStatus switch
            {
                GraphicsAdapterEnumerationStatus.Missing => GraphicsAdapterInventoryReason.DetailedProviderMissing,
                GraphicsAdapterEnumerationStatus.Incomplete => GraphicsAdapterInventoryReason.DetailedProviderIncomplete,
                GraphicsAdapterEnumerationStatus.Ambiguous => GraphicsAdapterInventoryReason.DetailedProviderAmbiguous,
                GraphicsAdapterEnumerationStatus.DetectionError => GraphicsAdapterInventoryReason.DetailedProviderDetectionError,
                _ => GraphicsAdapterInventoryReason.DetailedStatusMalformed,
            };
            return UnavailableDetailed(
                rawStatus,
                rawCount,
                withheldReason);
        }

        // A missing count is reported as Incomplete with a null observed count, unlike the later
        // gates, which pass the count through.
        if (rawCount is null)
        {
            return UnavailableDetailed(
                GraphicsAdapterEnumerationStatus.Incomplete,
                null,
                GraphicsAdapterInventoryReason.DetailedRawCountMissing);
        }

        if (rawCount.Value < 0)
        {
            return UnavailableDetailed(
                GraphicsAdapterEnumerationStatus.Incomplete,
                rawCount,
                GraphicsAdapterInventoryReason.DetailedRawCountInvalid);
        }

        if (rawAdapters is null)
        {
            return UnavailableDetailed(
                GraphicsAdapterEnumerationStatus.Incomplete,
                rawCount,
                GraphicsAdapterInventoryReason.DetailedPayloadMissing);
        }

        // The count must equal the record list length including null entries; for example, a count
        // of 3 against 2 records is rejected before any record is read.
        if (rawCount.Value != rawAdapters.Count)
        {
            return UnavailableDetailed(
                GraphicsAdapterEnumerationStatus.Incomplete,
                rawCount,
                GraphicsAdapterInventoryReason.DetailedRawCountMismatch);
        }

        // Slots for skipped records stay null at their index, and AdjudicateDevices later drops
        // them as invalid.
        var devices = new HardwareDevice[rawAdapters.Count];
        var hasNullRecord = false;
        var hasInvalidName = false;
        var hasInvalidInstanceId = false;
        for (var index = 0; index < rawAdapters.Count; index++)
        {
            var raw = rawAdapters[index];
            if (raw is null)
            {
                hasNullRecord = true;
                continue;
            }

            // Name is checked before the PnP id, so a record missing both is reported only as a
            // missing name.
            var name = Clean(raw.Name);
            if (name is null)
            {
                hasInvalidName = true;
                continue;
            }

            var deviceInstance = Clean(raw.PnpDeviceId);
            if (deviceInstance is null)
            {
                hasInvalidInstanceId = true;
                continue;
            }

            // The cleaned PnP device id serves as both Id and DeviceInstanceId, so the per-Id
            // grouping in AdjudicateDevices works on PnP ids; DriverSection is left unset here.
            devices[index] = new HardwareDevice(
                deviceInstance,
                name,
                Clean(raw.Vendor),
                Clean(raw.DriverVersion))
            {
                DeviceInstanceId = deviceInstance,
                HardwareId = ExtractHardwareId(deviceInstance),
                DriverDate = Clean(raw.DriverDate),
                DriverInf = Clean(raw.InfFilename),
                VideoProcessor = Clean(raw.VideoProcessor),
                InstalledDisplayDrivers = Clean(raw.InstalledDisplayDrivers),
                Status = Clean(raw.Status),
                AdapterMemoryBytes = raw.AdapterMemoryBytes,
            };
        }

        // When records fail in more than one way, null records outrank missing names, which
        // outrank missing identities.
        var invalidReason = hasNullRecord
            ? GraphicsAdapterInventoryReason.DetailedNullRecord
            : hasInvalidName
                ? GraphicsAdapterInventoryReason.DetailedRecordNameMissing
                : hasInvalidInstanceId
                    ? GraphicsAdapterInventoryReason.DetailedRecordIdentityMissing
                    : GraphicsAdapterInventoryReason.DetailedProviderComplete;
        // The conflict check comes before the invalid-record check, so Ambiguous outranks
        // Incomplete even when records were dropped.
        var adjudication = AdjudicateDevices(devices);
        if (adjudication.HasConflict)
        {
            return new GraphicsAdapterInventory(
                adjudication.Adapters,
                GraphicsAdapterEnumerationStatus.Ambiguous,
                rawCount,
                adjudication.AdjudicatedCount,
                adjudication.ExactDuplicateCount,
                GraphicsAdapterInventoryReason.ContradictoryIdentity);
        }

        // When only the adjudication flagged an invalid record and no flag above was set, the
        // reason falls back to DetailedNullRecord.
        if (invalidReason != GraphicsAdapterInventoryReason.DetailedProviderComplete
            || adjudication.HasInvalidRecord)
        {
            return new GraphicsAdapterInventory(
                adjudication.Adapters,
                GraphicsAdapterEnumerationStatus.Incomplete,
                rawCount,
                adjudication.AdjudicatedCount,
                adjudication.ExactDuplicateCount,
                invalidReason == GraphicsAdapterInventoryReason.DetailedProviderComplete
                    ? GraphicsAdapterInventoryReason.DetailedNullRecord
                    : invalidReason);
        }

        // A Complete inventory can still report ExactDuplicatesAdjudicated when equivalent records
        // were merged.
        var completeReason = adjudication.ExactDuplicateCount > 0
            ? GraphicsAdapterInventoryReason.ExactDuplicatesAdjudicated
            : GraphicsAdapterInventoryReason.DetailedProviderComplete;

        return new GraphicsAdapterInventory(
            adjudication.Adapters,
            GraphicsAdapterEnumerationStatus.Complete,
            rawCount,
            adjudication.AdjudicatedCount,
            adjudication.ExactDuplicateCount,
            completeReason);
    }

    /// <summary>
    /// Returns the fast adapters with the detailed status when the detailed inventory is not
    /// Complete. It returns them as Ambiguous when only the fast list shows an NVIDIA adapter, and
    /// it returns the detailed adapters in every other case.
    /// </summary>
    public static GraphicsAdapterReconciliation Reconcile(
        IReadOnlyList<HardwareDevice>? advisoryAdapters,
        GraphicsAdapterInventory detailedInventory)
    {
        ArgumentNullException.ThrowIfNull(detailedInventory);

        // A null fast list is treated as empty, and the list is copied to an array so the result
        // does not share the caller's list.
        var advisory = advisoryAdapters?.ToArray() ?? Array.Empty<HardwareDevice>();
        if (detailedInventory.Status != GraphicsAdapterEnumerationStatus.Complete)
        {
            return new GraphicsAdapterReconciliation(
                advisory,
                detailedInventory.Status,
                GraphicsAdapterInventoryReason.DetailedEvidenceUnavailable);
        }

        var detailedHasNvidia = detailedInventory.Adapters.Any(HasNvidiaSignal);
        var fastHasNvidia = advisory.Any(HasNvidiaSignal);
        // Only one direction counts as a conflict: NVIDIA present in the detailed list but absent
        // from the fast list is accepted as Complete.
        if (!detailedHasNvidia && fastHasNvidia)
        {
            return new GraphicsAdapterReconciliation(
                advisory,
                GraphicsAdapterEnumerationStatus.Ambiguous,
                GraphicsAdapterInventoryReason.FastDetailedNvidiaConflict);
        }

        return new GraphicsAdapterReconciliation(
            detailedInventory.Adapters.ToArray(),
            GraphicsAdapterEnumerationStatus.Complete,
            GraphicsAdapterInventoryReason.DetailedEvidenceApplied);
    }

    /// <summary>
    /// A vendor resolution that is ambiguous never counts as NVIDIA, even if its family says so.
    /// </summary>
    public static bool HasNvidiaSignal(HardwareDevice adapter)
    {
        var resolution = GpuVendorIdentityResolver.Resolve(adapter);
        return !resolution.IsAmbiguous && resolution.Family == GpuVendorIdentityFamily.Nvidia;
    }

    /// <summary>
    /// Returns no adapters and zero adjudicated and duplicate counts, while passing the claimed
    /// count through.
    /// </summary>
    private static GraphicsAdapterInventory UnavailableDetailed(
        GraphicsAdapterEnumerationStatus status,
        int? observedCount,
        GraphicsAdapterInventoryReason reason)
    {
        return new GraphicsAdapterInventory(
            Array.Empty<HardwareDevice>(),
            status,
            observedCount,
            0,
            0,
            reason);
    }

    /// <summary>
    /// A null source, or any null entry or entry with a blank Id or Name, sets HasInvalidRecord,
    /// and such entries are dropped. AdjudicatedCount counts the valid entries before merging; for
    /// example, three valid devices with two equivalent ones give AdjudicatedCount 3,
    /// ExactDuplicateCount 1 and two adapters.
    /// </summary>
    private static DeviceAdjudication AdjudicateDevices(IReadOnlyList<HardwareDevice>? source)
    {
        var normalized = new List<HardwareDevice>();
        var hasInvalidRecord = source is null;
        if (source is not null)
        {
            foreach (var device in source)
            {
                if (device is null || string.IsNullOrWhiteSpace(device.Id) || string.IsNullOrWhiteSpace(device.Name))
                {
                    hasInvalidRecord = true;
                    continue;
                }

                normalized.Add(Normalize(device));
            }
        }

        var adjudicated = new List<HardwareDevice>();
        var exactDuplicateCount = 0;
        // Any single device whose vendor identity resolves as ambiguous marks the whole result as
        // conflicting.
        var hasConflict = normalized.Any(HasContradictoryVendorIdentity);
        // Ids are grouped ignoring case; ties in the case-insensitive order are broken ordinally
        // so the output order is deterministic.
        foreach (var group in normalized
            .GroupBy(static adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(static group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static group => group.Key, StringComparer.Ordinal))
        {
            var distinct = new List<HardwareDevice>();
            // Sorting by the full field key first makes the kept copy of an equivalent pair
            // independent of input order: the copy with the ordinally smallest key wins.
            foreach (var adapter in group.OrderBy(DeviceSortKey, StringComparer.Ordinal))
            {
                if (distinct.Any(existing => DevicesAreEquivalent(existing, adapter)))
                {
                    exactDuplicateCount++;
                    continue;
                }

                distinct.Add(adapter);
            }

            // Two devices that share an Id but differ in any other field, such as DriverVersion,
            // are a conflict, yet both stay in the output.
            if (distinct.Count > 1)
            {
                hasConflict = true;
            }

            adjudicated.AddRange(distinct);
        }

        // The final order is by Id ignoring case, then by Id ordinally, then by Name.
        var orderedAdapters = adjudicated
            .OrderBy(static adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static adapter => adapter.Id, StringComparer.Ordinal)
            .ThenBy(static adapter => adapter.Name, StringComparer.Ordinal)
            .ToArray();

        return new DeviceAdjudication(
            orderedAdapters,
            normalized.Count,
            exactDuplicateCount,
            hasInvalidRecord,
            hasConflict);
    }

    /// <summary>
    /// Id and Name are known to be non-blank here and are only trimmed; other text fields become
    /// null when blank. Because of this, whitespace-only differences cannot make two otherwise
    /// equal devices look different.
    /// </summary>
    private static HardwareDevice Normalize(HardwareDevice adapter)
    {
        return new HardwareDevice(
            adapter.Id.Trim(),
            adapter.Name.Trim(),
            Clean(adapter.Vendor),
            Clean(adapter.DriverVersion))
        {
            DeviceInstanceId = Clean(adapter.DeviceInstanceId),
            HardwareId = Clean(adapter.HardwareId),
            DriverDate = Clean(adapter.DriverDate),
            DriverInf = Clean(adapter.DriverInf),
            DriverSection = Clean(adapter.DriverSection),
            VideoProcessor = Clean(adapter.VideoProcessor),
            InstalledDisplayDrivers = Clean(adapter.InstalledDisplayDrivers),
            Status = Clean(adapter.Status),
            AdapterMemoryBytes = adapter.AdapterMemoryBytes,
        };
    }

    /// <summary>
    /// Id, DeviceInstanceId and HardwareId compare ignoring case, every other text field compares
    /// ordinally, and the nullable memory sizes must match exactly, where two nulls count as equal.
    /// </summary>
    private static bool DevicesAreEquivalent(HardwareDevice left, HardwareDevice right)
    {
        return string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Name, right.Name, StringComparison.Ordinal)
            && string.Equals(left.Vendor, right.Vendor, StringComparison.Ordinal)
            && string.Equals(left.DriverVersion, right.DriverVersion, StringComparison.Ordinal)
            && string.Equals(left.DeviceInstanceId, right.DeviceInstanceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.HardwareId, right.HardwareId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.DriverDate, right.DriverDate, StringComparison.Ordinal)
            && string.Equals(left.DriverInf, right.DriverInf, StringComparison.Ordinal)
            && string.Equals(left.DriverSection, right.DriverSection, StringComparison.Ordinal)
            && string.Equals(left.VideoProcessor, right.VideoProcessor, StringComparison.Ordinal)
            && string.Equals(left.InstalledDisplayDrivers, right.InstalledDisplayDrivers, StringComparison.Ordinal)
            && string.Equals(left.Status, right.Status, StringComparison.Ordinal)
            && left.AdapterMemoryBytes == right.AdapterMemoryBytes;
    }

    private static bool HasContradictoryVendorIdentity(HardwareDevice adapter)
    {
        return GpuVendorIdentityResolver.Resolve(adapter).IsAmbiguous;
    }

    /// <summary>
    /// Fields are joined with the U+001F unit separator so that neighbouring values cannot run
    /// together; null fields become empty segments, and memory is formatted with the invariant
    /// culture so the key does not depend on the current culture.
    /// </summary>
    private static string DeviceSortKey(HardwareDevice adapter)
    {
        return string.Join(
            '\u001f',
            adapter.Id,
            adapter.Name,
            adapter.Vendor,
            adapter.DriverVersion,
            adapter.DeviceInstanceId,
            adapter.HardwareId,
            adapter.DriverDate,
            adapter.DriverInf,
            adapter.DriverSection,
            adapter.VideoProcessor,
            adapter.InstalledDisplayDrivers,
            adapter.Status,
            adapter.AdapterMemoryBytes?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Keeps the text before the last backslash, so "A\B\C" gives "A\B"; with no backslash, or one
    /// only at index 0, the whole id is returned.
    /// </summary>
    private static string ExtractHardwareId(string pnpDeviceId)
    {
        var separatorIndex = pnpDeviceId.LastIndexOf('\\');
        return separatorIndex <= 0
            ? pnpDeviceId
            : pnpDeviceId[..separatorIndex];
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims everything else, so later null
    /// checks also reject whitespace.
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Carries the merged adapters, the count of valid entries before merging, the number of merged
    /// duplicates, and the invalid-record and conflict flags back to both adjudication paths.
    /// </summary>
    private sealed record DeviceAdjudication(
        IReadOnlyList<HardwareDevice> Adapters,
        int AdjudicatedCount,
        int ExactDuplicateCount,
        bool HasInvalidRecord,
        bool HasConflict);
}
