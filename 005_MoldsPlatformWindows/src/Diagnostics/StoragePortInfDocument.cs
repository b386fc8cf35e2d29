/*
 * Captures one read of a storage port INF document and hands out its bytes only when the read
 * passes its checks. StoragePortInfDocumentRead holds before and after snapshots of the selected
 * binding and driver-store location, hashed paths and check flags. Its
 * HasConsistentSelectedInfDocument property combines these into one verdict.
 * StoragePortInfDocumentAcquisition owns the read content, checks that verdict on each copy
 * request, and releases the content in Dispose.
 */
namespace Molds.Platform.Windows.Diagnostics;

using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Security;

public sealed record StoragePortInfDocumentRead(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string? SelectedDeviceInstanceSha256,
    StoragePortServiceBinding? SelectedBinding,
    StoragePortServiceRead? BeforeBinding,
    StoragePortServiceRead? AfterBinding,
    StoragePortInfPackageLocationReport BeforeLocation,
    StoragePortInfPackageLocationReport AfterLocation,
    string? BeforeStorePathSha256,
    string? AfterStorePathSha256,
    bool NominalDriverStoreContained,
    StoragePortInfDocumentOpen FileOpen,
    StoragePortInfDocumentContent Content,
    bool SelectedBindingUnchanged,
    bool MappingUnchanged,
    bool FinalFileStateUnchanged,
    bool DisposeRequested,
    string? CleanupExceptionType,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// True only when every stability and containment flag holds, the open matched the nominal
    /// path, complete content was seen, disposal was requested without a cleanup exception, and no
    /// issue was recorded; a single issue string makes it false.
    /// </summary>
    public bool HasConsistentSelectedInfDocument =>
        SelectedBindingUnchanged
        && MappingUnchanged
        && FinalFileStateUnchanged
        && NominalDriverStoreContained
        && FileOpen?.NominalPathMatched == true
        && Content?.CompleteContentObserved == true
        && DisposeRequested
        && CleanupExceptionType is null
        && Issues.Count == 0;

    public bool HasCompleteSelectedDDInstallProperties =>
        SelectedBindingUnchanged
        && SelectedBinding is
        {
            // A null SelectedBinding, or either section status that is not exactly
            // "ObservedSectionToken", fails the pattern.
            DriverInfSection.ReadStatus: "ObservedSectionToken",
            DriverInfSectionExtension.ReadStatus: "ObservedSectionToken"
        };

    /// <summary>
    /// These five properties are fixed at false, whatever the record's fields hold.
    /// </summary>
    public bool NativeQualified => false;
    public bool MiniportConsumerProven => false;
    public bool RegistryOriginalAcquired => false;
    public bool MutationAuthorized => false;
    public bool Atomic => false;
};

/// <summary>
/// One driver-store location query for the published INF: its outcome, the published name asked
/// for, a SHA-256 of the returned path (never the path itself) and the native error, if any.
/// </summary>
public sealed record StoragePortInfPackageLocationReport(
    string ReadStatus,
    string PublishedName,
    string? LocationSha256,
    int? NativeError);

internal sealed class StoragePortInfDocumentAcquisition
    : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose; null when no content was supplied.
    /// </summary>
    private readonly WindowsTrustFileContentRead? content;

    public StoragePortInfDocumentAcquisition(
        StoragePortInfDocumentRead report,
        WindowsTrustFileContentRead? ownedContent)
    {
        content = ownedContent;
        Report = report;
    }

    internal StoragePortInfDocumentRead Report { get; }

    internal byte[]? CopyDocumentBytes()
    {
        // An inconsistent report yields null even when content exists; otherwise the result is
        // whatever CopyBytes returns, or null if no content is held.
        return Report.HasConsistentSelectedInfDocument
            ? content?.CopyBytes()
            : null;
    }

    public void Dispose()
    {
        content?.Dispose();
    }
}
