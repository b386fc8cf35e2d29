/*
 * Acquires the original content of one quarantined ordinary file into an immutable envelope
 * record, validates such envelopes, and checks whole selections of acquired items before a
 * restore. Each of the four acquisition methods reads the source path through a transport, binds
 * the bytes to a file identity and stores them as canonical base64. Schema 1 holds bytes only,
 * schema 2 adds stream evidence, schema 3 adds security evidence, and schema 4 adds the parent and
 * destination observations taken around the read. ValidateMaterial enforces the schema rules, and
 * the selection validators then check many envelopes together for bounds, duplicates, context,
 * overlapping paths and aliasing with preference files.
 */
namespace Molds.Platform.Windows.Apps;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Security;

/// <summary>
/// Acquired original content and evidence of one quarantined file, immutable once created.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineFileOriginal
{
    /// <summary>Schema-4 default-data-stream native file-object coverage.</summary>
    internal const string NamespaceCoverage =
        "DefaultDataStreamContentAndStreamMetadataAndOwnerGroupDaclAndNamespaceObservations";

    /// <summary>Default-data-stream bytes only.</summary>
    internal const string DefaultStreamCoverage = "DefaultDataStreamOnly";

    /// <summary>
    /// One-handle default-data-stream content plus every observed stream name,kind,
    /// size,allocation,attribute and fingerprint.
    /// </summary>
    internal const string StreamMetadataCoverage = "DefaultDataStreamContentAndStreamMetadata";

    /// <summary>
    /// The stream coverage plus the native file owner/group/DACL present in the Win32
    /// security-descriptor transport.
    /// </summary>
    internal const string SecuritySubsetCoverage = "DefaultDataStreamContentAndStreamMetadataAndOwnerGroupDacl";

    /// <summary>
    /// Cap on file envelopes per selection, counted in ValidateSelectionIdentities across
    /// standalone envelopes and the per-file items produced from acquired trees.
    /// </summary>
    internal const int MaximumSelectedFiles = 64;

    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes, summed over FileBinding.Length of every counted envelope
    /// in checked arithmetic.
    /// </summary>
    internal const long MaximumSelectedContentBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Base64 length of a 4 MiB payload with padding: (4,194,304 + 2) / 3 = 1,398,102 groups of 4
    /// characters, which is 5,592,408 characters; Decode rejects longer text before it decodes
    /// anything.
    /// </summary>
    private const int MaximumEncodedCharacters = 4 * ((4 * 1024 * 1024 + 2) / 3);

    /// <summary>
    /// Null arguments, bad paths, an existing envelope and a bad clock throw before the try block.
    /// After that, the listed exception types become a failure result tagged with the current
    /// stage, and cancellation is still thrown. On success the result carries the item with a
    /// schema-4 envelope attached.
    /// </summary>
    internal static ApplicationQuarantineFileObservation AcquireWithNamespace(
        ApplicationQuarantineSnapshot item,
        IApplicationIniFileSecurityTransport files,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation> sourceParent,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation> destination,
        IClock clock,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(sourceParent);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(clock);
        // An envelope already on the item is never replaced, so a stored original keeps the fields
        // it was acquired with.
        if (item.FileOriginal is not null)
        {
            throw new InvalidDataException("A preserved file original cannot acquire new namespace fields.");
        }

        ValidatePaths(item);
        token.ThrowIfCancellationRequested();
        // The clock must give a UTC-offset time after the Unix epoch, the same rule
        // ValidateMaterial applies to StartedAtUtc, so a bad clock fails here rather than
        // producing an envelope that later fails validation.
        DateTimeOffset startedUtc = clock.UtcNow;
        if (startedUtc <= DateTimeOffset.UnixEpoch || startedUtc.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("File namespace acquisition clock is unsupported.");
        }

        // A Stopwatch timestamp, separate from the wall clock, opens the monotonic interval
        // recorded in the Namespace record.
        long timestamp = Stopwatch.GetTimestamp();
        // These lists gather every parent and destination observation in call order, so a failure
        // result still reports what was read before the failing stage.
        List<ApplicationQuarantineDestinationObservation> sources = [];
        List<ApplicationQuarantineDestinationObservation> targets = [];
        ApplicationIniFileSecurityObservation? raw = null;
        ApplicationIniFileSecurityObservation? finalRaw = null;
        ApplicationQuarantineFileOriginal? acquired = null;
        // Each step assigns stage before it starts, so the catch reports the name of the step that
        // was running when the exception arose.
        string stage = "SourceParentBefore";
        try
        {
            // The first source-side observation must report the leaf as present, with no failure
            // stage, no exception, no cancellation and no handle closed at return; anything else
            // stops before content is requested.
            ApplicationQuarantineDestinationObservation sourceBefore = Observe(source: true);
            if (sourceBefore.Destination.State != WindowsTrustDestinationState.PresentObserved
                || sourceBefore.Destination.FailureStage is not null
                || sourceBefore.Destination.ExceptionType is not null
                || sourceBefore.Destination.CancellationObserved
                || sourceBefore.Destination.HandleClosedAtReturn)
            {
                throw new InvalidDataException("Source leaf presence is unavailable before content acquisition.");
            }

            // Exactly two leaf attribute queries are required, each with known attributes (neither
            // null nor uint.MaxValue), no Win32 error, no exception and none of the masked
            // attribute bits set.
            if (sourceBefore.Destination.LeafQueries.Count != 2
                || sourceBefore.Destination.LeafQueries.Any(q =>
                    q.Attributes is null or uint.MaxValue
                    || q.Win32Error is not null
                    || q.ExceptionType is not null
                    || (q.Attributes.Value & 0x00441450u) != 0))
            {
                throw new InvalidDataException("Source is not an observed stable ordinary file;content was not requested.");
            }
            // Bracket too: a directory,reparse point or leafless/cloud placeholder
            // cannot enter the bounded default-stream reader.
            if (sourceBefore.Destination.LeafQueries[0].Attributes
                != sourceBefore.Destination.LeafQueries[1].Attributes)
            {
                // Differing attributes between the two queries mean the leaf changed while it was
                // being observed, so the file is not read.
                throw new InvalidDataException("Source is not an observed stable ordinary file;content was not requested.");
            }

            // The destination is observed before any content is read, so the Namespace record can
            // show its state both before and after the file interval.
            stage = "DestinationBefore";
            ApplicationQuarantineDestinationEvidence destinationBefore = ApplicationQuarantineDestinationEvidence.Acquire(
                item.QuarantinePath,
                Observe(source: false));
            stage = "FileOriginal";
            long fileStarted = Stopwatch.GetTimestamp();
            // raw is the outer variable, so a later failure result still includes this first
            // security read.
            raw = files.ObserveWithSecurity(item.OriginalPath, token);
            // The 4 MiB bound (4,194,304 bytes) matches the one Decode enforces, so any content
            // accepted here can be stored and read back.
            if (raw?.Streams.File?.Bytes is null || raw.Streams.File.Bytes.Length > 4 * 1024 * 1024)
            {
                throw new InvalidDataException("Selected file content is incomplete or exceeds its bound.");
            }

            token.ThrowIfCancellationRequested();
            // original is the byte sequence that gets base64-encoded and later compared, byte for
            // byte, with the final read.
            byte[] original = raw.Streams.File.Bytes.ToArray();
            ApplicationIniFileBinding binding = ApplicationIniFileBinding.BindAcquired(
                raw.Streams.File.Context,
                item.OriginalPath,
                original,
                raw.Streams.File.Information);
            // The first envelope is an ordinary schema-3 record. Assigning it to acquired lets a
            // failure in any later stage still report the content that was read.
            acquired = new ApplicationQuarantineFileOriginal
            {
                SchemaVersion = 3,
                Coverage = SecuritySubsetCoverage,
                StartedAtUtc = startedUtc,
                CompletedAtUtc = clock.UtcNow,
                OriginalBase64 = Convert.ToBase64String(original),
                FileBinding = binding,
                StreamEvidence = ApplicationQuarantineStreamEvidence.Acquire(raw.Streams, item.OriginalPath),
                SecurityEvidence = ApplicationQuarantineSecurityEvidence.Acquire(raw, binding),
            };
            // Validating the schema-3 envelope before the namespace steps round-trips
            // OriginalBase64 through Decode and checks the binding and evidence against the item.
            acquired.ValidateMaterial(item);
            stage = "SourceParentBeforeValidation";
            // The source-parent evidence pairs the source observation taken before the read with
            // the binding of the bytes that were actually read.
            ApplicationQuarantineSourceParentEvidence sourceParentBefore =
                ApplicationQuarantineSourceParentEvidence.Acquire(item.OriginalPath, binding, sourceBefore);

            stage = "FileRevalidation";
            // A second full read of the same path checks that nothing changed between the first
            // read and the namespace observations.
            finalRaw = files.ObserveWithSecurity(item.OriginalPath, token)
                ?? throw new InvalidDataException("Final file observation is missing.");
            token.ThrowIfCancellationRequested();
            ApplicationIniFileObservation? finalFile = finalRaw.Streams.File;
            if (finalFile?.Bytes is null || finalFile.Bytes.Length > 4 * 1024 * 1024)
            {
                throw new InvalidDataException("Final file bytes are unavailable or exceed their bound.");
            }

            ApplicationIniFileBinding finalBinding = ApplicationIniFileBinding.BindAcquired(
                finalFile.Context,
                item.OriginalPath,
                finalFile.Bytes,
                finalFile.Information);
            ApplicationQuarantineStreamEvidence finalStreams =
                ApplicationQuarantineStreamEvidence.Acquire(finalRaw.Streams, item.OriginalPath);
            ApplicationQuarantineSecurityEvidence finalSecurity =
                ApplicationQuarantineSecurityEvidence.Acquire(finalRaw, finalBinding);
            // The final stream and security evidence are checked against the first binding, not
            // the final one, so they must describe the same file object that was first read.
            finalStreams.Validate(binding);
            finalSecurity.Validate(binding);
            finalSecurity.ValidateStreamInterval(finalStreams);
            // Both the identity and every byte of the final read must match the first read. Any
            // change during the namespace preparation fails the whole acquisition.
            if (finalBinding != binding || !finalFile.Bytes.AsSpan().SequenceEqual(original))
            {
                throw new InvalidDataException("File changed across namespace preparation.");
            }

            // fileEnded is taken after the revalidation, so the recorded file interval covers both
            // reads.
            long fileEnded = Stopwatch.GetTimestamp();
            stage = "DestinationAfter";
            ApplicationQuarantineDestinationEvidence destinationAfter = ApplicationQuarantineDestinationEvidence.Acquire(
                item.QuarantinePath,
                Observe(source: false));
            stage = "SourceParentAfter";
            // The after-evidence comes from a new source observation but reuses the first binding,
            // so it is checked against the same file identity as the before-evidence.
            ApplicationQuarantineSourceParentEvidence sourceParentAfter =
                ApplicationQuarantineSourceParentEvidence.Acquire(
                    item.OriginalPath,
                    binding,
                    Observe(source: true));
            // The four Stopwatch timestamps are taken in order: start, file start, file end, end.
            // The before and after observations bracket the file interval.
            ApplicationQuarantineFileNamespace space = new()
            {
                SchemaVersion = 1,
                Coverage = "SourceParentAndDestinationObservationsAroundFileOriginal",
                StartedTimestamp = timestamp,
                FileStartedTimestamp = fileStarted,
                FileEndedTimestamp = fileEnded,
                EndedTimestamp = Stopwatch.GetTimestamp(),
                SourceBefore = sourceParentBefore,
                SourceAfter = sourceParentAfter,
                DestinationBefore = destinationBefore,
                DestinationAfter = destinationAfter,
                FinalStreams = finalStreams,
                FinalSecurity = finalSecurity,
            };
            stage = "Envelope";
            // The with-expression derives a schema-4 envelope from the schema-3 one and keeps its
            // content and first-read evidence. acquired itself is left at schema 3, so a failure
            // from here on reports the schema-3 record.
            ApplicationQuarantineFileOriginal envelope = acquired with
            {
                SchemaVersion = 4,
                Coverage = NamespaceCoverage,
                CompletedAtUtc = clock.UtcNow,
                Namespace = space,
            };
            // For schema 4, ValidateMaterial also runs Namespace.Validate against the item and
            // this envelope.
            envelope.ValidateMaterial(item);
            token.ThrowIfCancellationRequested();
            // The success result pairs the item carrying the new envelope with a null failure.
            return Result(item with { FileOriginal = envelope }, null);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or SecurityException or ArgumentException or Win32Exception)
        {
            // Cancellation takes priority over failure reporting: if the token is cancelled, the
            // method throws instead of returning a failure.
            token.ThrowIfCancellationRequested();
            // The native code is the Win32Exception code or, for an HRESULT whose high 16 bits are
            // 0x8007, its low 16 bits. For example, 0x80070005 yields 5; any other exception gets
            // null.
            return Result(null, new ApplicationQuarantineAcquisitionFailure(
                stage,
                ex.GetType().Name,
                ex.HResult,
                ex is Win32Exception win32 ? win32.NativeErrorCode
                    : ex.HResult >>> 16 == 0x8007 ? ex.HResult & 0xFFFF
                    : null));
        }

        // Captures startedUtc, raw, acquired, finalRaw and both lists from the enclosing method,
        // reads the clock again for the completion time, and turns each list into a read-only
        // array at that moment.
        ApplicationQuarantineFileObservation Result(
            ApplicationQuarantineSnapshot? original,
            ApplicationQuarantineAcquisitionFailure? failure)
            => new(startedUtc, clock.UtcNow, raw, acquired, failure, original)
            {
                SourceParentReads = Array.AsReadOnly(sources.ToArray()),
                DestinationReads = Array.AsReadOnly(targets.ToArray()),
                FinalFileRead = finalRaw,
            };

        // Picks the source-parent or destination callback and its list, checking the token before
        // and after the observation.
        ApplicationQuarantineDestinationObservation Observe(bool source)
        {
            token.ThrowIfCancellationRequested();
            List<ApplicationQuarantineDestinationObservation> sink = source ? sources : targets;
            ApplicationQuarantineDestinationObservation provisional = (source
                ? sourceParent(item.OriginalPath, token)
                : destination(item.QuarantinePath, token))
                ?? throw new InvalidDataException("File parent observation is missing.");
            // The provisional value is recorded before Freeze runs, so if freezing throws, the
            // failure result still contains the raw observation. On success it is replaced in
            // place by the frozen value.
            sink.Add(provisional);
            ApplicationQuarantineDestinationObservation value = ApplicationQuarantineDestinationEvidence.Freeze(provisional);
            sink[^1] = value;
            token.ThrowIfCancellationRequested();
            return value;
        }
    }

    /// <summary>Envelope schema version.</summary>
    public required int SchemaVersion { get; init; }

    /// <summary>Observed material coverage.</summary>
    public required string Coverage { get; init; }

    /// <summary>UTC time before bytes are read.</summary>
    public required DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>UTC time when the bytes and observation are complete.</summary>
    public required DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>
    /// Canonical RFC 4648 base64 content of at most four mebibytes.
    /// </summary>
    public required string OriginalBase64 { get; init; }

    /// <summary>Identity of the acquired source bytes.</summary>
    public required ApplicationIniFileBinding FileBinding { get; init; }

    /// <summary>Named-stream metadata added by schema 2 and later.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationQuarantineStreamEvidence? StreamEvidence { get; init; }

    /// <summary>
    /// Native file owner/group/DACL subset of the Win32 security descriptor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationQuarantineSecurityEvidence? SecurityEvidence { get; init; }

    /// <summary>
    /// Schema-4 source-parent and destination observations around file content,
    /// plus a final file revalidation.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationQuarantineFileNamespace? Namespace { get; init; }

    /// <summary>
    /// Returns the bytes only when the text is canonical base64 of at most 4 MiB. Re-encoding must
    /// reproduce the text exactly, so "QQ==\n" decodes to one byte but re-encodes as "QQ==" and is
    /// rejected.
    /// </summary>
    private static byte[] Decode(string text)
    {
        if (text is null || text.Length > MaximumEncodedCharacters)
        {
            throw new InvalidDataException("Quarantine original content is absent or exceeds its declared bound.");
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(text);
            if (bytes.Length > 4 * 1024 * 1024 || Convert.ToBase64String(bytes) != text)
            {
                throw new InvalidDataException("Quarantine original content is not canonical or exceeds its declared bound.");
            }

            return bytes;
        }
        catch (FormatException ex)
        {
            // A FormatException is wrapped, so callers only need to handle InvalidDataException
            // for bad content.
            throw new InvalidDataException("Quarantine original bytes are malformed.", ex);
        }
    }

    /// <summary>
    /// Rejects directory items, items with a tree original, paths TryReadFilePath does not accept,
    /// and paths that are equal or nested, all compared case-insensitively. For example, C:\a\b
    /// with C:\a\b\c fails, while C:\a\b with C:\a\bc passes.
    /// </summary>
    internal static void ValidatePaths(ApplicationQuarantineSnapshot item)
    {
        if (item.IsDirectory || item.TreeOriginal is not null
            || !WindowsTrustVerifier.TryReadFilePath(item.OriginalPath, out string suppliedOriginal)
            || !WindowsTrustVerifier.TryReadFilePath(item.QuarantinePath, out string suppliedQuarantine)
            || item.OriginalPath.Equals(item.QuarantinePath, StringComparison.OrdinalIgnoreCase)
            || item.OriginalPath.StartsWith(item.QuarantinePath + @"\", StringComparison.OrdinalIgnoreCase)
            || item.QuarantinePath.StartsWith(item.OriginalPath + @"\", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Acquired file content requires two explicit distinct ordinary file paths.");
        }
    }

    /// <summary>
    /// Each schema version allows exactly one Coverage constant and one pattern of present and
    /// absent evidence, and unknown versions fail. The read interval must be in UTC, after the
    /// epoch and not run backwards. After that the decoded content and each present evidence part
    /// are checked against FileBinding.
    /// </summary>
    internal void ValidateMaterial(ApplicationQuarantineSnapshot item)
    {
        ValidatePaths(item);
        if (SchemaVersion switch
        {
            1 => Coverage != DefaultStreamCoverage || StreamEvidence is not null
                || SecurityEvidence is not null || Namespace is not null,
            2 => Coverage != StreamMetadataCoverage || StreamEvidence is null
                || SecurityEvidence is not null || Namespace is not null,
            3 => Coverage != SecuritySubsetCoverage || StreamEvidence is null
                || SecurityEvidence is null || Namespace is not null,
            4 => Coverage != NamespaceCoverage || StreamEvidence is null
                || SecurityEvidence is null || Namespace is null,
            _ => true,
        } || FileBinding is null || StartedAtUtc <= DateTimeOffset.UnixEpoch
            || StartedAtUtc.Offset != TimeSpan.Zero || CompletedAtUtc < StartedAtUtc
            || CompletedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("Quarantine original coverage,identity or read interval is unsupported.");
        }

        // Decode runs first, so non-canonical or oversized base64 fails before the binding
        // compares identity and content.
        FileBinding.ValidateMaterial(item.OriginalPath, Decode(OriginalBase64));
        StreamEvidence?.Validate(FileBinding);
        SecurityEvidence?.Validate(FileBinding);
        // For schemas 3 and 4 the switch above guarantees StreamEvidence is non-null here. For
        // schemas 1 and 2 SecurityEvidence is null, so this call is skipped.
        SecurityEvidence?.ValidateStreamInterval(StreamEvidence);
        Namespace?.Validate(item, this);
    }

    /// <summary>
    /// Acquires one default-data-stream and security snapshot.
    /// </summary>
    internal static ApplicationQuarantineSnapshot AcquireWithSecurity(
        ApplicationQuarantineSnapshot item,
        IApplicationIniFileSecurityTransport files,
        IClock clock,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(clock);
        if (item.FileOriginal is not null)
        {
            throw new InvalidDataException("A preserved quarantine original cannot be refreshed.");
        }

        ValidatePaths(item);
        token.ThrowIfCancellationRequested();
        DateTimeOffset started = clock.UtcNow;
        if (started <= DateTimeOffset.UnixEpoch || started.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("Quarantine acquisition clock is unsupported.");
        }

        // A single read with no second read and no parent observations. Unlike
        // AcquireWithNamespace, every failure here throws to the caller.
        ApplicationIniFileSecurityObservation raw = files.ObserveWithSecurity(item.OriginalPath, token)
            ?? throw new InvalidDataException("Quarantine security observation is missing.");
        token.ThrowIfCancellationRequested();
        ApplicationIniFileObservation? observation = raw.Streams.File;
        if (observation?.Bytes is null || observation.Bytes.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Quarantine bytes are unknown or exceed their declared bound.");
        }

        byte[] original = observation.Bytes.ToArray();
        ApplicationIniFileBinding binding = ApplicationIniFileBinding.BindAcquired(
            observation.Context,
            item.OriginalPath,
            original,
            observation.Information);
        ApplicationQuarantineFileOriginal envelope = new()
        {
            SchemaVersion = 3,
            Coverage = SecuritySubsetCoverage,
            StartedAtUtc = started,
            CompletedAtUtc = clock.UtcNow,
            OriginalBase64 = Convert.ToBase64String(original),
            FileBinding = binding,
            StreamEvidence = ApplicationQuarantineStreamEvidence.Acquire(raw.Streams, item.OriginalPath),
            SecurityEvidence = ApplicationQuarantineSecurityEvidence.Acquire(raw, binding),
        };
        // The snapshot is returned only after the new envelope passes the same validation a stored
        // envelope must pass.
        envelope.ValidateMaterial(item);
        token.ThrowIfCancellationRequested();
        return item with { FileOriginal = envelope };
    }

    /// <summary>
    /// Acquires one default-data-stream snapshot and the named-stream metadata
    /// observed with the original read handle.
    /// </summary>
    internal static ApplicationQuarantineSnapshot AcquireWithStreams(
        ApplicationQuarantineSnapshot item,
        IApplicationIniFileStreamsTransport files,
        IClock clock,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(clock);
        if (item.FileOriginal is not null)
        {
            throw new InvalidDataException("A preserved quarantine original cannot be refreshed.");
        }

        ValidatePaths(item);
        token.ThrowIfCancellationRequested();
        DateTimeOffset started = clock.UtcNow;
        if (started <= DateTimeOffset.UnixEpoch || started.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("Quarantine acquisition clock is unsupported.");
        }

        // The streams transport provides the bytes and the stream metadata from one observation,
        // which yields a schema-2 envelope without security evidence.
        ApplicationIniFileStreamsObservation raw = files.ObserveWithStreams(item.OriginalPath, token)
            ?? throw new InvalidDataException("Quarantine stream observation is missing.");
        token.ThrowIfCancellationRequested();
        ApplicationIniFileObservation? observation = raw.File;
        if (observation?.Bytes is null || observation.Bytes.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Quarantine bytes are unknown or exceed their declared bound.");
        }

        byte[] original = observation.Bytes.ToArray();
        ApplicationIniFileBinding binding = ApplicationIniFileBinding.BindAcquired(
            observation.Context,
            item.OriginalPath,
            original,
            observation.Information);
        ApplicationQuarantineFileOriginal envelope = new()
        {
            SchemaVersion = 2,
            Coverage = StreamMetadataCoverage,
            StartedAtUtc = started,
            CompletedAtUtc = clock.UtcNow,
            OriginalBase64 = Convert.ToBase64String(original),
            FileBinding = binding,
            StreamEvidence = ApplicationQuarantineStreamEvidence.Acquire(raw, item.OriginalPath),
        };
        token.ThrowIfCancellationRequested();
        // A validation failure throws, and the item is returned with its envelope only when the
        // checks pass.
        envelope.ValidateMaterial(item);
        return item with { FileOriginal = envelope };
    }

    /// <summary>
    /// Acquires one full ordinary-file snapshot.
    /// </summary>
    internal static ApplicationQuarantineSnapshot Acquire(
        ApplicationQuarantineSnapshot item,
        IApplicationIniFileResourceTransport files,
        IClock clock,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(clock);
        if (item.FileOriginal is not null)
        {
            throw new InvalidDataException("A preserved quarantine original cannot be refreshed.");
        }

        ValidatePaths(item);
        token.ThrowIfCancellationRequested();
        DateTimeOffset started = clock.UtcNow;
        if (started <= DateTimeOffset.UnixEpoch || started.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("Quarantine acquisition clock is unsupported.");
        }

        // The plain transport provides the bytes only, so the envelope is schema 1 and, as
        // ValidateMaterial requires, has no stream or security evidence.
        ApplicationIniFileObservation observation = files.Observe(item.OriginalPath, token)
            ?? throw new InvalidDataException("Quarantine file observation is missing.");
        token.ThrowIfCancellationRequested();
        if (observation.Bytes is null || observation.Bytes.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Quarantine bytes are unknown or exceed their declared bound.");
        }

        byte[] original = observation.Bytes.ToArray();
        ApplicationIniFileBinding binding = ApplicationIniFileBinding.BindAcquired(
            observation.Context,
            item.OriginalPath,
            original,
            observation.Information);
        ApplicationQuarantineFileOriginal envelope = new()
        {
            SchemaVersion = 1,
            Coverage = DefaultStreamCoverage,
            StartedAtUtc = started,
            CompletedAtUtc = clock.UtcNow,
            OriginalBase64 = Convert.ToBase64String(original),
            FileBinding = binding,
        };
        token.ThrowIfCancellationRequested();
        envelope.ValidateMaterial(item);
        return item with { FileOriginal = envelope };
    }

    /// <summary>Strictly validates a legacy item and only the optional original envelope.</summary>
    internal static void ValidateOptional(JsonElement item, int outerSchema, DateTimeOffset parentCapturedAtUtc)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Quarantine item is not an object.");
        }

        // Matching property names case-insensitively finds differently cased duplicates.
        // "fileoriginal" and "FileOriginal" together make two matches and fail as ambiguous, and a
        // lone "fileOriginal" fails the exact-name check below.
        JsonProperty[] fields = item.EnumerateObject()
            .Where(p => p.Name.Equals(nameof(ApplicationQuarantineSnapshot.FileOriginal), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (fields.Length == 0)
        {
            return;
        }

        if (fields.Length != 1 || fields[0].Name != nameof(ApplicationQuarantineSnapshot.FileOriginal))
        {
            throw new InvalidDataException("Quarantine original field is ambiguous.");
        }

        JsonElement value = fields[0].Value;
        // An explicit null is treated like a missing property: there is no envelope to validate.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return;
        }
        // Only items whose outer schema is 3 may carry a non-null envelope, and it must be a JSON
        // object.
        if (outerSchema != 3 || value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Historical quarantine envelopes cannot claim newly acquired content.");
        }

        try
        {
            // Deserializes the whole item. Unknown members of this record are disallowed by its
            // attribute, and any JsonException is reported as InvalidDataException.
            ApplicationQuarantineSnapshot candidate = item.Deserialize<ApplicationQuarantineSnapshot>()
                ?? throw new InvalidDataException("Quarantine item is missing.");
            ApplicationQuarantineFileOriginal preserved = candidate.FileOriginal
                ?? throw new InvalidDataException("Quarantine original is missing.");
            preserved.ValidateMaterial(candidate);
            // The parent capture time must be in UTC and no earlier than the envelope's completion
            // time, since the parent cannot have been captured before its content existed.
            if (parentCapturedAtUtc.Offset != TimeSpan.Zero || parentCapturedAtUtc < preserved.CompletedAtUtc)
            {
                throw new InvalidDataException("Quarantine parent capture precedes the acquired original.");
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Quarantine original fields are missing or malformed.", ex);
        }
    }

    /// <summary>
    /// Validates attempted owned identities before any restore plan writes or any
    /// target handle is opened. One quarantined tree legitimately carries several
    /// directory/file and destination-parent observations. All values must still
    /// share one execution context and expected cohort,and path replacement between
    /// acquired cohorts is rejected when observable.
    /// </summary>
    internal static void ValidateSelectionIdentities(IReadOnlyList<ApplicationQuarantineSnapshot> items)
    {
        // Source and destination paths are compared case-insensitively. The objects set holds
        // resource digests of tree directories and file envelopes, and the parent checks below
        // also consult it.
        HashSet<string> sources = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> destinations = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> objects = new(StringComparer.Ordinal);
        // Every digest must equal the first context digest seen, whether it came from a tree
        // directory, a file envelope or a parent.
        string? context = null;
        long bytes = 0;
        int files = 0;
        List<ApplicationQuarantineSnapshot> envelopes = [];
        List<ApplicationQuarantineSnapshot> selected = [];
        int directories = 0;
        List<(ApplicationDirectoryFileBinding Parent, string Cohort)> parents = [];
        // First pass: trees give their directories, per-file items and protection parents, and
        // standalone envelopes give themselves and any namespace parents.
        foreach (ApplicationQuarantineSnapshot item in items)
        {
            ApplicationQuarantineTreeOriginal? tree = item.TreeOriginal;
            if (tree is not null)
            {
                selected.Add(item);
                foreach (ApplicationQuarantineDirectoryOriginal directory in tree.Directories)
                {
                    // The 128-directory limit counts across all trees together, so the 129th
                    // directory fails, as does any directory whose resource digest was already
                    // seen.
                    if (++directories > 128
                        || !objects.Add(directory.Before.ResourceDigest()))
                    {
                        throw new InvalidDataException("Acquired trees contain duplicated directory objects or exceed their bound.");
                    }

                    context ??= directory.Before.ContextDigest();
                    if (context != directory.Before.ContextDigest())
                    {
                        throw new InvalidDataException("Acquired trees span different execution contexts.");
                    }
                }

                // Tree files become per-file items through FileItem, so they get the same count,
                // byte, path, object and context checks as standalone envelopes.
                envelopes.AddRange(tree.Files.Select(f => ApplicationQuarantineTreeOriginal.FileItem(
                    item,
                    f.RelativePath,
                    f.Original)));
                ApplicationQuarantineTreeProtection? protection = tree.Protection;
                if (protection is not null)
                {
                    // Each parent is paired with its before-content security descriptor text,
                    // which serves as the cohort compared between repeated parents.
                    parents.Add((
                        protection.DestinationBefore.Parent,
                        protection.DestinationBefore.ParentSecurity.BeforeContent.DescriptorBase64));
                    ApplicationQuarantineSourceParentEvidence? legacySource = protection.SourceParentBefore;
                    if (legacySource is not null)
                    {
                        parents.Add((legacySource.Parent, legacySource.ParentSecurity.BeforeContent.DescriptorBase64));
                    }
                }
                continue;
            }

            // Items with neither a tree nor a file envelope take no part in any check.
            if (item.FileOriginal is null)
            {
                continue;
            }

            selected.Add(item);
            envelopes.Add(item);
            if (item.FileOriginal.Namespace is { } space)
            {
                parents.Add((space.SourceBefore.Parent, space.SourceBefore.ParentSecurity.BeforeContent.DescriptorBase64));
                parents.Add((space.DestinationBefore.Parent, space.DestinationBefore.ParentSecurity.BeforeContent.DescriptorBase64));
            }
        }

        // Each unordered pair of selected roots is compared once (j < i), in all four source and
        // destination combinations, so no root may contain or equal another root.
        for (int i = 0; i < selected.Count; ++i)
        {
            for (int j = 0; j < i; ++j)
            {
                ApplicationQuarantineSnapshot a = selected[i];
                ApplicationQuarantineSnapshot b = selected[j];
                if (ApplicationQuarantineTreeOriginal.Overlap(a.OriginalPath, b.OriginalPath)
                    || ApplicationQuarantineTreeOriginal.Overlap(a.QuarantinePath, b.QuarantinePath)
                    || ApplicationQuarantineTreeOriginal.Overlap(a.OriginalPath, b.QuarantinePath)
                    || ApplicationQuarantineTreeOriginal.Overlap(a.QuarantinePath, b.OriginalPath))
                {
                    throw new InvalidDataException("Acquired quarantine roots overlap.");
                }
            }
        }

        foreach (ApplicationQuarantineSnapshot item in envelopes)
        {
            if (item.FileOriginal is not { } original)
            {
                continue;
            }

            // The checks run in order: file count, running byte total, unique source path, unique
            // destination path and unique resource digest, and the first one to fail stops the
            // rest. A byte-total overflow raises OverflowException from checked rather than
            // InvalidDataException.
            if (++files > MaximumSelectedFiles
                || checked(bytes += original.FileBinding.Length) > MaximumSelectedContentBytes
                || !sources.Add(item.OriginalPath)
                || !destinations.Add(item.QuarantinePath)
                || !objects.Add(original.FileBinding.ResourceDigest()))
            {
                throw new InvalidDataException("Acquired quarantine file selection is duplicated or exceeds its declared bound.");
            }

            // The context variable may already hold a tree directory's digest, so file envelopes
            // must share it as well.
            context ??= original.FileBinding.ContextDigest();
            if (context != original.FileBinding.ContextDigest())
            {
                throw new InvalidDataException("Acquired quarantine selection spans different execution contexts.");
            }
        }

        // No path may be both a source and a destination anywhere in the selection, compared
        // case-insensitively.
        if (sources.Overlaps(destinations))
        {
            throw new InvalidDataException("Acquired quarantine source and destination paths overlap.");
        }

        // Shared destination ancestors are one object; equal IDs with a different
        // ADS/security-descriptor cohort fail fast before any destination file write.
        Dictionary<string, (ApplicationDirectoryFileBinding Parent, string Cohort)> uniqueParents =
            new(StringComparer.Ordinal);
        // Maps a parent's path hash to the resource digest first seen for it, so the same path
        // cannot refer to a different object in another cohort.
        Dictionary<string, string> pathIdentities = new(StringComparer.Ordinal);
        foreach ((ApplicationDirectoryFileBinding parent, string cohort) in parents)
        {
            string parentDigest = parent.ResourceDigest();
            // A parent may not be one of the selected objects themselves, and it must share the
            // selection's context.
            if (objects.Contains(parentDigest) || parent.ContextDigest() != context)
            {
                throw new InvalidDataException("A selected destination parent conflicts with an acquired source object/context.");
            }

            // Repeating the same parent is allowed only with an equal binding and an equal
            // descriptor cohort; anything else fails.
            if (uniqueParents.TryGetValue(parentDigest, out (ApplicationDirectoryFileBinding Parent, string Cohort) existing)
                && (existing.Parent != parent || existing.Cohort != cohort))
            {
                throw new InvalidDataException("Shared destination parent metadata/security cohorts conflict.");
            }

            // The same path hash paired with a different resource digest means a different object
            // took the parent's place.
            if (pathIdentities.TryGetValue(parent.PathSha256, out string? previousParent)
                && previousParent != parentDigest)
            {
                throw new InvalidDataException("Shared destination parent path was replaced between acquired cohorts.");
            }
            // The maps are updated only after all checks pass, so the first occurrence of a parent
            // fixes what later occurrences must match.
            uniqueParents[parentDigest] = (parent, cohort);
            pathIdentities[parent.PathSha256] = parentDigest;
        }
    }

    /// <summary>
    /// Shared material validation plus cross-object aliasing checks between
    /// acquired quarantine items and selected preference files.
    /// </summary>
    internal static void ValidateAcquiredFileSelection(
        IReadOnlyList<ApplicationQuarantineSnapshot> quarantine,
        IReadOnlyList<ApplicationIniFileSnapshot> preferences)
    {
        // Runs the quarantine-only checks first. The remaining code adds checks on preference
        // files that have a binding.
        ValidateSelectionIdentities(quarantine);
        // Preferences without a FileBinding are ignored. If none remain, only the quarantine
        // checks apply.
        ApplicationIniFileSnapshot[] acquired = preferences.Where(file => file.FileBinding is not null).ToArray();
        if (acquired.Length == 0)
        {
            return;
        }

        // Identities are machine hash, volume serial and the two file-ID halves. Objects and
        // parents are kept in separate sets, so quarantine parents conflict only with preferences,
        // not with each other.
        HashSet<(string Machine, ulong Volume, ulong IdHigh, ulong IdLow)> objects = [];
        HashSet<(string Machine, ulong Volume, ulong IdHigh, ulong IdLow)> parents = [];
        string? context = null;
        // Shared context check: the first digest seen sets the value, and every later digest must
        // be equal, including a null one.
        void Context(string? value)
        {
            context ??= value;
            if (context != value)
            {
                throw new InvalidDataException("Acquired application files span different execution contexts.");
            }
        }
        // Duplicate quarantine objects are ignored here, because Add's result is discarded. Only
        // preferences are checked against this set.
        void File(ApplicationIniFileBinding file)
        {
            Context(file.ContextDigest());
            objects.Add((file.MachineSha256, file.VolumeSerialNumber, file.FileIdHigh, file.FileIdLow));
        }
        void Directory(ApplicationDirectoryFileBinding directory, bool parent)
        {
            Context(directory.ContextDigest());
            (string Machine, ulong Volume, ulong IdHigh, ulong IdLow) identity =
                (directory.MachineSha256, directory.VolumeSerialNumber, directory.FileIdHigh, directory.FileIdLow);
            if (parent)
            {
                parents.Add(identity);
            }
            else
            {
                objects.Add(identity);
            }
        }

        foreach (ApplicationQuarantineSnapshot quarantined in quarantine)
        {
            if (quarantined.TreeOriginal is { } tree)
            {
                foreach (ApplicationQuarantineDirectoryOriginal directory in tree.Directories)
                {
                    Directory(directory.Before, false);
                }
                foreach (ApplicationQuarantineTreeFileOriginal file in tree.Files)
                {
                    File(file.Original.FileBinding);
                }
                if (tree.Protection is { } protection)
                {
                    Directory(protection.DestinationBefore.Parent, true);
                    if (protection.SourceParentBefore is { } sourceParent)
                    {
                        Directory(sourceParent.Parent, true);
                    }
                }
                continue;
            }
            if (quarantined.FileOriginal is not { } preserved)
            {
                continue;
            }

            File(preserved.FileBinding);
            if (preserved.Namespace is { } space)
            {
                Directory(space.SourceBefore.Parent, true);
                Directory(space.DestinationBefore.Parent, true);
            }
        }

        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (ApplicationIniFileSnapshot file in acquired)
        {
            ApplicationIniFileBinding binding = file.FileBinding!;
            Context(binding.ContextDigest());
            (string Machine, ulong Volume, ulong IdHigh, ulong IdLow) identity =
                (binding.MachineSha256, binding.VolumeSerialNumber, binding.FileIdHigh, binding.FileIdLow);
            // A preference fails if its path repeats another preference (case-insensitively), if
            // its identity matches any quarantine object or earlier preference, or if it is a
            // quarantine parent.
            if (!paths.Add(file.FilePath) || !objects.Add(identity) || parents.Contains(identity))
            {
                throw new InvalidDataException("Selected preference aliases another acquired application object or parent.");
            }

            foreach (ApplicationQuarantineSnapshot quarantined in quarantine)
            {
                // Every quarantine item must have both paths, because each path below is tested
                // for overlap with the preference path.
                if (string.IsNullOrWhiteSpace(quarantined.OriginalPath)
                    || string.IsNullOrWhiteSpace(quarantined.QuarantinePath))
                {
                    throw new InvalidDataException("A quarantine path is unknown within the acquired file selection.");
                }
                // Equal or nested paths, as decided by Overlap, fail in either role, whether the
                // quarantine path is a source or a destination.
                if (ApplicationQuarantineTreeOriginal.Overlap(file.FilePath, quarantined.OriginalPath)
                    || ApplicationQuarantineTreeOriginal.Overlap(file.FilePath, quarantined.QuarantinePath))
                {
                    throw new InvalidDataException("Selected preference overlaps a quarantine source or destination.");
                }
            }
        }
    }

    /// <summary>
    /// The recursion guard runs before any nested member is formatted, so a deep evidence graph
    /// raises an exception instead of overflowing the stack.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Guards the display of the nested evidence graph against deep recursion.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // Each member, including the full OriginalBase64 text and the nested evidence records, is
        // written through its own string form.
        builder.Append($"{nameof(SchemaVersion)} = {SchemaVersion}");
        builder.Append($", {nameof(Coverage)} = {Coverage}");
        builder.Append($", {nameof(StartedAtUtc)} = {StartedAtUtc}");
        builder.Append($", {nameof(CompletedAtUtc)} = {CompletedAtUtc}");
        builder.Append($", {nameof(OriginalBase64)} = {OriginalBase64}");
        builder.Append($", {nameof(FileBinding)} = {FileBinding}");
        builder.Append($", {nameof(StreamEvidence)} = {StreamEvidence}");
        builder.Append($", {nameof(SecurityEvidence)} = {SecurityEvidence}");
        builder.Append($", {nameof(Namespace)} = {Namespace}");
        // Returning true follows the record convention that signals members were written to the
        // builder.
        return true;
    }

    /// <inheritdoc/>
    public override string ToString() => "Acquired quarantine file original (coverage explicit;not recovery authority)";
}
