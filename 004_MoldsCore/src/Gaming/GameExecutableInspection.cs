/*
 * Holds the identity, version, signature and platform facts gathered for one chosen game
 * executable, and Validate checks that they agree with each other. Validate first rejects blank
 * required strings, so the later path, name and hash checks never see null. Malformed identity
 * data raises ArgumentException or ArgumentOutOfRangeException, while inconsistent provenance
 * raises InvalidDataException.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Molds.Core.Gaming;

/// <summary>
/// Describes a selected game executable with its file, version, signature and platform details.
/// </summary>
public sealed record GameExecutableInspection
{
    public required string ExecutablePath { get; init; }
    public required string ExecutableFileName { get; init; }
    public required string DisplayName { get; init; }
    public required string Sha256 { get; init; }
    public required long FileSizeBytes { get; init; }
    public required DateTimeOffset LastWriteTimeUtc { get; init; }
    public string? ProductName { get; init; }
    public string? CompanyName { get; init; }
    public string? FileVersion { get; init; }
    public string? ProductVersion { get; init; }
    public GameExecutableSignatureState SignatureState { get; init; }
    public string? SignaturePublisher { get; init; }
    public string? SignatureThumbprint { get; init; }
    public GameExecutablePlatformKind PlatformKind { get; init; }
    public string? PlatformAppId { get; init; }
    public bool IsReparsePoint { get; init; }
    public bool IsWindowsSystemPath { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(DisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(Sha256);
        // A rooted but drive-relative path such as "C:game.exe" fails here, as does any relative
        // path.
        if (!Path.IsPathFullyQualified(ExecutablePath))
        {
            throw new ArgumentException("The executable path must be absolute.", nameof(ExecutablePath));
        }

        if (!ExecutableFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The selected file must be a Windows executable.", nameof(ExecutableFileName));
        }

        // The name comparison ignores case, so "C:\Games\Run.EXE" matches "run.exe"; a name taken
        // from a different path is rejected.
        if (!string.Equals(Path.GetFileName(ExecutablePath), ExecutableFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The executable filename does not match its absolute path.", nameof(ExecutableFileName));
        }

        // A SHA-256 digest is 32 bytes, or 64 hex characters; Uri.IsHexDigit accepts both upper
        // and lower case, so either form passes.
        if (Sha256.Length != 64 || Sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("The executable SHA-256 identity is invalid.", nameof(Sha256));
        }

        // A zero-byte file is rejected along with negative sizes.
        if (FileSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(FileSizeBytes));
        }

        // IsDefined catches integers cast into either enum that have no named member.
        if (!Enum.IsDefined(SignatureState) || !Enum.IsDefined(PlatformKind))
        {
            throw new InvalidDataException("The executable inspection contains an unsupported provenance state.");
        }

        // Only the Verified state demands publisher and thumbprint; other states may leave them
        // empty.
        if (SignatureState == GameExecutableSignatureState.Verified &&
            (string.IsNullOrWhiteSpace(SignaturePublisher) || string.IsNullOrWhiteSpace(SignatureThumbprint)))
        {
            throw new InvalidDataException("A verified executable signature requires publisher and thumbprint evidence.");
        }

        // An app ID is meaningless without a platform to resolve it against, so Unknown must leave it
        // blank.
        if (PlatformKind == GameExecutablePlatformKind.Unknown && !string.IsNullOrWhiteSpace(PlatformAppId))
        {
            throw new InvalidDataException("A platform app ID requires a recognized platform kind.");
        }
    }
}
