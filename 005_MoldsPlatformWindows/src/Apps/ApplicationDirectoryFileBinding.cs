/*
 * Turns an observation of a directory into a versioned record that can be stored as JSON: machine
 * and actor hashes, a digest of the path, the volume serial number, the file ID, timestamps,
 * sizes, attributes and the hard-link count. Bind accepts only a complete, successful observation,
 * copies its fields and then runs Validate on the result. Validate can be run again later with a
 * path to check that a stored record still fits that path. ResourceDigest and ContextDigest each
 * pass JSON built from a subset of the fields through ApplicationIniFileBinding.Digest.
 */
#pragma warning disable CA1056
namespace Molds.Platform.Windows.Apps;

using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Platform.Windows.Security;

/// <summary>
/// Deserialization fails on any JSON property not declared here, so a stored record with extra
/// fields is rejected instead of being partly read.
/// </summary>
[JsonUnmappedMemberHandling(
    JsonUnmappedMemberHandling.Disallow)]
internal sealed record
    ApplicationDirectoryFileBinding
{
    /// <summary>
    /// Validate rejects any SchemaVersion other than this value.
    /// </summary>
    private const int Schema = 1;

    public required int SchemaVersion
    {
        get;
        init;
    }

    public required string MachineSha256
    {
        get;
        init;
    }

    public required string ActorSha256
    {
        get;
        init;
    }

    public required string PathSha256
    {
        get;
        init;
    }

    public required ulong VolumeSerialNumber
    {
        get;
        init;
    }

    public required ulong FileIdLow
    {
        get;
        init;
    }

    public required ulong FileIdHigh
    {
        get;
        init;
    }

    public required long CreationTime
    {
        get;
        init;
    }

    public required long LastWriteTime
    {
        get;
        init;
    }

    public required long ChangeTime
    {
        get;
        init;
    }

    public required long AllocationSize
    {
        get;
        init;
    }

    public required long EndOfFile
    {
        get;
        init;
    }

    public required uint Attributes
    {
        get;
        init;
    }

    public required uint HardLinkCount
    {
        get;
        init;
    }

    internal static ApplicationDirectoryFileBinding Bind(
        string path,
        ApplicationDirectoryObservation row)
    {
        ArgumentNullException.ThrowIfNull(row);
        ApplicationIniFileBinding.ValidateContext(
            row.Context);
        var information = row.Information;
        // The observation must have no failure stage, validation error or cancellation. It must
        // have exactly three non-null steps with information classes 18, 1 and 0 in that order.
        // Each step needs an intact buffer and a non-zero, non-null native result, with no Win32
        // error or exception. Identity, basic and standard data must all be present. Standard must
        // have a non-zero Directory value and a zero DeletePending value. Any miss throws.
        if (information is not { FailureStage: null,
            ValidationError: null,
            CancellationObserved: false,
            Steps.Count: 3 }
            || information.Steps.Any(static step
                    => step is null)
            || !information.Steps
                .Select(static step
                    => step.InformationClass)
                .SequenceEqual([ 18, 1, 0 ])
            || information.Steps.Any(static step
                => step is not { BufferIntact: true }
                    || step.NativeResult is 0 or null
                    || step.Win32Error is not null
                    || step.ExceptionType is not null)
            || information.Identity is not { } identity
            || information.Basic is not { } basic
            || information.Standard is not { } standard
            || standard.Directory is 0
            || standard.DeletePending is not 0)
        {
            throw new InvalidDataException(
                "Directory identity was not completely observed.");
        }

        // Only the path is reduced to a digest; every other value is copied over unchanged.
        var value = new ApplicationDirectoryFileBinding
        {
            SchemaVersion = Schema,
            MachineSha256
                = row.Context.MachineSha256,
            ActorSha256 = row.Context.ActorSha256,
            PathSha256 = ApplicationIniFileBinding.Digest(
                path),
            VolumeSerialNumber
                = identity.VolumeSerialNumber,
            FileIdLow = identity.FileIdLow,
            FileIdHigh = identity.FileIdHigh,
            CreationTime = basic.CreationTime,
            LastWriteTime = basic.LastWriteTime,
            ChangeTime = basic.ChangeTime,
            AllocationSize = standard.AllocationSize,
            EndOfFile = standard.EndOfFile,
            Attributes = basic.Attributes,
            HardLinkCount
                = standard.NumberOfLinks
        };
        // Running Validate here applies checks the observation test does not cover, such as the
        // attribute masks and path readability.
        value.Validate(path);
        return value;
    }

    /// <summary>
    /// The caller must pass the same path used in Bind; any other path gives a different digest and
    /// this method throws.
    /// </summary>
    internal void Validate(string path)
    {
        ApplicationIniFileBinding.ValidateContext(
            new ApplicationIniFileContext(
                MachineSha256,
                ActorSha256));
        // Besides the schema check, the path must be readable, its digest must match, both sizes
        // must be non-negative, the link count must be non-zero, bit 0x10 of Attributes must be
        // set and no bit of 0x00441400 may be set. For example, 0x10 passes, but 0x410 fails
        // because 0x400 is in the mask.
        if (SchemaVersion is not Schema
            || !WindowsTrustVerifier.TryReadFilePath(
                path,
                out _)
            || PathSha256
                != ApplicationIniFileBinding.Digest(
                    path)
            || AllocationSize < 0
            || EndOfFile < 0
            || HardLinkCount is 0
            || (Attributes
                & 0x10U) is 0
            || (Attributes
                & 0x00441400U) is not 0)
        {
            throw new InvalidDataException(
                "Directory identity/material is unsupported or differs from its selection.");
        }
    }

    /// <summary>
    /// Covers the machine, volume, file ID and creation time, but not the actor, path, write or
    /// change times, or sizes, so the digest stays the same when only those excluded fields differ.
    /// </summary>
    internal string ResourceDigest()
        => ApplicationIniFileBinding.Digest(
            JsonSerializer.Serialize(new
            {
                Version =
                    "windows-preference-object-v1",
                Machine = MachineSha256,
                Volume = VolumeSerialNumber,
                IdLow = FileIdLow,
                IdHigh = FileIdHigh,
                Creation = CreationTime
            }));

    /// <summary>
    /// Depends only on the machine and actor hashes, so every record with that pair gets the same
    /// digest.
    /// </summary>
    internal string ContextDigest()
        => ApplicationIniFileBinding.Digest(
            JsonSerializer.Serialize(new
            {
                Version =
                    "windows-preference-context-v1",
                Machine = MachineSha256,
                Actor = ActorSha256
            }));

    /// <summary>
    /// Returns fixed text, so logging a record never prints its hashes or IDs.
    /// </summary>
    public override string ToString()
    {
        return "Acquired directory identity (not mutation authority)";
    }
}
