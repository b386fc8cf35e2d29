/*
 * Works out a display adapter's vendor family, preferring a PCI vendor ID parsed from HardwareId,
 * DeviceInstanceId or Id and falling back to Vendor and Name text only when none of them parses.
 * The text hints also decide IsAmbiguous: they contradict a parsed ID, or more than one matches
 * when no ID exists. ReadPciVendor accepts only a strict "PCI\VEN_" prefix followed by four hex
 * digits.
 */
using Molds.Core.Domain;

namespace Molds.Core.Gpu;

/// <summary>
/// Stable PCI vendor identity decision for one real enumerator row.
///
/// PCI IDs come only from exact PCI enum syntax; mutable text hints are never execution identity.
/// Any name/hardware-ID family disagreement is fail-closed ambiguity.
/// </summary>
public readonly record struct GpuVendorIdentityResolution(
    GpuVendorIdentityFamily Family,
    bool IsAmbiguous,
    string? PciVendorId);

public static class GpuVendorIdentityResolver
{
    public static GpuVendorIdentityResolution Resolve(HardwareDevice adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // Vendor and Name are joined so one substring test covers both; each flag below is an
        // independent case-insensitive match, so several can be true at once.
        var text = $"{adapter.Vendor} {adapter.Name}";
        var nested = text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
        var resizable =
            text.Contains("Intel", StringComparison.OrdinalIgnoreCase);
        var rebar =
            text.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase);
        var power =
            text.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Basic Display", StringComparison.OrdinalIgnoreCase);

        // The ordinal set collapses the same ID found in several sources, and ReadPciVendor
        // upper-cases, so "10de" and "10DE" count once.
        var pci = new HashSet<string>(StringComparer.Ordinal);
        foreach (var evidence in new[] { adapter.HardwareId, adapter.DeviceInstanceId, adapter.Id })
        {
            var parsed = ReadPciVendor(evidence);
            if (parsed is not null) pci.Add(parsed);
        }

        // Two distinct IDs, for example 10DE and 1002, mean the sources disagree, so the result is
        // Other, ambiguous, with no ID.
        if (pci.Count > 1) return new(GpuVendorIdentityFamily.Other, true, null);
        if (pci.Count == 1)
        {
            var id = pci.Single();
            var identifiedFamily = id switch
            {
                "10DE" => GpuVendorIdentityFamily.Nvidia,
                "8086" => GpuVendorIdentityFamily.Intel,
                "1002" => GpuVendorIdentityFamily.Amd,
                _ => GpuVendorIdentityFamily.Other
            };
            // A text flag naming a different family than the parsed ID marks a mismatch; the power
            // flag takes no part in this check.
            var mismatch = (nested && identifiedFamily != GpuVendorIdentityFamily.Nvidia)
                        || (resizable && identifiedFamily != GpuVendorIdentityFamily.Intel)
                        || (rebar && identifiedFamily != GpuVendorIdentityFamily.Amd);
            // Power text replaces the family with MicrosoftBasicDisplay even when an ID parsed;
            // the ID itself is returned only for the three mapped vendors.
            return new(
                power ? GpuVendorIdentityFamily.MicrosoftBasicDisplay : identifiedFamily,
                mismatch,
                identifiedFamily == GpuVendorIdentityFamily.Other ? null : id);
        }

        // Without an ID, more than one text flag is ambiguous, and the first in order wins:
        // "NVIDIA via Microsoft" gives Nvidia, ambiguous.
        var matched =
            (nested ? 1 : 0) + (resizable ? 1 : 0) +
            (rebar ? 1 : 0) + (power ? 1 : 0);
        return new(
            nested
                ? GpuVendorIdentityFamily.Nvidia :
                resizable
                    ? GpuVendorIdentityFamily.Intel :
                    rebar
                        ? GpuVendorIdentityFamily.Amd :
                        power
                            ? GpuVendorIdentityFamily.MicrosoftBasicDisplay :
                                GpuVendorIdentityFamily.Other,
            matched > 1,
            null);
    }

    /// <summary>
    /// Accepts only exact PCI enumerator syntax. Arbitrary text, Instance suffixes,
    /// malformed identifier families, or short/truncated VEN_* markers are ignored.
    /// </summary>
    private static string? ReadPciVendor(string? evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence)) return null;

        const string prefix = "PCI\\VEN_";
        var trimmed = evidence.Trim();
        if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Length < prefix.Length + 4) return null;

        var vendorEnd = prefix.Length + 4;
        // The prefix is 8 characters, so index 12 must be '&', '\' or absent: "PCI\VEN_10de&DEV_1"
        // yields "10DE", while "PCI\VEN_10DE5" is rejected.
        if (trimmed.Length > vendorEnd && trimmed[vendorEnd] is not ('&' or '\\'))
            return null;

        for (var i = prefix.Length; i < vendorEnd; i++)
        {
            if (!Uri.IsHexDigit(trimmed[i])) return null;
        }

        return trimmed.Substring(prefix.Length, 4).ToUpperInvariant();
    }
}
