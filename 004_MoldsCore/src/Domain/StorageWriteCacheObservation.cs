using System;

namespace Molds.Core.Domain
{
  /// <summary>
  /// Scalars stays null when no descriptor was read, so every decoded answer is absent.
  /// IdentityMatched also accepts a read whose descriptor left some fields unknown.
  /// </summary>
  public sealed record StorageWriteCacheObservation(
      DateTimeOffset StartedAtUtc,
      DateTimeOffset CompletedAtUtc,
      StorageWriteCacheReadStatus Status,
      StorageWriteCacheReadStage Stage,
      int? ErrorCode,
      uint BytesReturned,
      uint? DescriptorVersion,
      uint? DescriptorSize,
      StorageDeviceNumber? DeviceNumberBefore,
      StorageDeviceNumber? DeviceNumberAfter,
      StorageWriteCacheScalars? Scalars)
  {
    public string Backend => "StoragePropertyQuery";
    public bool DescriptorAcquired => Scalars is not null;
    public bool IdentityMatched => Status is StorageWriteCacheReadStatus.Acquired
        or StorageWriteCacheReadStatus.AcquiredWithUnknownFields;
  }
}
