/*
 * Wraps a write-cache descriptor's raw fields and decodes them, reading the byte flags as set when
 * nonzero and turning unrecognized codes into null.
 */
namespace Molds.Core.Domain
{
  public sealed record StorageWriteCacheScalars(
      uint Version,
      uint Size,
      uint WriteCacheType,
      uint WriteCacheEnabled,
      uint WriteCacheChangeable,
      uint WriteThroughSupported,
      byte FlushCacheSupported,
      byte UserDefinedPowerProtection,
      byte NVCacheEnabled)
  {
    /// <summary>
    /// Values 0 to 3 cast to the enum; 7, for example, gives null instead of an undefined enum
    /// member.
    /// </summary>
    public StorageWriteCacheType? KnownCacheType => WriteCacheType is <= 3
        ? (StorageWriteCacheType)WriteCacheType
        : null;

    public bool? IsWriteCacheEnabled => DecodeCapability(WriteCacheEnabled);
    public bool? IsWriteCacheChangeable => DecodeCapability(WriteCacheChangeable);
    public bool? SupportsWriteThrough => DecodeCapability(WriteThroughSupported);
    public bool ReportsFlushSupport => FlushCacheSupported != 0;
    public bool ReportsUserDefinedPowerProtection => UserDefinedPowerProtection != 0;
    public bool ReportsCacheBatteryBackup => NVCacheEnabled != 0;

    /// <summary>
    /// Shared by the three capability properties, so 0 and 5 alike decode as unknown.
    /// </summary>
    private static bool? DecodeCapability(uint value) => value switch
    {
      1 => false,
      2 => true,
      _ => null,
    };
  }
}
