/*
 * Turns raw security-descriptor reads into JSON-serializable evidence and rechecks that evidence
 * against the file or directory binding it was taken from. A subset is built only after the read's
 * before and after object observations both match the binding. ValidateMaterial then checks the
 * digests, the base64 descriptor and its control value, and the query sequence: one zero-capacity
 * sizing call, optional larger retries, and a final successful read of exactly the descriptor's
 * length. The evidence record pairs a subset read before the content with one read after it, and
 * requires both to hold the same descriptor and to bracket the content or stream interval.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Deserialization rejects any JSON property not declared here, and every required member must be
/// present, so stored evidence cannot carry extra or missing fields.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineSecuritySubset
{
    public required uint RequestedInformation { get; init; }
    public required string ResourceSha256 { get; init; }
    public required string ContextSha256 { get; init; }
    public required string PathSha256 { get; init; }
    public required string? DescriptorBase64 { get; init; }
    public required ushort DescriptorControl { get; init; }
    public required long StartedTimestamp { get; init; }
    public required long EndedTimestamp { get; init; }
    public required IReadOnlyList<WindowsTrustSecurityQueryStep> Queries { get; init; }
    /// <summary>
    /// The identity derived from the read's Before observation and the one from its After
    /// observation must both equal the binding's original, so the object did not change while its
    /// security was read. Any mismatch or missing descriptor throws before anything is built.
    /// </summary>
    internal static ApplicationQuarantineSecuritySubset From(WindowsTrustFileSecurityRead read, ApplicationIniFileBinding file)
    {
        if (read is null || !read.RequestedSubsetObserved
            || read.Before is null || read.After is null
            || read.DescriptorBase64 is null || !read.DescriptorControl.HasValue
            || ApplicationPreferenceFileUpdate.Require(read.Before) != file.ToOriginal()
            || ApplicationPreferenceFileUpdate.Require(read.After) != file.ToOriginal())
            throw new InvalidDataException(
                "Security subset is not bound to the acquired file object/material.");
        var evidence = Create(read, file.ResourceDigest(), file.ContextDigest(), file.PathSha256);
        evidence.Validate(file);
        return evidence;
    }

    internal static ApplicationQuarantineSecuritySubset FromDirectory(
        WindowsTrustFileSecurityRead read, ApplicationDirectoryFileBinding directory, string path)
    {
        // Rebinding uses the directory's own machine and actor digests, so the comparison below
        // tests only whether the Before and After observations reproduce the same binding.
        var context = new ApplicationIniFileContext(directory.MachineSha256, directory.ActorSha256);
        if (read is null || !read.RequestedSubsetObserved || read.Before is null || read.After is null
            || read.DescriptorBase64 is null || !read.DescriptorControl.HasValue
            || ApplicationDirectoryFileBinding.Bind(
                path, new ApplicationDirectoryObservation(context, read.Before)) != directory
            || ApplicationDirectoryFileBinding.Bind(
                path, new ApplicationDirectoryObservation(context, read.After)) != directory)
            throw new InvalidDataException(
                "Security subset differs from its acquired directory object/material.");
        var evidence = Create(read, directory.ResourceDigest(), directory.ContextDigest(), directory.PathSha256);
        evidence.Validate(directory);
        return evidence;
    }

    /// <summary>
    /// Copies at most five query steps, and ValidateMaterial accepts only two to four, so a read
    /// with five or more steps fails there. DescriptorControl.Value is safe here only because both
    /// callers have checked HasValue.
    /// </summary>
    private static ApplicationQuarantineSecuritySubset Create(
        WindowsTrustFileSecurityRead read, string resource, string context, string path) =>
        new()
        {
            RequestedInformation = read.RequestedInformation,
            ResourceSha256 = resource,
            ContextSha256 = context,
            PathSha256 = path,
            DescriptorBase64 = read.DescriptorBase64,
            DescriptorControl = read.DescriptorControl.Value,
            StartedTimestamp = read.StartedTimestamp,
            EndedTimestamp = read.EndedTimestamp,
            Queries = Array.AsReadOnly(read.Queries.Take(5).ToArray())
        };

    internal void Validate(ApplicationIniFileBinding file) =>
        ValidateMaterial(file.ResourceDigest(), file.ContextDigest(), file.PathSha256);

    internal void Validate(ApplicationDirectoryFileBinding directory) =>
        ValidateMaterial(directory.ResourceDigest(), directory.ContextDigest(), directory.PathSha256);

    private void ValidateMaterial(string resource, string context, string path)
    {
        // RequestedInformation must be exactly 7. The base64 cap of 174,764 characters is the
        // encoded length of 131,072 bytes (4 × ceil(131072 / 3)), which matches the byte bound the
        // queries use.
        if (RequestedInformation != 7 || ResourceSha256 != resource || ContextSha256 != context
            || PathSha256 != path || DescriptorBase64 is null || DescriptorBase64.Length > 174_764
            || StartedTimestamp < 0 || EndedTimestamp < StartedTimestamp || Queries is null
            || Queries.Count is < 2 or > 4 || Queries.Any(q => q is null))
            throw new InvalidDataException(
                "Captured security subset coverage,identity or interval is unsupported.");
        byte[] descriptor;
        try { descriptor = Convert.FromBase64String(DescriptorBase64); }
        catch (FormatException e) { throw new InvalidDataException("Captured security bytes are malformed.", e); }
        // Re-encoding must reproduce the stored text, which rejects whitespace or other
        // non-canonical base64 that FromBase64String would still accept. The control value the
        // verifier recomputes from the bytes must also equal the stored one.
        if (Convert.ToBase64String(descriptor) != DescriptorBase64
            || WindowsTrustVerifier.ValidateSecurityDescriptorSubset(descriptor) != DescriptorControl)
            throw new InvalidDataException(
                "Captured security control/bytes are inconsistent.");
        // The first step must be the sizing call: zero capacity, a zero native result and Win32
        // error 122 (ERROR_INSUFFICIENT_BUFFER), reporting a required size from 20 to 131,072
        // bytes.
        var first = Queries[0];
        if (first.Capacity != 0 || first.NativeResult != 0 || first.Win32Error != 122
            || first.RequiredBytes is not (>= 20 and <= 128 * 1024))
            throw new InvalidDataException(
                "Security subset has no supported acquired sizing result.");
        for (var i = 0; i < Queries.Count; i++)
        {
            var q = Queries[i];
            // Every step needs an intact buffer and no exception, and must lie inside the subset's
            // interval. Each later step must start after the previous one ended and offer exactly
            // the size the previous step asked for, so a sizing call requiring 64 bytes must be
            // followed by a call with capacity 64.
            if (!q.BufferIntact || q.ExceptionType is not null || q.StartedTimestamp < StartedTimestamp
                || q.EndedTimestamp < q.StartedTimestamp || q.EndedTimestamp > EndedTimestamp
                || i > 0 && (q.StartedTimestamp < Queries[i - 1].EndedTimestamp
                    || q.Capacity != Queries[i - 1].RequiredBytes || q.Capacity > 131_072))
                throw new InvalidDataException(
                    "Security query material is incomplete or exceeds its interval/bound.");
            // The first step's outcome was already checked before the loop. Each step between
            // first and last must be another error-122 failure asking for more than its capacity
            // and at most 131,072 bytes, as in [0→needs 64], [64→needs 96], [96→success 96].
            if (i == 0) continue;
            // Since Count is at least two, the last step has index one or more and must be the
            // successful read: a nonzero result, no error, and a size equal to the decoded
            // descriptor's length.
            if (i == Queries.Count - 1)
            {
                if (q.NativeResult is null or 0 || q.Win32Error is not null || q.RequiredBytes != descriptor.Length
                    || q.RequiredBytes > q.Capacity)
                    throw new InvalidDataException(
                        "Security descriptor has no successful matching payload read.");
            }
            else if (q.NativeResult == 0 && q.Win32Error == 122 && q.RequiredBytes is { } required
                && required > q.Capacity && required <= 131_072) continue;
            else throw new InvalidDataException(
                "Security resize outcome is unsupported.");
        }
    }
    public override string ToString() => "Acquired owner/group/DACL subset (SACL not acquired;not recovery authority)";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineSecurityEvidence
{
    internal const string SubsetCoverage = "OwnerGroupDaclOnly";
    /// <summary>
    /// SchemaVersion must be 1 and Coverage must equal SubsetCoverage, or ValidateShape throws.
    /// </summary>
    public required int SchemaVersion { get; init; }
    public required string Coverage { get; init; }
    public required ApplicationQuarantineSecuritySubset BeforeContent { get; init; }
    public required ApplicationQuarantineSecuritySubset AfterContent { get; init; }
    /// <summary>
    /// Each side is built through From, which validates that side against the file. The equality
    /// and ordering checks between the two sides run only in Validate.
    /// </summary>
    internal static ApplicationQuarantineSecurityEvidence Acquire(ApplicationIniFileSecurityObservation read,
        ApplicationIniFileBinding file) => new()
        {
            SchemaVersion = 1,
            Coverage = SubsetCoverage,
            BeforeContent = ApplicationQuarantineSecuritySubset.From(read.Before, file),
            AfterContent = ApplicationQuarantineSecuritySubset.From(read.After, file)
        };

    internal static ApplicationQuarantineSecurityEvidence AcquireDirectory(WindowsTrustFileSecurityRead before, WindowsTrustFileSecurityRead after, ApplicationDirectoryFileBinding directory, string path) => new()
    {
        SchemaVersion = 1,
        Coverage = SubsetCoverage,
        BeforeContent = ApplicationQuarantineSecuritySubset.FromDirectory(before, directory, path),
        AfterContent = ApplicationQuarantineSecuritySubset.FromDirectory(after, directory, path)
    };
    /// <summary>
    /// The shape check runs first so the subset calls never see a null side, and the pair check
    /// runs last, once each side is known to be well-formed.
    /// </summary>
    internal void Validate(ApplicationIniFileBinding file)
    { ValidateShape(); BeforeContent.Validate(file); AfterContent.Validate(file); ValidatePair(); }

    internal void Validate(ApplicationDirectoryFileBinding directory)
    { ValidateShape(); BeforeContent.Validate(directory); AfterContent.Validate(directory); ValidatePair(); }

    private void ValidateShape()
    {
        if (SchemaVersion != 1 || Coverage != SubsetCoverage || BeforeContent is null || AfterContent is null)
            throw new InvalidDataException("Security subset coverage is missing or unsupported.");
    }
    private void ValidatePair()
    {
        // The before read must end no later than the after read starts, and both must hold
        // identical descriptor bytes and control value, meaning the security did not change across
        // the interval.
        if (BeforeContent.EndedTimestamp > AfterContent.StartedTimestamp
            || BeforeContent.DescriptorBase64 != AfterContent.DescriptorBase64
            || BeforeContent.DescriptorControl != AfterContent.DescriptorControl)
            throw new InvalidDataException("Security descriptor changed across the acquired content interval.");
    }

    /// <summary>
    /// Checks the span from the start of the stream's before-content read to the end of its
    /// after-content read.
    /// </summary>
    internal void ValidateStreamInterval(ApplicationQuarantineStreamEvidence streams)
        => ValidateInterval(
            streams.BeforeContent.StartedTimestamp, streams.AfterContent.EndedTimestamp);

    /// <summary>
    /// The check requires before.End ≤ started ≤ ended ≤ after.Start. For example, if the before
    /// read ends at 100 and the after read starts at 500, an interval of 120–480 passes and one
    /// starting at 90 throws.
    /// </summary>
    internal void ValidateInterval(long started, long ended)
    {
        if (started < 0 || ended < started
            || BeforeContent.EndedTimestamp > started || ended > AfterContent.StartedTimestamp)
            throw new InvalidDataException(
                "Security observations do not bracket the acquired stream/content interval.");
    }

    public override string ToString() => "Bracketing security subset (not full security recovery)";
}
