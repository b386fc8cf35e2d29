/*
 * Registry seam for GPU driver tweaks. It reads context and per-vendor adapters, checks keys,
 * reads and writes value snapshots (optionally creating the key), and removes empty keys.
 */
using Molds.Core.Gpu;
using Molds.Platform.Windows.Registry;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gpu;

internal interface IGpuDriverRegistryPort
{
    string ReadContext();

    IReadOnlyList<GpuDriverAdapter> ReadAdapters(GpuDriverVendor vendor);

    bool KeyExists(string keyPath);

    RegistryValueSnapshot Read(string keyPath, string valueName);

    void Write(string keyPath, string valueName, RegistryValueSnapshot value, bool createKey);

    void DeleteKeyIfEmpty(string keyPath);
}
