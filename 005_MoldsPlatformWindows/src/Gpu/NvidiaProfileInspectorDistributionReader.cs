/*
 * Checks runtime file bytes against their definitions and collects the checked files into a
 * bundle, which is then wrapped in a result. A runtime file can only be created through a size and
 * SHA-256 check against its definition. The bundle factory re-checks each file against its
 * definition at the same position, then accepts only the four file names in their fixed order with
 * no debug symbols. The result type pairs a status with a detail message and carries a bundle only
 * on the Verified path. Byte arrays are copied on creation, on cloning and on every read, so no
 * caller shares a buffer with a stored file.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Molds.Platform.Windows.Gpu;

internal sealed class NvidiaProfileInspectorRuntimeFile
{
    /// <summary>
    /// Private copy of the file contents. It is never handed out directly.
    /// </summary>
    private readonly byte[] _bytes;

    private NvidiaProfileInspectorRuntimeFile(
        string fileName,
        NvidiaProfileInspectorArchiveEntryRole role,
        long byteLength,
        string sha256,
        ReadOnlySpan<byte> bytes)
    {
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        Role = role;
        ByteLength = byteLength;
        Sha256 = sha256 ?? throw new ArgumentNullException(nameof(sha256));
        _bytes = bytes.ToArray();
    }

    public string FileName { get; }
    public NvidiaProfileInspectorArchiveEntryRole Role { get; }
    public long ByteLength { get; }
    public string Sha256 { get; }
    /// <summary>
    /// Returns a fresh copy on each call, so a caller that changes the returned array does not
    /// alter the stored bytes.
    /// </summary>
    public byte[] GetBytes() => (byte[])_bytes.Clone();

    /// <summary>
    /// The constructor copies the span with ToArray, so the clone does not share its buffer with
    /// this instance.
    /// </summary>
    internal NvidiaProfileInspectorRuntimeFile CloneVerified() =>
        new(FileName, Role, ByteLength, Sha256, _bytes);

    /// <summary>
    /// Returns null rather than throwing when the bytes do not match, and throws only when
    /// definition is null.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeFile? TryCreateVerified(
        NvidiaProfileInspectorRuntimeFileDefinition definition,
        ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // The length check runs first, and because of the short-circuit a wrong size skips hashing
        // altogether.
        if (bytes.Length != definition.ByteLength
            || !ComputeSha256(bytes).Equals(definition.Sha256, StringComparison.Ordinal))
        {
            return null;
        }

        return new NvidiaProfileInspectorRuntimeFile(
            definition.FileName,
            definition.Role,
            definition.ByteLength,
            definition.Sha256,
            bytes);
    }

    /// <summary>
    /// Produces uppercase hex, which is why definition hashes must be uppercase to compare equal.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));
}

internal sealed class NvidiaProfileInspectorRuntimeBundle
{
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<NvidiaProfileInspectorRuntimeFile> _files;

    private NvidiaProfileInspectorRuntimeBundle(
        System.Collections.Generic.IEnumerable<NvidiaProfileInspectorRuntimeFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Each file is cloned again, so the bundle keeps its own byte copies separate from the
        // list it was built from.
        _files = Array.AsReadOnly(
            files.Select(static file => file.CloneVerified()).ToArray());
    }

    public System.Collections.Generic.IReadOnlyList<NvidiaProfileInspectorRuntimeFile> Files => _files;
    /// <summary>
    /// Depends on order: the same four files with Reference.xml in first place give false, as do
    /// three or five files.
    /// </summary>
    public bool IsComplete =>
        _files.Count == 4
        && _files[0].FileName.Equals("LICENSE.txt", StringComparison.Ordinal)
        && _files[1].FileName.Equals("Reference.xml", StringComparison.Ordinal)
        && _files[2].FileName.Equals("nvidiaProfileInspector.exe", StringComparison.Ordinal)
        && _files[3].FileName.Equals("nvidiaProfileInspector.exe.config", StringComparison.Ordinal);
    public int RuntimeFileCount => _files.Count;
    /// <summary>
    /// Either signal is enough, so a file named "X.PDB" counts even if its role is something else.
    /// </summary>
    public bool DebugSymbolsIncluded => _files.Any(static file =>
        file.Role == NvidiaProfileInspectorArchiveEntryRole.DebugSymbolDiscarded
        || file.FileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// These are constants and do not depend on the files held.
    /// </summary>
    public bool RuntimeAcquisitionIntegrated => false;
    public bool HasExecutionAuthority => false;
    public bool HasMutationAuthority => false;
    public bool ProductionReady => false;
    public bool CustomerApplyAuthorized => false;

    internal static NvidiaProfileInspectorRuntimeBundle? TryCreateVerified(
        System.Collections.Generic.IReadOnlyList<NvidiaProfileInspectorRuntimeFile> files,
        System.Collections.Generic.IReadOnlyList<NvidiaProfileInspectorRuntimeFileDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(definitions);

        // For example, four definitions with three files returns null at once.
        if (files.Count != definitions.Count)
        {
            return null;
        }

        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var definition = definitions[i];
            // The hash is recomputed from the actual bytes instead of relying on the file's Sha256
            // property. A file whose stored hash matches but whose content differs is therefore
            // still rejected.
            var bytes = file.GetBytes();

            // Files are paired with definitions by index, so a correct set in a different order
            // fails at the first name that does not match.
            if (!file.FileName.Equals(definition.FileName, StringComparison.Ordinal)
                || file.Role != definition.Role
                || file.ByteLength != definition.ByteLength
                || !file.Sha256.Equals(definition.Sha256, StringComparison.Ordinal)
                || bytes.Length != definition.ByteLength
                || !ComputeSha256(bytes).Equals(definition.Sha256, StringComparison.Ordinal))
            {
                return null;
            }
        }

        var bundle = new NvidiaProfileInspectorRuntimeBundle(files);
        // This succeeds only if the definitions themselves list exactly the four expected names in
        // order. Otherwise even a set of files that matches every definition is rejected.
        return !bundle.IsComplete || bundle.DebugSymbolsIncluded
            ? null
            : bundle;
    }

    private static string ComputeSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));
}

internal sealed class NvidiaProfileInspectorDistributionResult
{
    private NvidiaProfileInspectorDistributionResult(
        NvidiaProfileInspectorDistributionStatus status,
        string detail,
        NvidiaProfileInspectorRuntimeBundle? bundle)
    {
        Status = status;
        Detail = detail;
        Bundle = bundle;
    }

    public NvidiaProfileInspectorDistributionStatus Status { get; }
    /// <summary>
    /// True only for the Verified status, whatever Detail says.
    /// </summary>
    public bool Succeeded => Status == NvidiaProfileInspectorDistributionStatus.Verified;
    public string Detail { get; }
    public NvidiaProfileInspectorRuntimeBundle? Bundle { get; }

    public static NvidiaProfileInspectorDistributionResult Verified(
        NvidiaProfileInspectorRuntimeBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Repeats the bundle's own acceptance rule, so an incomplete bundle cannot be reported as
        // Verified through this factory.
        if (!bundle.IsComplete || bundle.DebugSymbolsIncluded)
        {
            throw new ArgumentException("A verified distribution requires a complete runtime bundle.", nameof(bundle));
        }

        return new(
            NvidiaProfileInspectorDistributionStatus.Verified,
            "The pinned NVIDIA Profile Inspector distribution and source license were verified.",
            bundle);
    }

    public static NvidiaProfileInspectorDistributionResult Failed(
        NvidiaProfileInspectorDistributionStatus status,
        string detail)
    {
        // The zero value of the status enum is refused as a failure status, and so is an empty or
        // whitespace-only detail.
        if (status == default(NvidiaProfileInspectorDistributionStatus))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        // A failed result never carries a bundle.
        return new(status, detail, null);
    }
}
