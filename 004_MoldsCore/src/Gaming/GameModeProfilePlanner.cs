/*
 * Plans Game Mode profiles and draft sessions for one exact executable, working from an inspection
 * record and returning new objects without changing system state. CreateProfile checks the target
 * and builds a fresh profile. AssessExecutableIdentity compares a saved profile with a new
 * inspection through an ordered ladder of checks, from path mismatch, protected locations and an
 * invalid signature down to hash, size and metadata evidence, and returns a kind plus whether
 * confirmation is allowed. RefreshVerifiedIdentity, ConfirmExecutableIdentity and
 * PrepareSessionDraft each run that assessment first and act only on the kinds they accept. Every
 * profile and assessment is produced by BuildProfile or CreateAssessment and validated before it
 * is returned.
 */
using System.IO;

namespace Molds.Core.Gaming;

/// <summary>
/// Creates exact-match profile and draft-session identities without requesting
/// elevation or changing Windows state.
/// </summary>
public sealed class GameModeProfilePlanner
{
    /// <summary>
    /// Caps IdentityHistory. ConfirmExecutableIdentity keeps only the newest entries with TakeLast,
    /// so appending a 21st entry drops the oldest snapshot.
    /// </summary>
    private const int MaximumIdentityHistoryEntries = 20;

    /// <summary>
    /// These filenames are refused in any folder. The match uses ExecutableFileName alone and
    /// ignores case, so "Explorer.EXE" is blocked anywhere. The set is checked both when a target
    /// is added and when a saved profile is assessed.
    /// </summary>
    private static readonly HashSet<string> ProtectedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "csrss.exe",
        "dwm.exe",
        "explorer.exe",
        "lsass.exe",
        "services.exe",
        "smss.exe",
        "wininit.exe",
        "winlogon.exe"
    };

    /// <summary>
    /// The added and confirmed times are both addedAtUtc, and history starts empty. A
    /// caller-supplied Guid.Empty passes through the ?? unchanged and is then rejected by
    /// BuildProfile.
    /// </summary>
    public GameModeProfile CreateProfile(
        GameExecutableInspection inspection,
        DateTimeOffset addedAtUtc,
        Guid? profileId = null)
    {
        ValidateTarget(inspection);
        return BuildProfile(inspection, profileId ?? Guid.NewGuid(), addedAtUtc, addedAtUtc, Array.Empty<GameExecutableIdentityHistoryEntry>());
    }

    /// <summary>
    /// Each check returns at its first match, so the security-blocking cases win before any hash
    /// comparison is made. Only the Unchanged result passes blocksSession false, and every other
    /// result blocks session preparation through CreateAssessment's default.
    /// </summary>
    public GameExecutableIdentityAssessment AssessExecutableIdentity(
        GameModeProfile profile,
        GameExecutableInspection currentInspection)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(currentInspection);
        profile.Validate();
        currentInspection.Validate();

        // Both paths are expanded with GetFullPath, so relative or differently dotted forms of the
        // same file compare equal, with case ignored.
        var savedPath = Path.GetFullPath(profile.ExecutablePath);
        var currentPath = Path.GetFullPath(currentInspection.ExecutablePath);
        if (!savedPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase) ||
            !profile.ExecutableFileName.Equals(currentInspection.ExecutableFileName, StringComparison.OrdinalIgnoreCase))
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.SecurityReviewRequired,
                "SECURITY REVIEW REQUIRED",
                "The selected path or executable filename no longer matches the saved exact game identity. Remove the profile and add the intended executable again.",
                canConfirm: false);
        }

        // Repeats the ValidateTarget rules against the current inspection, but returns an
        // assessment instead of throwing, so a stale profile can still be reported.
        if (currentInspection.IsReparsePoint ||
            currentInspection.IsWindowsSystemPath ||
            ProtectedExecutableNames.Contains(currentInspection.ExecutableFileName))
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.SecurityReviewRequired,
                "SECURITY REVIEW REQUIRED",
                "The current executable resolves through a protected system location or a reparse point. MOLDS will not confirm this identity in place.",
                canConfirm: false);
        }

        // This check comes before the hash comparison, so a byte-identical file with an Invalid
        // signature state is never reported as Unchanged.
        if (currentInspection.SignatureState == GameExecutableSignatureState.Invalid)
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.SecurityReviewRequired,
                "SECURITY REVIEW REQUIRED",
                "The current executable reports an invalid signature state. MOLDS will not prepare a session or confirm the new identity.",
                canConfirm: false);
        }

        // Case is ignored here because BuildProfile stores the hash upper-cased, while an
        // inspection may report it in lower case.
        var hashChanged = !profile.ExecutableSha256.Equals(
            currentInspection.Sha256,
            StringComparison.OrdinalIgnoreCase);
        var sizeChanged = profile.FileSizeBytes != currentInspection.FileSizeBytes;

        if (!hashChanged && !sizeChanged)
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.Unchanged,
                "IDENTITY VERIFIED",
                "The exact executable path and SHA-256 still match the saved game identity. Existing recommendations remain scoped to this build.",
                canConfirm: false,
                blocksSession: false);
        }

        // Reaching this point means the sizes differ but the hashes match. This is treated as
        // inconsistent stored metadata rather than a new build, and it can still be confirmed.
        if (!hashChanged)
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.ReviewRequired,
                "IDENTITY REVIEW REQUIRED",
                "The executable SHA-256 matches but its persisted size metadata is inconsistent. Review the file before confirming the profile.",
                canConfirm: true);
        }

        // From here on the hash differs. The result is SecurityReviewRequired when a saved
        // Verified signature is no longer Verified or its publisher or thumbprint is blank or
        // different. It is the same when two known platform kinds differ, or the same kind has two
        // differing non-blank app ids.
        if (HasVerifiedSignatureRegression(profile, currentInspection) ||
            HasPlatformIdentityConflict(profile, currentInspection))
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.SecurityReviewRequired,
                "SECURITY REVIEW REQUIRED",
                "The executable hash changed and its verified publisher or platform identity no longer matches the saved profile. Remove the profile and review the installation source.",
                canConfirm: false);
        }

        // A conflict counts only when both sides have a value, so a blank on either side falls
        // through to the evidence count below.
        var productConflict = HasNonBlankConflict(profile.ProductName, currentInspection.ProductName);
        var companyConflict = HasNonBlankConflict(profile.CompanyName, currentInspection.CompanyName);
        if (productConflict || companyConflict)
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.ReviewRequired,
                "EXECUTABLE IDENTITY NEEDS REVIEW",
                "The executable hash changed and product or company metadata also changed. Previous benchmark evidence is historical until the new identity is reviewed and confirmed.",
                canConfirm: true);
        }

        // Absent publisher, product, and platform metadata is treated as a weak match. A
        // changed replacement executable must still be deliberately confirmed before it is
        // represented as the same exact game identity.
        var matchingHighConfidenceEvidence =
            (SameNonBlank(profile.ProductName, currentInspection.ProductName) ? 1 : 0) +
            (SameNonBlank(profile.CompanyName, currentInspection.CompanyName) ? 1 : 0) +
            (SameNonBlank(profile.SignaturePublisher, currentInspection.SignaturePublisher) ? 1 : 0) +
            (SameNonBlank(profile.SignatureThumbprint, currentInspection.SignatureThumbprint) ? 1 : 0) +
            (HasMatchingPlatformIdentity(profile, currentInspection) ? 1 : 0);

        // Example: the saved product is "Foo" and the current product is blank, no company or
        // signer is present, and both platforms are Unknown. There is no conflict and the score is
        // 0, so the result is review. If both platforms are the same known kind, the score becomes
        // 1 and the result is LikelyGameUpdate.
        if (matchingHighConfidenceEvidence == 0)
        {
            return CreateAssessment(
                GameExecutableIdentityChangeKind.ReviewRequired,
                "EXECUTABLE IDENTITY NEEDS REVIEW",
                "The executable hash changed, but MOLDS does not yet have enough matching publisher, product, or platform evidence to classify it as a likely game update. Review and explicitly confirm the new build before continuing.",
                canConfirm: true);
        }

        return CreateAssessment(
            GameExecutableIdentityChangeKind.LikelyGameUpdate,
            "GAME UPDATE DETECTED",
            "The executable content changed while its saved path and available product/platform identity remained consistent. Previous benchmark evidence is preserved as legacy data; confirm this build and capture a new baseline before applying a recommendation.",
            canConfirm: true);
    }

    /// <summary>
    /// The assessment is run again here, so any path or hash drift since an earlier call throws.
    /// Metadata such as LastWriteTimeUtc and the version strings is taken from currentInspection.
    /// The id, added time and history are carried over.
    /// </summary>
    public GameModeProfile RefreshVerifiedIdentity(
        GameModeProfile profile,
        GameExecutableInspection currentInspection,
        DateTimeOffset confirmedAtUtc)
    {
        if (AssessExecutableIdentity(profile, currentInspection).Kind != GameExecutableIdentityChangeKind.Unchanged)
        {
            throw new InvalidOperationException(
                "Only an unchanged executable identity can be refreshed without explicit update confirmation.");
        }

        return BuildProfile(
            currentInspection,
            profile.ProfileId,
            profile.AddedAtUtc,
            confirmedAtUtc,
            profile.IdentityHistory);
    }

    public GameModeProfile ConfirmExecutableIdentity(
        GameModeProfile profile,
        GameExecutableInspection currentInspection,
        DateTimeOffset confirmedAtUtc,
        string confirmationReason)
    {
        // The reason is required even when the identity turns out Unchanged, because this check
        // runs before the assessment. On that Unchanged path no history entry is added.
        ArgumentException.ThrowIfNullOrWhiteSpace(confirmationReason);
        var assessment = AssessExecutableIdentity(profile, currentInspection);
        if (assessment.Kind == GameExecutableIdentityChangeKind.Unchanged)
        {
            return RefreshVerifiedIdentity(profile, currentInspection, confirmedAtUtc);
        }

        // ExecutableMissing is rejected explicitly, whatever the value of the confirm flag.
        if (!assessment.CanConfirmNewIdentity ||
            assessment.Kind is
                GameExecutableIdentityChangeKind.SecurityReviewRequired or
                GameExecutableIdentityChangeKind.ExecutableMissing)
        {
            throw new InvalidOperationException(
                "The executable identity cannot be confirmed in place because it requires security review or no longer exists.");
        }

        // If the profile was never confirmed, the snapshot's confirmation time falls back to
        // AddedAtUtc.
        var previousConfirmedAt = profile.LastIdentityConfirmedAtUtc ?? profile.AddedAtUtc;
        // A null history is treated as empty. The new entry is appended last, then the list is
        // trimmed: 20 existing entries plus 1 gives 21, and TakeLast keeps the newest 20.
        var identityHistory = (profile.IdentityHistory ?? Array.Empty<GameExecutableIdentityHistoryEntry>())
            .Append(
                new GameExecutableIdentityHistoryEntry
                {
                    Identity = profile.CreateIdentitySnapshot(previousConfirmedAt),
                    ReplacedAtUtc = confirmedAtUtc,
                    ChangeKind = assessment.Kind,
                    ConfirmationReason = confirmationReason.Trim()
                })
            .TakeLast(MaximumIdentityHistoryEntries)
            .ToArray();

        return BuildProfile(
            currentInspection,
            profile.ProfileId,
            profile.AddedAtUtc,
            confirmedAtUtc,
            identityHistory);
    }

    /// <summary>
    /// Uses the "supervised-baseline" preset settings, built with this profile's own id and the
    /// same timestamp.
    /// </summary>
    public GameModeSessionDraft PrepareSessionDraft(
        GameModeProfile profile,
        GameExecutableInspection currentInspection,
        DateTimeOffset preparedAtUtc) =>
        PrepareSessionDraft(
            profile,
            currentInspection,
            GameModePresetCatalog.CreateSettings(profile.ProfileId, "supervised-baseline", preparedAtUtc),
            preparedAtUtc);

    public GameModeSessionDraft PrepareSessionDraft(
        GameModeProfile profile,
        GameExecutableInspection currentInspection,
        GameModeProfilePolicySettings policySettings,
        DateTimeOffset preparedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(currentInspection);
        profile.Validate();
        currentInspection.Validate();
        ArgumentNullException.ThrowIfNull(policySettings);
        policySettings.Validate();
        // Settings that belong to another profile are rejected before the identity is assessed.
        if (policySettings.ProfileId != profile.ProfileId)
        {
            throw new InvalidOperationException("The selected Game Mode preset does not belong to the exact game profile.");
        }

        var assessment = AssessExecutableIdentity(profile, currentInspection);
        // Every kind other than Unchanged throws with the assessment's title and summary. This
        // includes confirmable updates, which must go through ConfirmExecutableIdentity first.
        if (assessment.Kind != GameExecutableIdentityChangeKind.Unchanged)
        {
            throw new InvalidOperationException($"{assessment.Title}: {assessment.Summary}");
        }

        // The draft records only the requested modes. The CPU, timer, network and power enabled
        // flags and WindowsConfigurationChangesMade all start false, and RestoreRequired starts
        // true. The path and hash are copied from the saved profile, which the assessment has just
        // matched.
        var draft = new GameModeSessionDraft
        {
            SessionId = Guid.NewGuid(),
            ProfileId = profile.ProfileId,
            ExecutablePath = profile.ExecutablePath,
            ExecutableSha256 = profile.ExecutableSha256,
            PreparedAtUtc = preparedAtUtc,
            PresetId = policySettings.PresetId,
            RequestedBundleIntent = GameModePresetCatalog.CreateIntent(policySettings),
            RequestedCpuSetPolicyMode = policySettings.CpuSetPolicyMode,
            RequestedPowerPolicyMode = policySettings.PowerPolicyMode,
            RequestedNetworkPolicyMode = policySettings.NetworkPolicyMode,
            State = GameModeSessionDraftState.Ready,
            RestoreRequired = true,
            CpuPolicyEnabled = false,
            TimerPolicyEnabled = false,
            NetworkPolicyEnabled = false,
            PowerPolicyEnabled = false,
            WindowsConfigurationChangesMade = false
        };
        draft.Validate();
        return draft;
    }

    /// <summary>
    /// Shared by creation, refresh and confirmation. It re-runs ValidateTarget, so rebuilding a
    /// profile also rejects reparse points and system paths.
    /// </summary>
    private static GameModeProfile BuildProfile(
        GameExecutableInspection inspection,
        Guid profileId,
        DateTimeOffset addedAtUtc,
        DateTimeOffset confirmedAtUtc,
        IReadOnlyList<GameExecutableIdentityHistoryEntry> history)
    {
        ValidateTarget(inspection);
        // Equal times are allowed, which CreateProfile relies on when it passes the same value
        // twice. A confirmation earlier than the added time throws.
        if (profileId == Guid.Empty || confirmedAtUtc < addedAtUtc)
        {
            throw new ArgumentException("The Game Mode profile identity or confirmation time is invalid.");
        }

        // The path is expanded to full form, and the hash and thumbprint are upper-cased. Optional
        // text is trimmed, with whitespace-only values becoming null. History is copied into a new
        // array, and a null history throws.
        var profile = new GameModeProfile
        {
            SchemaVersion = 2,
            ProfileId = profileId,
            DisplayName = inspection.DisplayName.Trim(),
            ExecutablePath = Path.GetFullPath(inspection.ExecutablePath),
            ExecutableFileName = inspection.ExecutableFileName,
            ExecutableSha256 = inspection.Sha256.ToUpperInvariant(),
            FileSizeBytes = inspection.FileSizeBytes,
            LastWriteTimeUtc = inspection.LastWriteTimeUtc,
            AddedAtUtc = addedAtUtc,
            LastIdentityConfirmedAtUtc = confirmedAtUtc,
            ProductName = NormalizeOptional(inspection.ProductName),
            CompanyName = NormalizeOptional(inspection.CompanyName),
            FileVersion = NormalizeOptional(inspection.FileVersion),
            ProductVersion = NormalizeOptional(inspection.ProductVersion),
            SignatureState = inspection.SignatureState,
            SignaturePublisher = NormalizeOptional(inspection.SignaturePublisher),
            SignatureThumbprint = NormalizeOptional(inspection.SignatureThumbprint)?.ToUpperInvariant(),
            PlatformKind = inspection.PlatformKind,
            PlatformAppId = NormalizeOptional(inspection.PlatformAppId),
            IdentityHistory = (history ?? throw new ArgumentNullException(nameof(history))).ToArray()
        };

        profile.Validate();
        return profile;
    }

    /// <summary>
    /// Throws instead of returning an assessment. A reparse point is reported before a system-path
    /// or protected-name match.
    /// </summary>
    private static void ValidateTarget(GameExecutableInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        inspection.Validate();
        if (inspection.IsReparsePoint)
        {
            throw new InvalidOperationException(
                "Reparse-point executables are not accepted as exact Game Mode targets.");
        }

        if (inspection.IsWindowsSystemPath ||
            ProtectedExecutableNames.Contains(inspection.ExecutableFileName))
        {
            throw new InvalidOperationException(
                "Windows system executables cannot be added as Game Mode targets.");
        }
    }

    /// <summary>
    /// blocksSession defaults to true, so only a caller that passes false produces an assessment
    /// that does not block sessions.
    /// </summary>
    private static GameExecutableIdentityAssessment CreateAssessment(
        GameExecutableIdentityChangeKind kind,
        string title,
        string summary,
        bool canConfirm,
        bool blocksSession = true)
    {
        var assessment = new GameExecutableIdentityAssessment
        {
            Kind = kind,
            Title = title,
            Summary = summary,
            CanConfirmNewIdentity = canConfirm,
            BlocksSessionPreparation = blocksSession
        };
        assessment.Validate();
        return assessment;
    }

    /// <summary>
    /// Applies only when the saved profile was Verified. In that case the publisher and thumbprint
    /// must be non-blank on both sides and equal ignoring case, so a blank current publisher counts
    /// as a regression.
    /// </summary>
    private static bool HasVerifiedSignatureRegression(
        GameModeProfile profile,
        GameExecutableInspection current)
    {
        if (profile.SignatureState != GameExecutableSignatureState.Verified)
        {
            return false;
        }

        return current.SignatureState != GameExecutableSignatureState.Verified ||
            !SameNonBlank(profile.SignaturePublisher, current.SignaturePublisher) ||
            !SameNonBlank(profile.SignatureThumbprint, current.SignatureThumbprint);
    }

    /// <summary>
    /// Unknown on either side never conflicts, while two different known kinds always conflict.
    /// With the same kind, a conflict needs two non-blank app ids that differ.
    /// </summary>
    private static bool HasPlatformIdentityConflict(
        GameModeProfile profile,
        GameExecutableInspection current)
    {
        if (profile.PlatformKind == GameExecutablePlatformKind.Unknown ||
            current.PlatformKind == GameExecutablePlatformKind.Unknown)
        {
            return false;
        }

        if (profile.PlatformKind != current.PlatformKind)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(profile.PlatformAppId) &&
            !string.IsNullOrWhiteSpace(current.PlatformAppId) &&
            !profile.PlatformAppId.Equals(current.PlatformAppId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank app id on either side still counts as a match when the platform kinds agree and are
    /// not Unknown.
    /// </summary>
    private static bool HasMatchingPlatformIdentity(
        GameModeProfile profile,
        GameExecutableInspection current) =>
        profile.PlatformKind != GameExecutablePlatformKind.Unknown &&
        profile.PlatformKind == current.PlatformKind &&
        (string.IsNullOrWhiteSpace(profile.PlatformAppId) ||
            string.IsNullOrWhiteSpace(current.PlatformAppId) ||
            profile.PlatformAppId.Equals(current.PlatformAppId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This and SameNonBlank are not complements: when either side is blank, both return false.
    /// </summary>
    private static bool HasNonBlankConflict(string? saved, string? current) =>
        !string.IsNullOrWhiteSpace(saved) &&
        !string.IsNullOrWhiteSpace(current) &&
        !saved.Equals(current, StringComparison.OrdinalIgnoreCase);

    private static bool SameNonBlank(string? saved, string? current) =>
        !string.IsNullOrWhiteSpace(saved) &&
        !string.IsNullOrWhiteSpace(current) &&
        saved.Equals(current, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null or whitespace-only value becomes null, and any other value is trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
