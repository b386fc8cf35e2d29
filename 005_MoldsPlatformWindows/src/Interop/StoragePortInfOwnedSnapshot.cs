/*
 * Stages a caller-supplied INF document as a file in a newly created temporary subdirectory, runs
 * a caller query against that file's path, and then removes what it created. Read copies and
 * hashes the input, writes it with CreateNew, and opens a read lease through the open delegate. It
 * observes the content once before the query and once after it, and compares both observations
 * with the acquired hash and file state. Failures from every stage are collected into issues and
 * rethrown after cleanup. A result is returned only when no failure occurred, and its query value
 * is kept only when the report is consistent.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Interop;

public sealed record StoragePortInfSnapshotReport(
    int InputBytes,
    string InputSha256,
    bool CreatedOwnDirectory,
    bool CreatedOwnFile,
    bool OpenedReadLease,
    bool BeforeContentMatched,
    bool AfterContentMatched,
    bool FileStateUnchanged,
    bool ParserInvoked,
    bool LeaseDisposeRequested,
    bool OwnFileDeleted,
    bool OwnDirectoryDeleted,
    bool UnexpectedFilesPreserved,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Issues also receives cleanup and final-snapshot problems, so any of them makes the query
    /// inconsistent even when both digests matched.
    /// </summary>
    public bool ConsistentQuery => BeforeContentMatched && AfterContentMatched &&
        FileStateUnchanged && ParserInvoked && LeaseDisposeRequested && Issues.Count == 0;
    /// <summary>
    /// Constant false: consistency is inferred from matching observations taken around the query,
    /// not from one indivisible read.
    /// </summary>
    public bool Atomic => false;
}

/// <summary>
/// Query holds default unless Report.ConsistentQuery was true when the result was built.
/// </summary>
internal sealed record StoragePortInfSnapshotRead<T>(
    StoragePortInfSnapshotReport Report,
    T? Query);

internal static class StoragePortInfOwnedSnapshot
{
    internal static StoragePortInfSnapshotRead<T> Read<T>(
        byte[] document,
        string expectedSha256,
        Func<string,CancellationToken,T> query,
        Func<string,CancellationToken,WindowsTrustFileOpenResult> open,
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.ReadFileRangeCall read,
        WindowsTrustVerifier.DriveTypeCall driveType,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(information);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(driveType);
        // Accepts 1 to 2097152 bytes; the same limit is passed to every ObserveContent call below.
        if (document.Length is < 1 or > 2097152)
            throw new ArgumentException(
                "A bounded acquired INF document is required.",nameof(document));
        // The clone is hashed and written, so later changes to the caller's array cannot affect
        // the staged file; the finally block clears it. Convert.ToHexString yields uppercase hex
        // and the comparison is ordinal, so a lowercase expectedSha256 is rejected.
        byte[] bytes=(byte[])document.Clone();string hash=Convert.ToHexString(
            SHA256.HashData(bytes));
        if (!string.Equals(hash,expectedSha256,StringComparison.Ordinal))
        {Array.Clear(bytes);throw new ArgumentException(
            "The acquired document hash must match.",nameof(expectedSha256));}
        // These locals live outside the try so that the finally block and the report can see how
        // far staging got.
        DirectoryInfo? owner=null;string? file=null;WindowsTrustFileOpenResult? snapshot=null;
        WindowsTrustFileDigestRead? beforeDigest=null,afterDigest=null;
        bool createdDirectory=false,createdFile=false,lease=false,query_called=false;
        bool fileDeleted=false,directoryDeleted=false,preserved=false;
        var issues=new List<string>();T? queryValue=default;Exception? failure=null;
        try
        {
            token.ThrowIfCancellationRequested();
            string tempRoot=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            // tempPath[..3] takes the drive root, for example "C:\"; a shorter path throws there
            // and is recorded as a staging failure.
            if (!WindowsTrustVerifier.TryReadFilePath(tempRoot,out var tempPath) ||
                driveType(tempPath[..3])!=3u || !PlainDirectoryChain(tempRoot))
                throw new IOException("Unsupported temporary-directory context.");
            // The flag is set at once so that directory removal is still attempted if a later step
            // throws.
            owner=Directory.CreateTempSubdirectory("MoldsStorageInf-");createdDirectory=true;
            // The new directory must sit directly under the checked temp root, compared
            // case-insensitively, and its whole chain must stay free of reparse points.
            if (!string.Equals(owner.Parent?.FullName.TrimEnd('\\'),tempRoot,StringComparison.OrdinalIgnoreCase) ||
                !PlainDirectoryChain(owner.FullName))throw new IOException(
                    "Unexpected owned temporary-directory context.");
            file=Path.Combine(owner.FullName,"captured.inf");
            token.ThrowIfCancellationRequested();
            // CreateNew fails if the name already exists, and Flush(true) pushes the bytes to disk
            // before the lease is opened.
            using(var writer=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {createdFile=true;writer.Write(bytes);writer.Flush(true);}
            token.ThrowIfCancellationRequested();
            snapshot=open(file,token)??throw new InvalidDataException("No snapshot open result.");
            if (snapshot.Lease is null || snapshot.Report.FailureStage is not null ||
                snapshot.Report.ValidationError is not null || snapshot.Report.ExceptionType is not null ||
                !snapshot.Report.NominalPathMatched)throw new InvalidDataException(
                    "Snapshot read lease unavailable.");
            // The before observation must match length and hash, and its initial state must equal
            // the state the open reported, or the query is never run.
            using(var before=snapshot.Lease.ObserveContent(2097152,information,read,token))
            {if (!Matches(before,bytes.Length,hash) || snapshot.Report.InitialInformation?.State!=
                before.Report.InitialInformation?.State)throw new InvalidDataException(
                    "Snapshot readback differs from acquired bytes.");beforeDigest=before.Report.Digest;}
            token.ThrowIfCancellationRequested();
            // query_called is set before the call, so a query that throws still triggers the state
            // check further down.
            query_called=true;queryValue=query(file,token);
        }
        catch(Exception ex) when(ex is not OutOfMemoryException)
        {Fail("STAGING_OR_QUERY",ex,issues,ref failure);}
        finally
        {
            WindowsTrustReadFileLease? retainingLease=snapshot?.Lease;
            if (retainingLease is not null)try
            {
                // CancellationToken.None lets the final observation run even after the caller
                // cancels.
                using var after=retainingLease.ObserveContent(2097152,information,read,CancellationToken.None);
                afterDigest=after.Report.Digest;
                if (!Matches(after,bytes.Length,hash))issues.Add("FINAL_SNAPSHOT_CONTENT_UNACQUIRED_OR_CHANGED");
            }
            catch(Exception ex) when(ex is not OutOfMemoryException)
            {Fail("FINAL_SNAPSHOT",ex,issues,ref failure);}
            // Disposal counts as requested even when Dispose throws; that exception is added to
            // the failures.
            if (snapshot is not null){lease=true;try{snapshot.Dispose();}catch(Exception ex) when(
                ex is not OutOfMemoryException){Fail("LEASE_CLEANUP",ex,issues,ref failure);}}
            try
            {
                // Cleanup is permitted only when two complete observations are
                // identical and match the acquired bytes. Changed objects remain preserved.
                if (createdFile && file is not null && owner is not null &&
                    beforeDigest?.CompleteFileObserved==true && afterDigest?.CompleteFileObserved==true &&
                    beforeDigest.Sha256==hash && afterDigest.Sha256==hash && beforeDigest.After?.State==afterDigest.After?.State &&
                    PlainDirectoryChain(owner.FullName) && (File.GetAttributes(file)&FileAttributes.ReparsePoint)==0)
                {
                    // The file is reopened and its identity rechecked against the after state
                    // right before deletion, so that a file replaced in the meantime is left in
                    // place.
                    using(var cleanup=open(file,CancellationToken.None))
                    {
                    if (cleanup.Lease is null || cleanup.Report.FailureStage is not null ||
                        cleanup.Report.ValidationError is not null || cleanup.Report.ExceptionType is not null ||
                        !cleanup.Report.NominalPathMatched || cleanup.Report.InitialInformation?.State!=afterDigest.After?.State)
                        throw new InvalidDataException("Owned snapshot identity changed before cleanup.");
                    using(var recheck=cleanup.Lease.ObserveContent(2097152,information,read,CancellationToken.None))
                        if (!Matches(recheck,bytes.Length,hash) || recheck.Report.InitialInformation?.State
                            !=afterDigest.After?.State || recheck.Report.Digest?.After?.State!=afterDigest.After?.State)
                            throw new InvalidDataException("Owned snapshot changed before cleanup.");
                    }
                    // fileDeleted reflects whether the path still exists after Delete, not merely
                    // that Delete returned.
                    File.Delete(file);fileDeleted=!File.Exists(file);}
                // The directory is deleted non-recursively and only when empty, so a preserved
                // file or any unexpected entry keeps it and sets preserved.
                if (owner is not null && PlainDirectoryChain(owner.FullName))
                {preserved=Directory.EnumerateFileSystemEntries(owner.FullName).Any();
                    if (!preserved){Directory.Delete(owner.FullName,false);directoryDeleted=true;}}
            }
            catch(Exception ex) when(ex is not OutOfMemoryException){issues.Add(
                "OWN_SNAPSHOT_CLEANUP:"+ex.GetType().Name);}
            Array.Clear(bytes);
        }
        bool beforeMatch=beforeDigest?.CompleteFileObserved==true && beforeDigest.Sha256==hash;
        bool afterMatch=afterDigest?.CompleteFileObserved==true && afterDigest.Sha256==hash;
        // Both observations must agree: the state after the first must equal the state before the
        // second, and the final states must match, so any change made during the query fails this.
        bool state=beforeMatch && afterMatch && beforeDigest!.After?.State==afterDigest!.Before?.State &&
            beforeDigest.After?.State==afterDigest.After?.State;
        if (query_called && !state)issues.Add("QUERY_SNAPSHOT_IDENTITY_OR_STATE_CHANGED");
        // Covers cancellation that never surfaced as an exception, such as a token cancelled after
        // the query returned; an existing cancellation, even nested in an aggregate, is not added
        // twice.
        if (token.IsCancellationRequested && failure is not OperationCanceledException &&
            !(failure is AggregateException aggregate &&
                aggregate.Flatten().InnerExceptions.Any(x=>x is OperationCanceledException)))
            Fail("ORIGIN_CANCELLED",new OperationCanceledException(token),issues,ref failure);
        // Rethrows with the original stack trace, so any failure means no report is returned.
        if (failure is not null)ExceptionDispatchInfo.Capture(failure).Throw();
        var report=new StoragePortInfSnapshotReport(document.Length,hash,createdDirectory,createdFile,
            snapshot?.Lease is not null,beforeMatch,afterMatch,state,query_called,
            lease,fileDeleted,directoryDeleted,preserved,Array.AsReadOnly(issues.ToArray()));
        return new(report,report.ConsistentQuery?queryValue:default);
    }

    /// <summary>
    /// Walks from the path up to its root; a missing directory or any reparse point at any level
    /// returns false.
    /// </summary>
    private static bool PlainDirectoryChain(string path)
    {for(DirectoryInfo? d=new(path);d is not null;d=d.Parent)
        if (!d.Exists ||(d.Attributes&FileAttributes.ReparsePoint)!=0)return false;return true;}
    /// <summary>
    /// Requires a complete observation whose retained byte count and SHA-256 both equal the
    /// acquired values.
    /// </summary>
    private static bool Matches(WindowsTrustFileContentRead value,int bytes,string hash)=>value.Report.
        CompleteContentObserved && value.Report.RetainedBytes==bytes &&
        value.Report.Digest?.Sha256==hash;
    /// <summary>
    /// The first failure is kept as-is; each later one wraps the running value, so three failures
    /// become AggregateException(AggregateException(e1, e2), e3).
    /// </summary>
    private static void Fail(string stage,Exception e,List<string> issues,ref Exception? failure)
    {issues.Add(stage+":"+e.GetType().Name);failure=failure is null ? e :new AggregateException(failure,e);}
}
