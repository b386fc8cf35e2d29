using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Bounded observation of the bytes read from the selected storport.inf document.
/// </summary>
public sealed record StoragePortInfDocumentContent
{
    /// <summary>Constructs the immutable observation payload.</summary>
    public StoragePortInfDocumentContent(
        bool CompleteContentObserved,
        long? RequestedBytes,
        long AcquiredBytes,
        int RetainedBytes,
        string? Sha256,
        string? InitialStateSha256,
        string? BeforeStateSha256,
        string? AfterStateSha256,
        string? FinalStateSha256,
        int ReadCalls,
        string? FailureStage,
        string? ExceptionType,
        bool CancellationObserved)
    {
        // Values are stored exactly as given; nothing here checks that AcquiredBytes stays within
        // RequestedBytes or that RetainedBytes stays within AcquiredBytes, so callers that need
        // those bounds must enforce them.
        this.CompleteContentObserved = CompleteContentObserved;
        this.RequestedBytes = RequestedBytes;
        this.AcquiredBytes = AcquiredBytes;
        this.RetainedBytes = RetainedBytes;
        this.Sha256 = Sha256;
        // The four state hashes are separate slots so a caller can compare snapshots taken at
        // different points; any of them may be null when that point was never reached, and a null
        // must not be read as a match.
        this.InitialStateSha256 = InitialStateSha256;
        this.BeforeStateSha256 = BeforeStateSha256;
        this.AfterStateSha256 = AfterStateSha256;
        this.FinalStateSha256 = FinalStateSha256;
        // ReadCalls may be zero with AcquiredBytes zero when the read failed before the first
        // call; FailureStage and ExceptionType then hold the cause.
        this.ReadCalls = ReadCalls;
        this.FailureStage = FailureStage;
        this.ExceptionType = ExceptionType;
        this.CancellationObserved = CancellationObserved;
    }

    /// <summary>Whether exactly RequestedBytes were copied.</summary>
    public bool CompleteContentObserved { get; init; }

    /// <summary>Caller-requested byte count, when known.</summary>
    public long? RequestedBytes { get; init; }

    /// <summary>Total bytes copied.</summary>
    public long AcquiredBytes { get; init; }

    /// <summary>Bytes retained in the returned evidence.</summary>
    public int RetainedBytes { get; init; }

    /// <summary>SHA256 of the observed bytes, when available.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Initial state hash, when observed.</summary>
    public string? InitialStateSha256 { get; init; }

    /// <summary>State hash observed before reading.</summary>
    public string? BeforeStateSha256 { get; init; }

    /// <summary>State hash observed after all bytes were copied.</summary>
    public string? AfterStateSha256 { get; init; }

    /// <summary>Final state hash, when observed.</summary>
    public string? FinalStateSha256 { get; init; }

    /// <summary>Number of read calls.</summary>
    public int ReadCalls { get; init; }

    /// <summary>Machine-readable read failure class, when applicable.</summary>
    public string? FailureStage { get; init; }

    /// <summary>CLR exception type of an unexpected failure, when applicable.</summary>
    public string? ExceptionType { get; init; }

    /// <summary>Whether cancellation was observed.</summary>
    public bool CancellationObserved { get; init; }

    /// <summary>Deconstructs the observation into its constructor values.</summary>
    public void Deconstruct(
        out bool CompleteContentObserved,
        out long? RequestedBytes,
        out long AcquiredBytes,
        out int RetainedBytes,
        out string? Sha256,
        out string? InitialStateSha256,
        out string? BeforeStateSha256,
        out string? AfterStateSha256,
        out string? FinalStateSha256,
        out int ReadCalls,
        out string? FailureStage,
        out string? ExceptionType,
        out bool CancellationObserved)
    {
        // The out parameters follow the constructor order, so positional deconstruction mirrors
        // construction; keep both in step when adding a field.
        CompleteContentObserved = this.CompleteContentObserved;
        RequestedBytes = this.RequestedBytes;
        AcquiredBytes = this.AcquiredBytes;
        RetainedBytes = this.RetainedBytes;
        Sha256 = this.Sha256;
        InitialStateSha256 = this.InitialStateSha256;
        BeforeStateSha256 = this.BeforeStateSha256;
        AfterStateSha256 = this.AfterStateSha256;
        FinalStateSha256 = this.FinalStateSha256;
        ReadCalls = this.ReadCalls;
        FailureStage = this.FailureStage;
        ExceptionType = this.ExceptionType;
        CancellationObserved = this.CancellationObserved;
    }
}

/// <summary>
/// Non-mutating observation of the section declarations in storport.inf. A present declaration
/// is not itself proof of runtime service.
/// </summary>
public sealed record StoragePortInfDeclarationRead
{
    /// <summary>Constructs the immutable non-mutating declaration observation result.</summary>
    public StoragePortInfDeclarationRead(
        DateTimeOffset StartedAtUtc,
        DateTimeOffset CompletedAtUtc,
        StoragePortInfDocumentRead Document,
        string? QueriedSectionSha256,
        Interop.StoragePortInfSnapshotReport? OwnedSnapshot,
        Interop.StoragePortInfSectionQueryReport? SectionQuery,
        IReadOnlyList<string> Issues)
    {
        // Issues is stored by reference, not copied; a list the caller changes later changes
        // Issues.Count and so HasConsistentCapturedSectionQuery.
        this.StartedAtUtc = StartedAtUtc;
        this.CompletedAtUtc = CompletedAtUtc;
        this.Document = Document;
        this.QueriedSectionSha256 = QueriedSectionSha256;
        this.OwnedSnapshot = OwnedSnapshot;
        this.SectionQuery = SectionQuery;
        this.Issues = Issues;
    }

    /// <summary>UTC beginning of this immutable observation.</summary>
    public DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>UTC completion time of this observation.</summary>
    public DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>Identity and source-observation state for the opened document.</summary>
    public StoragePortInfDocumentRead Document { get; init; }

    /// <summary>SHA256 of the queried section, when available.</summary>
    public string? QueriedSectionSha256 { get; init; }

    /// <summary>Owned setupapi snapshot report, when captured.</summary>
    public Interop.StoragePortInfSnapshotReport? OwnedSnapshot { get; init; }

    /// <summary>Section query report, when performed.</summary>
    public Interop.StoragePortInfSectionQueryReport? SectionQuery { get; init; }

    /// <summary>Read or consistency issues.</summary>
    public IReadOnlyList<string> Issues { get; init; }

    /// <summary>Whether the selected document and the complete section enumeration agree.</summary>
    public bool HasConsistentCapturedSectionQuery
    {
        // This is computed on each read rather than stored, so a with-expression that replaces
        // Document, OwnedSnapshot, SectionQuery or Issues also changes the result.
        get
        {
            // The section query counts as consistent only when all four checks hold; a null
            // snapshot or query report yields false, because a null-conditional compared with true
            // is false rather than null.
            return Document.HasConsistentSelectedInfDocument
                && OwnedSnapshot?.ConsistentQuery == true
                && SectionQuery?.CompleteSectionQuery == true
                && Issues.Count == 0;
        }
    }

    /// <summary>Always false for this declaration source: it is not a runtime Services enumeration.</summary>
    public bool EffectiveServiceGraphComplete => false;

    /// <summary>Always false: runtime proof is outside this capture path.</summary>
    public bool RuntimeMiniportProven => false;

    /// <summary>Always false.</summary>
    public bool IoLatencyCapConsumerProven => false;

    /// <summary>Always false, even without issues.</summary>
    public bool NativeQualified => false;

    /// <summary>Always false; this type has no mutation method.</summary>
    public bool MutationAuthorized => false;

    /// <summary>Always false; this type grants no UI exposure.</summary>
    public bool UIUnlocked => false;

    /// <summary>Deconstructs the observation into its constructor values.</summary>
    public void Deconstruct(
        out DateTimeOffset StartedAtUtc,
        out DateTimeOffset CompletedAtUtc,
        out StoragePortInfDocumentRead Document,
        out string? QueriedSectionSha256,
        out Interop.StoragePortInfSnapshotReport? OwnedSnapshot,
        out Interop.StoragePortInfSectionQueryReport? SectionQuery,
        out IReadOnlyList<string> Issues)
    {
        // The out parameters follow the constructor order; the constant false flags below are not
        // part of the deconstruction.
        StartedAtUtc = this.StartedAtUtc;
        CompletedAtUtc = this.CompletedAtUtc;
        Document = this.Document;
        QueriedSectionSha256 = this.QueriedSectionSha256;
        OwnedSnapshot = this.OwnedSnapshot;
        SectionQuery = this.SectionQuery;
        Issues = this.Issues;
    }
}
