/*
 * Models saved launch profiles for game executables and checks them before use. Each profile holds
 * the executable's recorded identity. Its check hands those fields to an inspection check, then
 * applies rules that depend on its schema version. A profile can turn its identity into a checked,
 * timestamped snapshot. The document record holds many profiles and checks them as a set: unique
 * IDs, one profile per full path, each profile valid, and a selection that points at an existing
 * profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Molds.Core.Gaming;

/// <summary>Persistent desktop launch profile for one user-selected game executable.</summary>
public sealed record GameModeProfile
{
    /// <summary>
    /// Only versions 1 and 2 pass Validate, and version 1 forbids any identity-confirmation data.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    public required Guid ProfileId { get; init; }

    /// <summary>
    /// Display label for the profile.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Path to the game executable.
    /// </summary>
    public required string ExecutablePath { get; init; }

    public required string ExecutableFileName { get; init; }

    /// <summary>
    /// SHA-256 hex of the game executable.
    /// </summary>
    public required string ExecutableSha256 { get; init; }

    public required long FileSizeBytes { get; init; }

    public required DateTimeOffset LastWriteTimeUtc { get; init; }

    /// <summary>When this profile entry was created (UTC).</summary>
    public required DateTimeOffset AddedAtUtc { get; init; }

    /// <summary>
    /// Last time this profile was verified against the game executable identity.
    /// </summary>
    public DateTimeOffset? LastIdentityConfirmedAtUtc { get; init; }

    public string? ProductName { get; init; }

    public string? CompanyName { get; init; }

    public string? FileVersion { get; init; }

    public string? ProductVersion { get; init; }

    public GameExecutableSignatureState SignatureState { get; init; }

    public string? SignaturePublisher { get; init; }

    public string? SignatureThumbprint { get; init; }

    public GameExecutablePlatformKind PlatformKind { get; init; }

    public string? PlatformAppId { get; init; }

    /// <summary>
    /// Audit trail of executable-identity replacements. Defaults to empty.
    /// </summary>
    public IReadOnlyList<GameExecutableIdentityHistoryEntry> IdentityHistory { get; init; }
        = Array.Empty<GameExecutableIdentityHistoryEntry>();

    /// <summary>
    /// Throws on the first broken rule instead of gathering every error, so callers see one message
    /// at a time.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion is not 1 and not 2)
            throw new InvalidDataException("Unsupported Game Mode profile schema version.");
        if (ProfileId == Guid.Empty)
            throw new ArgumentException("The Game Mode profile ID is required.", nameof(ProfileId));
        // Builds a throwaway inspection from the profile's own identity fields so the inspection
        // rules are applied as they stand, not copied here.
        new GameExecutableInspection
        {
            ExecutablePath = ExecutablePath,
            ExecutableFileName = ExecutableFileName,
            DisplayName = DisplayName,
            Sha256 = ExecutableSha256,
            FileSizeBytes = FileSizeBytes,
            LastWriteTimeUtc = LastWriteTimeUtc,
            ProductName = ProductName,
            CompanyName = CompanyName,
            FileVersion = FileVersion,
            ProductVersion = ProductVersion,
            SignatureState = SignatureState,
            SignaturePublisher = SignaturePublisher,
            SignatureThumbprint = SignatureThumbprint,
            PlatformKind = PlatformKind,
            PlatformAppId = PlatformAppId
        }.Validate();
        // Version 1 profiles return early, before the timestamp and path-binding checks below.
        if (SchemaVersion == 1)
        {
            // A null history fails here too, so a version 1 profile must carry an empty list, not
            // a missing one.
            if (LastIdentityConfirmedAtUtc is not null
                || IdentityHistory is null
                || IdentityHistory.Count != 0)
            {
                throw new InvalidDataException(
                    "A legacy Game Mode profile cannot contain v0.67 identity-lifecycle evidence.");
            }
            return;
        }

        // State corruption must fail validation, not be silently repaired.
        if (LastIdentityConfirmedAtUtc is null || LastIdentityConfirmedAtUtc < AddedAtUtc)
        {
            throw new InvalidDataException(
                "A v0.67 Game Mode profile requires a valid identity-confirmation timestamp.");
        }
        if (IdentityHistory is null)
            throw new InvalidDataException("Executable-identity history cannot be null.");
        // Each history entry is checked on its own first, so its identity path is read only after
        // that check passes.
        foreach (var entry in IdentityHistory)
        {
            entry.Validate();
            // Both paths are made full before comparing, ignoring case: a history entry for
            // "c:\games\a.exe" matches a profile path of "C:\Games\A.exe".
            if (!Path.GetFullPath(entry.Identity.ExecutablePath).Equals(
                    Path.GetFullPath(ExecutablePath), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Executable-identity history must remain bound to the same exact path.");
            }
        }
    }

    /// <summary>
    /// The caller supplies the capture time, so the snapshot does not read the clock itself.
    /// </summary>
    public GameExecutableIdentitySnapshot CreateIdentitySnapshot(DateTimeOffset capturedAtUtc)
    {
        // The path is made full and the hash is upper-cased, so snapshots of the same file compare
        // equal whatever form the profile stored.
        var snapshot = new GameExecutableIdentitySnapshot
        {
            ExecutablePath = Path.GetFullPath(ExecutablePath),
            ExecutableFileName = ExecutableFileName,
            Sha256 = ExecutableSha256.ToUpperInvariant(),
            FileSizeBytes = FileSizeBytes,
            LastWriteTimeUtc = LastWriteTimeUtc,
            ProductName = ProductName,
            CompanyName = CompanyName,
            FileVersion = FileVersion,
            ProductVersion = ProductVersion,
            SignatureState = SignatureState,
            SignaturePublisher = SignaturePublisher,
            SignatureThumbprint = SignatureThumbprint,
            PlatformKind = PlatformKind,
            PlatformAppId = PlatformAppId,
            CapturedAtUtc = capturedAtUtc
        };
        // Validate runs before the snapshot is returned, so callers never receive a snapshot that
        // fails it.
        snapshot.Validate();
        return snapshot;
    }
}

/// <summary>
/// Multiple-game profile document. Each profile is bound to an exact executable path.
/// </summary>
public sealed record GameModeProfileDocument
{
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// Null means no profile is selected; a value must match some profile's ProfileId.
    /// </summary>
    public Guid? SelectedProfileId { get; init; }

    public IReadOnlyList<GameModeProfile> Profiles { get; init; } = Array.Empty<GameModeProfile>();

    public void Validate()
    {
        if (SchemaVersion is not 1 and not 2)
            throw new InvalidDataException("Unsupported Game Mode profile-document schema version.");
        if (Profiles is null)
            throw new InvalidDataException("Game Mode profiles cannot be null.");
        // Distinct drops repeated IDs, so with three profiles and two sharing an ID the count is
        // 2, not 3, and this throws.
        if (Profiles.Select(profile => profile.ProfileId).Distinct().Count() != Profiles.Count)
            throw new InvalidDataException("Game Mode profile IDs must be unique.");
        // Paths are compared in full form, ignoring case, and a relative path resolves against the
        // process's current directory, so it can clash with an absolute one.
        if (Profiles.Select(profile => Path.GetFullPath(profile.ExecutablePath))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() != Profiles.Count)
        {
            throw new InvalidDataException("Each exact executable path can have only one Game Mode profile.");
        }
        // Runs after the uniqueness checks, so duplicate errors come before any single profile's
        // own errors.
        foreach (var profile in Profiles)
            profile.Validate();
        // With an empty profile list and a selected ID set, All is true, so the selection is
        // rejected.
        if (SelectedProfileId is { } selectedId
            && Profiles.All(profile => profile.ProfileId != selectedId))
        {
            throw new InvalidDataException("The selected Game Mode profile does not exist in the document.");
        }
    }
}
