/*
 * Maps a hardware adapter to a presentation vendor family and a display label. The core resolver
 * decides the vendor identity first, its family enum is translated here, and its ambiguity flag is
 * passed through unchanged.
 */
namespace Molds.Application.Presentation;

public readonly record struct GpuVendorClassification(
    GpuVendorFamily Family,
    string GpuLabVendorLabel,
    bool IsAmbiguous);

public static class GpuVendorFamilyClassifier
{
    public static GpuVendorClassification Classify(Molds.Core.Domain.HardwareDevice adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        Molds.Core.Gpu.GpuVendorIdentityResolution identity =
            Molds.Core.Gpu.GpuVendorIdentityResolver.Resolve(adapter);

        // Any core family without a case of its own, including ones added later to the core enum,
        // becomes Other.
        GpuVendorFamily family = identity.Family switch
        {
            Molds.Core.Gpu.GpuVendorIdentityFamily.Nvidia => GpuVendorFamily.Nvidia,
            Molds.Core.Gpu.GpuVendorIdentityFamily.Intel => GpuVendorFamily.Intel,
            Molds.Core.Gpu.GpuVendorIdentityFamily.Amd => GpuVendorFamily.Amd,
            Molds.Core.Gpu.GpuVendorIdentityFamily.MicrosoftBasicDisplay => GpuVendorFamily.MicrosoftBasicDisplay,
            _ => GpuVendorFamily.Other
        };

        string label = family switch
        {
            GpuVendorFamily.Nvidia => "NVIDIA",
            GpuVendorFamily.Intel => "Intel",
            GpuVendorFamily.Amd => "AMD",
            GpuVendorFamily.MicrosoftBasicDisplay => "Microsoft",
            _ => string.IsNullOrWhiteSpace(adapter.Vendor) ? "Other" : adapter.Vendor.Trim(),
        };

        return new GpuVendorClassification(family, label, identity.IsAmbiguous);
    }
}
