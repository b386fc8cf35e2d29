/*
 * Records the identity of one game executable and checks that the record is consistent. The
 * identity covers path, SHA-256, size, timestamps, version strings, signature evidence and
 * platform. A snapshot can be kept in a history entry when it is replaced, and an assessment
 * records how an expected identity compares with an observed one. Each record has a Validate
 * method that throws on the first inconsistency it finds. A history entry validates its nested
 * snapshot before checking its own fields.
 */
using System;
using System.IO;
using System.Linq;

namespace Molds.Core.Gaming;

/// <summary>
/// A non-authenticating local identity summary for one exact game executable.
/// A verified Authenticode signer is retained for display when supplied, but
/// Molds does not infer authenticity from this value or relax execution policy.
/// </summary>
public sealed record GameExecutableIdentitySnapshot
{
    /// <summary>
    /// Defaults to 1, and Validate accepts only 1, so a deserialized record carrying any other
    /// version fails before any field is examined.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public required string ExecutablePath { get; init; }

    public required string ExecutableFileName { get; init; }

    public required string Sha256 { get; init; }

    public required long FileSizeBytes { get; init; }

    public required DateTimeOffset LastWriteTimeUtc { get; init; }

    public string? ProductName { get; init; }

    public string? CompanyName { get; init; }

    public string? FileVersion { get; init; }

    public string? ProductVersion { get; init; }

    public GameExecutableSignatureState SignatureState { get; init; } = GameExecutableSignatureState.Unknown;

    public string? SignaturePublisher { get; init; }

    public string? SignatureThumbprint { get; init; }

    public GameExecutablePlatformKind PlatformKind { get; init; } = GameExecutablePlatformKind.Unknown;

    public string? PlatformAppId { get; init; }

    public required DateTimeOffset CapturedAtUtc { get; init; }

    /// <summary>
    /// Checks run in order and stop at the first failure. Blank required strings raise
    /// ArgumentException, and every other rule raises InvalidDataException. LastWriteTimeUtc and
    /// CapturedAtUtc are not checked here.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion is not 1)
        {
            throw new InvalidDataException("Unsupported executable-identity snapshot schema version.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(Sha256);
        // The path must be absolute and must end in the stored filename. For example,
        // "C:\Games\game.exe" with "GAME.EXE" passes because the comparison ignores case, while a
        // relative "game.exe" fails.
        if (!Path.IsPathFullyQualified(ExecutablePath) ||
            !Path.GetFileName(ExecutablePath).Equals(ExecutableFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The executable-identity snapshot path and filename are inconsistent.");
        }

        // Exactly 64 hex characters are required, and Uri.IsHexDigit accepts both upper and lower
        // case. A size of zero also fails, so an empty file cannot form a valid identity.
        if (Sha256.Length is not 64 || Sha256.Any(static character => !Uri.IsHexDigit(character)) ||
            FileSizeBytes <= 0)
        {
            throw new InvalidDataException("The executable-identity snapshot hash or size is invalid.");
        }

        // Enum.IsDefined rejects numbers cast into either enum that have no named member, which
        // can come from deserialized input.
        if (!Enum.IsDefined(SignatureState) || !Enum.IsDefined(PlatformKind))
        {
            throw new InvalidDataException("The executable-identity snapshot contains an unsupported provenance state.");
        }

        // Only the Verified state needs both pieces of evidence. Other states may carry a
        // publisher or thumbprint or leave them empty.
        if (SignatureState is GameExecutableSignatureState.Verified &&
            (string.IsNullOrWhiteSpace(SignaturePublisher) || string.IsNullOrWhiteSpace(SignatureThumbprint)))
        {
            throw new InvalidDataException(
                "A verified executable signature requires publisher and thumbprint evidence.");
        }

        // The rule runs one way only: a recognized platform kind with no app ID is still accepted.
        if (PlatformKind is GameExecutablePlatformKind.Unknown && !string.IsNullOrWhiteSpace(PlatformAppId))
        {
            throw new InvalidDataException("A platform app ID requires a recognized platform kind.");
        }
    }
}

/// <summary>One superseded exact executable identity retained for forensics.</summary>
public sealed record GameExecutableIdentityHistoryEntry
{
    public required GameExecutableIdentitySnapshot Identity { get; init; }

    public required DateTimeOffset ReplacedAtUtc { get; init; }

    public required GameExecutableIdentityChangeKind ChangeKind { get; init; }

    /// <summary>A user-readable reason supplied for accepting this identity change.</summary>
    public required string ConfirmationReason { get; init; }

    /// <summary>
    /// The nested snapshot is validated first, so its errors surface before any history-specific
    /// rule is checked.
    /// </summary>
    public void Validate()
    {
        Identity.Validate();
        // Only real change classifications are accepted. Unchanged and ExecutableMissing describe
        // no replaced identity that could be confirmed.
        if (!Enum.IsDefined(ChangeKind) ||
            ChangeKind is GameExecutableIdentityChangeKind.Unchanged or GameExecutableIdentityChangeKind.ExecutableMissing)
        {
            throw new InvalidDataException(
                "Executable-identity history requires a confirmed changed-identity classification.");
        }

        // A replacement time equal to the capture time is allowed. Only a strictly earlier time is
        // rejected.
        if (ReplacedAtUtc < Identity.CapturedAtUtc)
        {
            throw new InvalidDataException(
                "Executable-identity history cannot replace an identity before it was captured.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ConfirmationReason);
    }
}

/// <summary>The classification between an expected and observed executable identity.</summary>
public sealed record GameExecutableIdentityAssessment
{
    public required GameExecutableIdentityChangeKind Kind { get; init; }

    public required string Title { get; init; }

    public required string Summary { get; init; }

    public required bool CanConfirmNewIdentity { get; init; }

    public required bool BlocksSessionPreparation { get; init; }

    /// <summary>Executable benchmark/session readiness is invalidated when this differs from the compared identity.</summary>
    public bool InvalidatesBenchmarkRecommendation => Kind is not GameExecutableIdentityChangeKind.Unchanged;

    /// <summary>
    /// Apart from a defined kind and non-blank text, the rules tie the two flags to the kind.
    /// Unchanged must leave both flags false.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Kind))
        {
            throw new InvalidDataException("The executable-identity assessment kind is invalid.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Summary);
        if (Kind is GameExecutableIdentityChangeKind.Unchanged &&
            (CanConfirmNewIdentity || BlocksSessionPreparation))
        {
            throw new InvalidDataException(
                "An unchanged executable identity cannot require confirmation or block a session.");
        }

        // The pattern applies to Kind alone, so a missing executable or a security review
        // is rejected only when it also allows confirmation. Either kind may still block session
        // preparation.
        if (Kind is GameExecutableIdentityChangeKind.ExecutableMissing or
                GameExecutableIdentityChangeKind.SecurityReviewRequired && CanConfirmNewIdentity)
        {
            throw new InvalidDataException("Security-review or missing executables cannot be confirmed in place.");
        }
    }

    /// <summary>
    /// Throws on a blank path. Path.GetFullPath resolves a relative path against the current
    /// working directory, so the summary always shows an absolute location.
    /// </summary>
    public static GameExecutableIdentityAssessment Missing(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The result is not validated here, but its values pass Validate: the kind is
        // ExecutableMissing, confirmation is off, and preparation is blocked, which that kind
        // permits.
        return new GameExecutableIdentityAssessment
        {
            Kind = GameExecutableIdentityChangeKind.ExecutableMissing,
            Title = "EXECUTABLE MISSING",
            Summary = $"The saved game executable no longer exists at {Path.GetFullPath(path)}. " +
                      "Select the current exact executable before continuing.",
            CanConfirmNewIdentity = false,
            BlocksSessionPreparation = true
        };
    }
}
