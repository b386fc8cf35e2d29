/*
 * Declares the value sets that the profile service uses for failure recovery, cleanup, receipt
 * file access and path presence, the sequential-layout structs it exchanges with native file APIs,
 * and the records that carry parsed profile settings.
 */
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// None is zero, so a default-initialized value injects no failpoint.
    /// </summary>
    private enum NvidiaSmartApplyTestPersistenceFailpoint
    {
        None = 0,
        AfterAppliedSnapshotCreated,
        AfterStateWriteBeforeReadBack,
        BeforeActiveState,
        BeforeRecoveryRequiredState
    }

    internal enum NvidiaProfileLifetimeFailureRecoveryDisposition
    {
        ReconcileWithoutRollback = 0,
        RollbackAllowed,
        RecoveryRequiredWithoutFurtherNpi
    }

    private enum NvidiaSmartCleanupState
    {
        NotStarted = 0,
        Succeeded,
        Failed
    }

    private enum NvidiaSmartReceiptFileAccess
    {
        Read = 0,
        Replace,
        Delete
    }

    private enum SmartPathPresence
    {
        Absent = 0,
        Present,
        Unknown
    }

    private enum NvidiaSmartMutationCanaryReceiptLoadStatus
    {
        Loaded = 0,
        NoEvidence,
        EvidenceInvalid,
        MultipleEvidenceRoots
    }

    /// <summary>
    /// Sequential layout keeps the declared field order, so reordering or inserting fields breaks
    /// the match with the native record; size and file index each arrive as separate high and low
    /// 32-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NvidiaSmartByHandleFileInformation
    {
        public FileAttributes FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NvidiaSmartFileDispositionInformation
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool DeleteFile;
    }
}

/// <summary>
/// Value is held as a string whatever ValueType says; SettingNameInfo is optional and defaults to
/// null.
/// </summary>
internal sealed record NvidiaNipProfileSetting(
    uint SettingId,
    NvidiaDrsSettingValueType ValueType,
    string Value,
    string? SettingNameInfo = null);

/// <summary>
/// Keyed by setting id, so each id maps to at most one setting.
/// </summary>
internal sealed record NvidiaNipProfileParseResult(
    IReadOnlyDictionary<uint, NvidiaNipProfileSetting> Settings);
