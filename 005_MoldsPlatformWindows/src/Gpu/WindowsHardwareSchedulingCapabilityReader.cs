/*
 * Lists display adapters through the D3DKMT exports in gdi32 and reports three hardware scheduling
 * bits for each adapter, read from a driver capability query. Read calls D3DKMTEnumAdapters2
 * twice: first with a null adapter pointer to learn the count, then with an unmanaged buffer of
 * that many entries, which it walks by struct stride. Each adapter handle is queried into a
 * four-byte buffer and then closed. The Failure text is set only when no adapter reported.
 */
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Gpu;

internal sealed record HardwareSchedulingAdapterCapability(
    uint LuidLow,
    int LuidHigh,
    bool Supported,
    bool Enabled,
    bool EnabledByDefault);

internal sealed record HardwareSchedulingCapability(
    IReadOnlyList<HardwareSchedulingAdapterCapability> Adapters,
    string? Failure)
{
    /// <summary>
    /// Both are false for an empty adapter list, which every result carrying a Failure has.
    /// </summary>
    internal bool AnySupported => Adapters.Any(adapter => adapter.Supported);
    internal bool AnyEnabled => Adapters.Any(adapter => adapter.Enabled);
}

/// <summary>
/// Reads the Windows display driver's reported hardware-GPU-scheduling
/// capability through the documented D3DKMT kernel export surface
/// (<c>Gdi32.dll</c>): <c>D3DKMTEnumAdapters2</c>,
/// <c>D3DKMTQueryAdapterInfo</c> with
/// <c>KMTQAITYPE_WDDM_2_7_CAPS</c>, and <c>D3DKMTCloseAdapter</c>. Every
/// call is one machine query; no shell and no PowerShell, so the probe path
/// needs no process execution.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsHardwareSchedulingCapabilityReader
{
    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtEnumAdapters2
    {
        public uint NumAdapters;
        /// <summary>
        /// Null on the first enumeration call, then set to the allocated entry array for the
        /// second.
        /// </summary>
        public nint Adapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtAdapterInfo
    {
        /// <summary>
        /// Kernel adapter handle; it is queried by value and closed after each loop pass.
        /// </summary>
        public uint Adapter;
        public uint LuidLow;
        public int LuidHigh;
        public uint NumOfSources;
        public int PrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtQueryAdapterInfo
    {
        public uint Adapter;
        public uint Type;
        public nint PrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtCloseAdapter
    {
        public uint Adapter;
    }

    // KMTQAITYPE_WDDM_2_7_CAPS: the bit array carrying
    // HwSchSupported / HwSchEnabled / HwSchEnabledByDefault at bits 0-2.
    private const uint KmtqaitypeWddm27Caps = 70;

    [DllImport("gdi32.dll")]
    private static extern uint D3DKMTEnumAdapters2(ref D3dkmtEnumAdapters2 data);

    [DllImport("gdi32.dll")]
    private static extern uint D3DKMTQueryAdapterInfo(ref D3dkmtQueryAdapterInfo data);

    [DllImport("gdi32.dll")]
    private static extern uint D3DKMTCloseAdapter(ref D3dkmtCloseAdapter data);

    /// <summary>
    /// Queries the capability of every adapter Windows reports. An empty
    /// adapter list carries the failure token; per-adapter query failures
    /// are skipped while the others are still returned, and each adapter's
    /// handle is closed in every branch.
    /// </summary>
    internal static HardwareSchedulingCapability Read()
    {
      var adapters = new List<HardwareSchedulingAdapterCapability>();
      var enumData = new D3dkmtEnumAdapters2();
      // With Adapters left null, this call only fills NumAdapters.
      var enumResult = D3DKMTEnumAdapters2(ref enumData);
      if (enumResult != 0)
      {
        return new HardwareSchedulingCapability(
            Array.Empty<HardwareSchedulingAdapterCapability>(),
            $"EnumAdapters2:0x{enumResult:X8}");
      }

      // Rejects a zero or over-64 count before allocating, so the buffer size stays bounded; for
      // example 3 adapters at the 20-byte stride need 60 bytes.
      if (enumData.NumAdapters > 64 || enumData.NumAdapters == 0)
      {
        return new HardwareSchedulingCapability(
            Array.Empty<HardwareSchedulingAdapterCapability>(),
            $"AdapterCount:{enumData.NumAdapters}");
      }

      var stride = Marshal.SizeOf<D3dkmtAdapterInfo>();
      var buffer = Marshal.AllocHGlobal(stride * (int)enumData.NumAdapters);
      try
      {
        enumData.Adapters = buffer;
        enumResult = D3DKMTEnumAdapters2(ref enumData);
        if (enumResult != 0)
        {
          return new HardwareSchedulingCapability(
              Array.Empty<HardwareSchedulingAdapterCapability>(),
              $"EnumAdapters2:0x{enumResult:X8}");
        }

        // Keeps only the first query error, because ??= leaves a set value unchanged.
        string? failure = null;
        // offset counts entries, not bytes; adapter 2 starts at byte 2 * 20 = 40.
        for (var offset = 0; offset < (long)enumData.NumAdapters; offset++)
        {
          var adapter = Marshal.PtrToStructure<D3dkmtAdapterInfo>(
              buffer + (offset * stride));
          try
          {
            var capsBuffer = Marshal.AllocHGlobal(4);
            try
            {
              // Clears the buffer so that a driver that writes nothing leaves all bits unset.
              Marshal.WriteInt32(capsBuffer, 0);
              var query = new D3dkmtQueryAdapterInfo
              {
                Adapter = adapter.Adapter,
                Type = KmtqaitypeWddm27Caps,
                PrivateDriverData = capsBuffer,
                PrivateDriverDataSize = 4
              };
              var queryResult = D3DKMTQueryAdapterInfo(ref query);
              if (queryResult != 0)
              {
                failure ??= $"QueryAdapterInfo:0x{queryResult:X8}";
                // continue still runs both finally blocks, so the caps buffer is freed and the
                // handle closed.
                continue;
              }

              // Bit 0 is Supported, bit 1 is Enabled and bit 2 is EnabledByDefault; for example
              // 0b011 gives true, true, false.
              var bits = (uint)Marshal.ReadInt32(capsBuffer);
              adapters.Add(new HardwareSchedulingAdapterCapability(
                  adapter.LuidLow,
                  adapter.LuidHigh,
                  (bits & 0b001) != 0,
                  (bits & 0b010) != 0,
                  (bits & 0b100) != 0));
            }
            finally
            {
              Marshal.FreeHGlobal(capsBuffer);
            }
          }
          finally
          {
            var close = new D3dkmtCloseAdapter { Adapter = adapter.Adapter };
            D3DKMTCloseAdapter(ref close);
          }
        }

        // With at least one adapter reported, Failure is null even if other adapters failed;
        // otherwise it is the first query error or NoAdapterReportedCaps.
        return new HardwareSchedulingCapability(
            adapters,
            adapters.Count == 0 ? failure ?? "NoAdapterReportedCaps" : null);
      }
      finally
      {
        // Runs on every exit from the try, including the early return after a failed second
        // enumeration.
        Marshal.FreeHGlobal(buffer);
      }
    }
}
