/*
 * Holds the outcome of fetching two payloads, an archive and a license, under one acquisition
 * status. Both byte arrays are kept only when the status is Acquired. Failed passes nulls, so a
 * failed result exposes empty memory for both.
 */
using System;

namespace Molds.Platform.Windows.Gpu;

internal sealed class NvidiaProfileInspectorPinnedPayloadsResult
{
    private readonly byte[] _archiveBytes;
    private readonly byte[] _licenseBytes;

    private NvidiaProfileInspectorPinnedPayloadsResult(
        NvidiaProfileInspectorRuntimeAcquisitionStatus status,
        byte[] archiveBytes,
        byte[] licenseBytes)
    {
        Status = status;
        // Each array is checked on its own. Complete with a null license still keeps the archive
        // and turns only the license into an empty array.
        _archiveBytes = status == NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired && archiveBytes is not null
            ? archiveBytes
            : Array.Empty<byte>();
        _licenseBytes = status == NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired && licenseBytes is not null
            ? licenseBytes
            : Array.Empty<byte>();
    }

    public NvidiaProfileInspectorRuntimeAcquisitionStatus Status { get; }
    public bool Succeeded => Status == NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired;
    public ReadOnlyMemory<byte> ArchiveBytes => _archiveBytes;
    public ReadOnlyMemory<byte> LicenseBytes => _licenseBytes;

    internal static NvidiaProfileInspectorPinnedPayloadsResult Complete(byte[] archiveBytes, byte[] licenseBytes)
        => new(NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired, archiveBytes, licenseBytes);

    internal static NvidiaProfileInspectorPinnedPayloadsResult Failed(NvidiaProfileInspectorRuntimeAcquisitionStatus status)
        => new(status, null, null);
}
