/*
 * Captures and re-checks the identity of a preference file a tweak writes: machine and account
 * hashes, a hash of its path and original bytes, and its Windows file ID, times, size and
 * attributes. BindAcquired builds the record from a file read, ValidateMaterial and
 * ValidateOptional later prove that stored JSON and bytes still agree with it, and ResourceDigest
 * and ContextDigest reduce it to stable hashes. ForVerifiedOriginal walks a schema-3 backup
 * holding only ini files, checks each binding against the caller's context, and turns each file
 * whose desired bytes differ into one mutation spec.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Security;
namespace Molds.Platform.Windows.Apps;
/// <summary>
/// Evidence-specific account/file identity.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationIniFileBinding
{
    public required int SchemaVersion { get; init; }
    /// <summary>
    /// Must be 64 uppercase hex characters, as ValidateContext checks, and likewise for
    /// ActorSha256.
    /// </summary>
    public required string MachineSha256 { get; init; }
    public required string ActorSha256 { get; init; }
    public required string PathSha256 { get; init; }
    /// <summary>
    /// Hash of the exact captured bytes; ValidateMaterial compares it and Length with the bytes
    /// offered later.
    /// </summary>
    public required string OriginalContentSha256 { get; init; }
    /// <summary>
    /// Volume serial plus the two file ID halves identify the file object; ResourceDigest keys on
    /// them together with the machine and CreationTime.
    /// </summary>
    public required ulong VolumeSerialNumber { get; init; }
    public required ulong FileIdLow { get; init; }
    public required ulong FileIdHigh { get; init; }
    public required long CreationTime { get; init; }
    public required long LastWriteTime { get; init; }
    public required long ChangeTime { get; init; }
    public required long Length { get; init; }
    public required long AllocationSize { get; init; }
    public required uint Attributes { get; init; }
    public required uint HardLinkCount { get; init; }
    /// <summary>
    /// Uppercase hex of SHA-256 over UTF-8 text, always 64 characters, so its results pass Hash.
    /// </summary>
    internal static string Digest(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    internal static string ContentDigest(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Accepts exactly 64 characters of 0-9 and uppercase A-F; null, lowercase hex or any other
    /// length fails.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } &&
        value.All(c => c is >= '0' and <= '9' || c is (>= 'A' and <= 'F'));
    internal static void ValidateContext(ApplicationIniFileContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!Hash(context.MachineSha256) || !Hash(context.ActorSha256))
            throw new InvalidDataException("Acquired file machine/account context is incomplete.");
    }
    /// <summary>
    /// Builds a schema-1 binding from a file read already taken. Path must be non-blank and the
    /// read's length must equal the byte count, e.g. a length of 120 with 119 bytes throws.
    /// ChangeTime, AllocationSize, Attributes and HardLinkCount are read with .Value, so a state
    /// lacking one of them throws InvalidOperationException rather than InvalidDataException.
    /// </summary>
    internal static ApplicationIniFileBinding BindAcquired(
        ApplicationIniFileContext context, string? path,
        ReadOnlySpan<byte> originalBytes, WindowsTrustFileInformationRead information)
    {
        ValidateContext(context);
        var original = ApplicationPreferenceFileUpdate.Require(information);
        var state = original.State;
        if (string.IsNullOrWhiteSpace(path) || state.Length != originalBytes.Length)
            throw new InvalidDataException(
                "Acquired file material does not match its selected content.");
        return new ApplicationIniFileBinding
        {
            SchemaVersion = 1,
            MachineSha256 = context.MachineSha256,
            ActorSha256 = context.ActorSha256,
            PathSha256 = Digest(path),
            OriginalContentSha256 = ContentDigest(originalBytes),
            VolumeSerialNumber = state.Identity.VolumeSerialNumber,
            FileIdLow = state.Identity.FileIdLow,
            FileIdHigh = state.Identity.FileIdHigh,
            CreationTime = original.CreationTime,
            LastWriteTime = state.LastWriteFileTimeUtc,
            ChangeTime = state.ChangeTimeFileTimeUtc!.Value,
            Length = state.Length,
            AllocationSize = state.AllocationSize!.Value,
            Attributes = state.Attributes!.Value,
            HardLinkCount = state.HardLinkCount!.Value
        };
    }
    /// <summary>
    /// Checks stored fields without file bytes: Length from 0 to 4,194,304 bytes inclusive, exactly
    /// one hard link, and none of the attribute bits in 0x1410, e.g. Attributes 0x20 passes since
    /// 0x20 &amp; 0x1410 is 0.
    /// </summary>
    internal void ValidateMetadata(string path)
    {
        // Re-runs the context check on the stored hashes, because a deserialized record never
        // passed through BindAcquired.
        ValidateContext(new(MachineSha256, ActorSha256));
        if (SchemaVersion != 1 || !Hash(PathSha256) || !Hash(OriginalContentSha256) ||
            PathSha256 != Digest(path) || Length is < 0 or > 4 * 1024 * 1024 ||
            AllocationSize < 0 || HardLinkCount != 1 || (Attributes & 0x1410) != 0)
            throw new InvalidDataException(
                "The captured file binding is incomplete or differs from its exact material.");
    }
    /// <summary>
    /// Metadata is checked first, then the bytes must hash to OriginalContentSha256 and match
    /// Length.
    /// </summary>
    internal void ValidateMaterial(string path, ReadOnlySpan<byte> bytes)
    {
        ValidateMetadata(path);
        if (OriginalContentSha256 != ContentDigest(bytes) || Length != bytes.Length)
            throw new InvalidDataException(
                "The captured file binding differs from its exact content.");
    }
    /// <summary>
    /// A missing or null FileBinding returns without checks; otherwise the outer schema must be 3
    /// and the object must carry a non-blank FilePath and an OriginalBase64 string.
    /// </summary>
    internal static void ValidateOptional(JsonElement file, int outerSchema)
    {
        if (file.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Captured preference file is not an object.");
        if (!file.TryGetProperty(nameof(ApplicationIniFileSnapshot.FileBinding), out var binding) ||
            binding.ValueKind == JsonValueKind.Null)
            return;
        if (outerSchema != 3 ||
            binding.ValueKind != JsonValueKind.Object ||
            !file.TryGetProperty(nameof(ApplicationIniFileSnapshot.FilePath), out var path) ||
            path.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(path.GetString()) ||
            !file.TryGetProperty(nameof(ApplicationIniFileSnapshot.OriginalBase64), out var original) ||
            original.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("File binding has no supported acquired envelope.");
        try
        {
            // Strict canonical Base64 (no padding accidents or extra bytes) so
            // the captured original is exactly what was hashed.
            var bytes = Convert.FromBase64String(original.GetString()!);
            if (Convert.ToBase64String(bytes) != original.GetString())
                throw new InvalidDataException("File binding content is not canonical.");
            (JsonSerializer.Deserialize<ApplicationIniFileBinding>(
                binding.GetRawText())
                ?? throw new InvalidDataException("File binding is missing."))
                .ValidateMaterial(path.GetString()!, bytes);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Only JSON and Base64 format errors are wrapped here; InvalidDataExceptions thrown
            // inside the try pass through unchanged. Deserializing throws JsonException on unknown
            // members, per the record's attribute, and on missing required members.
            throw new InvalidDataException(
                "File binding fields are missing or malformed.", ex);
        }
    }
    /// <summary>
    /// Rebuilds the original-file record from the stored identity, length, times, attributes and
    /// link count.
    /// </summary>
    internal ApplicationPreferenceFileOriginal ToOriginal()
        => new(new WindowsTrustFileState(
            new WindowsTrustFileIdentity(VolumeSerialNumber, FileIdLow, FileIdHigh), Length,
            LastWriteTime)
        { ChangeTimeFileTimeUtc = ChangeTime, AllocationSize = AllocationSize, Attributes = Attributes, HardLinkCount = HardLinkCount },
            CreationTime);
    /// <summary>
    /// Hashes only the machine, file ID and creation time under a fixed policy tag, so one file
    /// object gives one digest whatever its path, content or actor.
    /// </summary>
    internal string ResourceDigest() => Digest(JsonSerializer.Serialize(new
    {
        Policy = "windows-preference-object-v1",
        MachineSha256,
        VolumeSerialNumber,
        FileIdLow,
        FileIdHigh,
        CreationTime
    }));
    internal string ContextDigest() => ContextDigest(new(MachineSha256, ActorSha256));
    /// <summary>
    /// Context is validated before hashing so malformed hashes never reach the digest; the policy
    /// tag keeps it apart from ResourceDigest.
    /// </summary>
    internal static string ContextDigest(ApplicationIniFileContext context)
    {
        ValidateContext(context);
        return Digest(JsonSerializer.Serialize(new
        {
            Policy = "windows-preference-context-v1",
            context.MachineSha256,
            context.ActorSha256
        }));
    }
    /// <summary>
    /// A fixed label, so printing a binding shows none of its hashes or identifiers.
    /// </summary>
    public override string ToString() => "Acquired preference-file binding (not mutation authority)";
}
/// <summary>Native nested-envelope evidence from an acquired file graph.</summary>
internal static class ApplicationIniFileEvidence
{
    /// <summary>
    /// The backup must hold 1 to 64 ini files and no registry, service, task, quarantine or
    /// unreadable-task entries, so no captured domain is left out of the evidence.
    /// </summary>
    internal static BoundResourceMutationEvidence ForVerifiedOriginal(
        WindowsApplicationOptimizationTweak tweak, IResourceMutationExecutionScope scope,
        BackupArtifact artifact, Guid origin, ApplicationIniFileContext bindingContext)
    {
        _ = tweak ?? throw new ArgumentNullException(nameof(tweak));
        _ = scope ?? throw new ArgumentNullException(nameof(scope));
        _ = artifact ?? throw new ArgumentNullException(nameof(artifact));
        ApplicationIniFileBinding.ValidateContext(bindingContext);
        if (artifact.SchemaVersion != 3)
            throw new InvalidDataException("Historical byte-only envelopes cannot become native file authority.");
        var backup = tweak.ReadScopedRollbackBackup(artifact);
        bool filesOnly = backup.Registry.Count == 0 && backup.Services.Count == 0 &&
            backup.Tasks.Count == 0 && backup.Quarantine.Count == 0 &&
            backup.UnreadableTaskPaths.Count == 0;
        if (!filesOnly || backup.IniFiles.Count is < 1 or > 64)
            throw new InvalidDataException("Selected file evidence must not omit another captured resource domain.");
        var changes = new List<BoundResourceMutationSpec>();
        string? context = null;
        // Each file must carry a binding that matches its bytes and the caller's machine and
        // actor; as all must equal bindingContext, the first file's ContextDigest stands for every
        // file.
        for (var i = 0; i < backup.IniFiles.Count; i++)
        {
            var file = backup.IniFiles[i];
            var binding = file.FileBinding ?? throw new InvalidDataException("File identity/context was not acquired for this original.");
            var original = Convert.FromBase64String(file.OriginalBase64);
            binding.ValidateMaterial(file.FilePath, original);
            if (binding.MachineSha256 != bindingContext.MachineSha256 || binding.ActorSha256 != bindingContext.ActorSha256)
                throw new InvalidDataException("Acquired machine/account context differs from the preserved original.");
            context ??= binding.ContextDigest();
            // Unchanged files are still checked but add no spec; ids keep the backup index, so
            // with three files where only the second differs the one spec is ini-1.
            if (file.OriginalBase64 == file.DesiredBase64) continue;
            var desired = Convert.FromBase64String(file.DesiredBase64);
            changes.Add(new("ini-" + i, binding.ResourceDigest(),
                binding.OriginalContentSha256, ApplicationIniFileBinding.ContentDigest(desired)));
        }
        if (changes.Count == 0)
            throw new InvalidDataException("No preference write is selected;no write evidence is needed.");
        // context is non-null here because the loop ran at least once and sets it before any skip;
        // 3 is passed as the evidence schema.
        return BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact,
            tweak.Metadata.Id, origin, 3,
            context, changes);
    }
}
