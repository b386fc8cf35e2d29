/*
 * Turns raw file-stream enumeration results into validated inventories of one file's data streams,
 * then checks them against a captured file binding. Acquire builds a before and an after inventory
 * from one observation, each through From, which rejects incomplete or failed native queries.
 * Validate is then called with the expected binding: it checks each inventory on its own, then
 * checks that the stream list stayed the same between the two. The records refuse unknown JSON
 * members, and every rejection is an InvalidDataException.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineStreamInventory
{
    public required long StartedTimestamp { get; init; }
    public required long EndedTimestamp { get; init; }
    public required ApplicationIniFileBinding BeforeFile { get; init; }
    public required ApplicationIniFileBinding AfterFile { get; init; }
    public required IReadOnlyList<ApplicationQuarantineStreamEntry> Entries { get; init; }

    internal static ApplicationQuarantineStreamInventory From(
        WindowsTrustFileStreamsRead read,
        ApplicationIniFileObservation file,
        string path)
    {
        // Accepts 1 to 5 FileStreamInfo queries. Only the last may succeed, with a nonzero result
        // and no error. Each earlier query must have returned 0 with error 122 or 234, the Win32
        // buffer-too-small codes, so three queries mean two retries followed by success.
        if (read is null || !read.CompleteFileStreamsObserved || read.Before is null || read.After is null || read.Queries.Count is < 1 or > 5 || read.Queries.Any(q => q.Native.InformationClass != (int)FileInfoByHandleClass.FileStreamInfo || !q.Native.BufferIntact || q.Native.ExceptionType is not null) ||
            read.Queries[read.Queries.Count - 1].Native.NativeResult is null or 0 ||
            read.Queries[read.Queries.Count - 1].Native.Win32Error is not null ||
            read.Queries.Take(read.Queries.Count - 1).Any(q => q.Native.NativeResult != 0 || q.Native.Win32Error is not (122 or 234)))
        {
            throw new InvalidDataException("Stream enumeration was incomplete or unsupported.");
        }

        // Both bindings take the same context, path and bytes and differ only in the before or
        // after acquisition, so Validate can require both to equal a single binding.
        return new ApplicationQuarantineStreamInventory
        {
            StartedTimestamp = read.StartedTimestamp,
            EndedTimestamp = read.EndedTimestamp,
            BeforeFile = ApplicationIniFileBinding.BindAcquired(
                file.Context, path, file.Bytes, read.Before),
            AfterFile = ApplicationIniFileBinding.BindAcquired(
                file.Context, path, file.Bytes, read.After),
            Entries = Array.AsReadOnly(
                read.Streams.Select(s => new ApplicationQuarantineStreamEntry
                {
                    Name = s.Name,
                    Size = s.Size,
                    AllocationSize = s.AllocationSize
                }).ToArray())
        };
    }

    internal void Validate(ApplicationIniFileBinding file)
    {
        // Bindings are compared with record equality, and Entries must hold 1 to 256 streams.
        if (StartedTimestamp < 0 || EndedTimestamp < StartedTimestamp ||
            BeforeFile != file || AfterFile != file || Entries is null ||
            Entries.Count is < 1 or > 256)
        {
            throw new InvalidDataException(
                "Stream inventory identity,interval or completeness differs from its file original.");
        }

        // Names must be unique ignoring case, so two streams whose names differ only in case are
        // rejected.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Entries)
        {
            // Name length is checked in UTF-16 bytes: 8192 characters give 16384 and pass, while
            // 8193 give 16386 and fail.
            if (entry is null || string.IsNullOrEmpty(entry.Name) ||
                entry.Name.Contains('\0') || entry.Name.Length * 2L > 16384 ||
                entry.Size < 0 || entry.AllocationSize < 0 || !names.Add(entry.Name))
            {
                throw new InvalidDataException(
                    "Stream inventory contains ambiguous or unsupported material.");
            }
        }

        // The default data stream must be present and must match the binding's length and
        // allocation size. Case-insensitive uniqueness leaves at most one ordinal match, so
        // SingleOrDefault cannot throw here.
        var data = Entries.SingleOrDefault(x => x.Name == "::$DATA");
        if (data is null || data.Size != file.Length || data.AllocationSize != file.AllocationSize)
        {
            throw new InvalidDataException(
                "Stream inventory does not match the captured default data stream.");
        }
    }

    /// <summary>
    /// Fixed text replaces the record's generated ToString, so no member values are printed.
    /// </summary>
    public override string ToString() => "Captured file stream inventory (not recovery authority)";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineStreamEvidence
{
    public required ApplicationQuarantineStreamInventory BeforeContent { get; init; }
    public required ApplicationQuarantineStreamInventory AfterContent { get; init; }

    /// <summary>
    /// Both inventories share read.File and path, so a valid pair binds to the same file.
    /// </summary>
    internal static ApplicationQuarantineStreamEvidence Acquire(
        ApplicationIniFileStreamsObservation read, string path)
    {
        return new ApplicationQuarantineStreamEvidence
        {
            BeforeContent = ApplicationQuarantineStreamInventory.From(read.Before, read.File, path),
            AfterContent = ApplicationQuarantineStreamInventory.From(read.After, read.File, path)
        };
    }

    internal void Validate(ApplicationIniFileBinding file)
    {
        if (BeforeContent is null || AfterContent is null)
        {
            throw new InvalidDataException("Bracketing stream observations are missing.");
        }
        BeforeContent.Validate(file);
        AfterContent.Validate(file);
        // The before read must end no later than the after read starts. Both stream lists, sorted
        // ordinally by name, must also match element by element under the entries' default
        // equality.
        if (BeforeContent.EndedTimestamp > AfterContent.StartedTimestamp ||
            !BeforeContent.Entries.OrderBy(x => x.Name, StringComparer.Ordinal)
                .SequenceEqual(AfterContent.Entries.OrderBy(x => x.Name, StringComparer.Ordinal)))
        {
            throw new InvalidDataException(
                "Stream inventory changed across the content read interval.");
        }
    }

    public override string ToString() =>
        "Bracketing stream metadata (named stream contents and security not acquired)";
}

/// <summary>
/// Pairs a directory observation with the relative path it was read from.
/// </summary>
internal sealed record ApplicationQuarantineDirectoryRead(
    string RelativePath, ApplicationDirectoryObservation Observation);

/// <summary>
/// Describes a failed acquisition by stage and kind labels, an HResult and an optional native error
/// code.
/// </summary>
internal sealed record ApplicationQuarantineAcquisitionFailure(
    string Stage, string Kind, int HResult, int? NativeError);
