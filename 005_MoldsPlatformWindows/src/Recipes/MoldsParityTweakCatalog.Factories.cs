/*
 * Builds the tweak objects for a set of Windows registry preferences: OneDrive sync and Store
 * auto-download policies, menu show delay, audio ducking, Game Mode and consumer-feature policies.
 * The public factories build preference stores from target lists alone. The ForTesting variants
 * null-check injected capture, write, remove and context delegates, pass them into the same store
 * types, then call the same private Create methods, so metadata, status texts and legacy handling
 * stay identical across both paths. Most Create methods pair the live store with a
 * MoldsRegistryBundleTweak that validates legacy backups and, when requested, serves as the
 * LegacyRecovery rollback. The acceptance and testing recovery entry points pick one of four
 * edition-gated policies by id.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Writes DWORD 2 under the Store auto-download key. Passing true as restoresLegacy makes
    /// CreateStoreAutoDownload set LegacyRecovery. With no LegacyWriterIo, the legacy bundle gets a
    /// null capture and false as its last argument.
    /// </summary>
    internal static ITweak StoreAutoDownload() => CreateStoreAutoDownload(
        new LocalMachineRegistryPreferenceGroupStore(new[]
        {
            new LocalMachineRegistryPreferenceTarget(StoreAutoDownloadKeyPath, StoreAutoDownloadValueName, 2)
        }),
        WindowsPrivacyFeaturePolicySupport.GetStoreAutoUpdatePolicyUnavailableReason,
        true,
        editionNote: HostEditionNote);

    /// <summary>
    /// Builds the OneDrive policy on injected registry delegates with desired DWORD 1.
    /// restoresLegacy is left at its default of false, so the resulting tweak has no
    /// LegacyRecovery.
    /// </summary>
    internal static ITweak OneDriveSyncForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<string>? editionNote = null)
    {
        // Each delegate goes straight into the store and is invoked later, so a null is rejected
        // here rather than when the tweak runs. editionNote alone may be null.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateOneDriveSync(
            new LocalMachineRegistryPreferenceGroupStore(new[]
            {
                new LocalMachineRegistryPreferenceTarget(OneDriveSyncKeyPath, OneDriveSyncValueName, 1)
            }, capture, writeValue, removeEmptyKey),
            unsupportedReason,
            editionNote: editionNote);
    }

    /// <summary>
    /// Same Store target and desired value 2 as the public factory, but restoresLegacy stays false
    /// here, so unlike StoreAutoDownload this tweak has LegacyRecovery null.
    /// </summary>
    internal static ITweak StoreAutoDownloadForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string> unsupportedReason,
        Func<string>? editionNote = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateStoreAutoDownload(
            new LocalMachineRegistryPreferenceGroupStore(new[]
            {
                new LocalMachineRegistryPreferenceTarget(
                    StoreAutoDownloadKeyPath,
                    StoreAutoDownloadValueName,
                    2)
            }, capture, writeValue, removeEmptyKey),
            unsupportedReason,
            editionNote: editionNote);
    }

    /// <summary>
    /// The store decides what is read and written. A separate one-target legacy bundle is built on
    /// the same value name and desired 1, and is used to validate legacy backups. legacyKeyPath
    /// redirects only that legacy bundle; the store keeps the key in its own targets.
    /// LegacyRecovery is wired only when restoresLegacy is true.
    /// </summary>
    private static ITweak CreateOneDriveSync(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string> unsupportedReason,
        bool restoresLegacy = false,
        LegacyWriterIo? legacyIo = null,
        string? legacyKeyPath = null,
        Func<string>? editionNote = null)
    {
        var metadata = M(
            OneDriveSyncId,
            "Disable OneDrive File Sync",
            "Sets the policy to block OneDrive file-storage access and cloud sync. Client removal and file deletion are separate.",
            false);
        // Falls back to OneDriveSyncKeyPath when no override is given. The acceptance factory
        // passes its owned key so the legacy bundle and the store address the same place.
        var legacy = LegacyWriter(metadata, LM(
            legacyKeyPath ?? OneDriveSyncKeyPath,
            OneDriveSyncValueName,
            1), legacyIo);

        // The three positional texts cover the configured, not-configured and requested outcomes.
        // The first two are passed again, with editionNote, to EditionNoted for the detection
        // message provider.
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            "The OneDrive file-storage and sync policy is configured as disabled; effective client behavior is not verified.",
            "The OneDrive file-storage and sync policy is not explicitly configured as disabled.",
            "The OneDrive file-storage and sync policy was requested as disabled; verification is required.",
            unsupportedReasonProvider: unsupportedReason,
            detectionMessageProvider: EditionNoted(
                "The OneDrive file-storage and sync policy is configured as disabled; effective client behavior is not verified.",
                "The OneDrive file-storage and sync policy is not explicitly configured as disabled.",
                editionNote),
            validateLegacyBackup: backup => legacy.ReadLegacyBackup(backup))
        {
            LegacyRecovery = restoresLegacy ? legacy.RollbackAsync : null
        };
    }

    /// <summary>
    /// Mirrors CreateOneDriveSync with the Store value and desired DWORD 2. The legacy bundle uses
    /// legacyKeyPath when given, else StoreAutoDownloadKeyPath, and its RollbackAsync becomes
    /// LegacyRecovery only when restoresLegacy is true.
    /// </summary>
    private static ITweak CreateStoreAutoDownload(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string> unsupportedReason,
        bool restoresLegacy = false,
        LegacyWriterIo? legacyIo = null,
        string? legacyKeyPath = null,
        Func<string>? editionNote = null)
    {
        var metadata = M(
            StoreAutoDownloadId,
            "Disable Store Auto-Download",
            "Configures the policy to disable automatic Store app updates. Managed Win32 updates and effective behavior remain separate.",
            false);
        // The value name and the 2 must match the store target. Otherwise a backup validated by
        // the bundle would describe a different value than the one the store writes.
        var legacy = LegacyWriter(metadata, LM(
            legacyKeyPath ?? StoreAutoDownloadKeyPath,
            StoreAutoDownloadValueName,
            2), legacyIo);

        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            "The automatic Store app-update policy is configured as disabled; effective update behavior is not verified.",
            "The automatic Store app-update policy is not explicitly configured as disabled.",
            "The automatic Store app-update policy was requested as disabled; verification is required.",
            unsupportedReasonProvider: unsupportedReason,
            detectionMessageProvider: EditionNoted(
                "The automatic Store app-update policy is configured as disabled; effective update behavior is not verified.",
                "The automatic Store app-update policy is not explicitly configured as disabled.",
                editionNote),
            validateLegacyBackup: backup => legacy.ReadLegacyBackup(backup))
        {
            LegacyRecovery = restoresLegacy ? legacy.RollbackAsync : null
        };
    }

    /// <summary>
    /// Wraps one registry target in a bundle. With no io, the capture argument is null and the last
    /// argument is false. With io, both come from io.Capture and io.Restore, so the bundle can
    /// perform real rollback I/O through the caller's delegates.
    /// </summary>
    private static MoldsRegistryBundleTweak LegacyWriter(
        TweakMetadata metadata,
        MoldsRegistryTarget target,
        LegacyWriterIo? io) => io is null
            ? new(metadata, new[] { target }, null, false)
            : new(metadata, new[] { target }, io.Capture, io.Restore);

    /// <summary>
    /// Builds a recovery-enabled tweak whose store and legacy bundle both point at a caller-owned
    /// key. The unsupported reason always returns null, and legacy I/O stays null.
    /// </summary>
    internal static ITweak EditionGatedPolicyLegacyRecoveryForAcceptance(string id, string ownedKeyPath)
    {
        // Null, empty and whitespace paths fail here before the prefix test.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedKeyPath);
        // The live branch can only construct keys below the acceptance-only authority; publishing
        // a second key literal here would let acceptance cleanup diverge from expectation.
        if (!ownedKeyPath.StartsWith(AcceptanceKeyRoot, StringComparison.OrdinalIgnoreCase)
            || ownedKeyPath.Length <= AcceptanceKeyRoot.Length)
        {
            // The prefix match ignores case. A path exactly equal to AcceptanceKeyRoot fails the
            // length test, so only a strictly deeper key is accepted.
            throw new ArgumentException("Acceptance keys live under SOFTWARE\\MoldsAcceptance\\ only.", nameof(ownedKeyPath));
        }

        // Each arm passes ownedKeyPath twice, once as the store target and once as legacyKeyPath,
        // so detection and rollback touch the same key. Desired values are 1, 0, 1 and 2 in arm
        // order. Any other id throws ArgumentOutOfRangeException.
        return id switch
        {
            AutomaticUpdatesPolicyId => CreateAutomaticUpdatesPolicy(new LocalMachineRegistryPreferenceGroupStore(new[] { new LocalMachineRegistryPreferenceTarget(ownedKeyPath, AutomaticUpdatesPolicyValueName, 1) }), static () => null, true, legacyKeyPath: ownedKeyPath),
            WidgetsPolicyId => CreateWidgetsPolicy(new LocalMachineRegistryPreferenceGroupStore(new[] { new LocalMachineRegistryPreferenceTarget(ownedKeyPath, WidgetsPolicyValueName, 0) }), static () => null, true, legacyKeyPath: ownedKeyPath),
            OneDriveSyncId => CreateOneDriveSync(new LocalMachineRegistryPreferenceGroupStore(new[] { new LocalMachineRegistryPreferenceTarget(ownedKeyPath, OneDriveSyncValueName, 1) }), static () => null, true, legacyKeyPath: ownedKeyPath),
            StoreAutoDownloadId => CreateStoreAutoDownload(new LocalMachineRegistryPreferenceGroupStore(new[] { new LocalMachineRegistryPreferenceTarget(ownedKeyPath, StoreAutoDownloadValueName, 2) }), static () => null, true, legacyKeyPath: ownedKeyPath),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Not an edition-gated Basic device policy.")
        };
    }

    /// <summary>
    /// Builds the four edition-gated policies on their normal key paths, with the caller's
    /// LegacyWriterIo driving the legacy bundle and restoresLegacy set to true.
    /// </summary>
    internal static ITweak EditionGatedPolicyLegacyRecoveryForTesting(string id, LegacyWriterIo legacyIo)
    {
        // legacyIo is read for Capture and Restore when the bundle is built, so a null would fail
        // there anyway; this reports it up front.
        ArgumentNullException.ThrowIfNull(legacyIo);
        // The live preference store is replaced by the historical writer's bundle.
        static LocalMachineRegistryPreferenceGroupStore Store(string key, string value, int desired) =>
            new(new[] { new LocalMachineRegistryPreferenceTarget(key, value, desired) }, static () => throw new InvalidOperationException("The preference store performs no I/O for a historical receipt."), static (_, _, _) => throw new InvalidOperationException("The preference store performs no I/O for a historical receipt."), static _ => throw new InvalidOperationException("The preference store performs no I/O for a historical receipt."));

        // legacyKeyPath is not passed, so each legacy bundle uses the policy's own key path. The
        // desired values match the acceptance arms: 1, 0, 1 and 2. Unknown ids throw.
        return id switch
        {
            AutomaticUpdatesPolicyId => CreateAutomaticUpdatesPolicy(Store(AutomaticUpdatesPolicyKeyPath, AutomaticUpdatesPolicyValueName, 1), static () => null, true, legacyIo),
            WidgetsPolicyId => CreateWidgetsPolicy(Store(WidgetsPolicyKeyPath, WidgetsPolicyValueName, 0), static () => null, true, legacyIo),
            OneDriveSyncId => CreateOneDriveSync(Store(OneDriveSyncKeyPath, OneDriveSyncValueName, 1), static () => null, true, legacyIo),
            StoreAutoDownloadId => CreateStoreAutoDownload(Store(StoreAutoDownloadKeyPath, StoreAutoDownloadValueName, 2), static () => null, true, legacyIo),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Not an edition-gated Basic device policy.")
        };
    }

    /// <summary>
    /// Menu show delay is stored as a string, so the target wants the text "0" rather than a
    /// number. No legacy bundle and no unsupported-reason provider are involved.
    /// </summary>
    internal static ITweak MenuShowDelay() => CreateMenuShowDelay(
        new CurrentUserRegistryStringPreferenceGroupStore(
            new[]
            {
                new CurrentUserRegistryStringPreferenceTarget(MenuShowDelayKeyPath, MenuShowDelayValueName, "0")
            }));

    /// <summary>
    /// Unlike the local-machine testing factories, current-user stores also take a readContext
    /// delegate. All four delegates are required.
    /// </summary>
    internal static ITweak MenuShowDelayForTesting(
        Func<CurrentUserRegistryStringPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateMenuShowDelay(
            new CurrentUserRegistryStringPreferenceGroupStore(
                new[]
                {
                    new CurrentUserRegistryStringPreferenceTarget(MenuShowDelayKeyPath, MenuShowDelayValueName, "0")
                }, capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Only the store and three status texts are supplied. This tweak has no legacy backup
    /// validation, legacyOriginal or LegacyRecovery.
    /// </summary>
    private static ITweak CreateMenuShowDelay(CurrentUserRegistryStringPreferenceGroupStore store)
    {
        var metadata = M(
            MenuShowDelayId,
            "Remove Menu Show Delay",
            "Sets the stored menu-show delay preference to 0.",
            false);

        // The second text reports availability, not a not-configured state, which differs from the
        // policy tweaks above.
        return new CurrentUserRegistryStringPreferenceTweak(
            metadata,
            store,
            "The stored current-user menu-show delay preference is 0; effective menu timing is not verified.",
            "The current-user menu-show delay preference is available; live menu timing is separate.",
            "The stored current-user menu-show delay preference was requested as 0; verification is required.");
    }

    /// <summary>
    /// Requests DWORD 3 for the current-user ducking value.
    /// </summary>
    internal static ITweak AudioDucking() => CreateAudioDucking(
        new CurrentUserRegistryPreferenceGroupStore(new[]
        {
            new CurrentUserRegistryPreferenceTarget(AudioDuckingKeyPath, AudioDuckingValueName, 3)
        }));

    /// <summary>
    /// Same target and desired 3 as AudioDucking, with injected capture, write, key removal and
    /// context reading.
    /// </summary>
    internal static ITweak AudioDuckingForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateAudioDucking(
            new CurrentUserRegistryPreferenceGroupStore(new[]
            {
                new CurrentUserRegistryPreferenceTarget(
                    AudioDuckingKeyPath,
                    AudioDuckingValueName,
                    3)
            }, capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Pairs the live store with a one-target legacy bundle on the same key, value and 3. The
    /// bundle is used only for validating backups and deriving the current-user legacy original,
    /// never for rollback.
    /// </summary>
    private static ITweak CreateAudioDucking(CurrentUserRegistryPreferenceGroupStore store)
    {
        var metadata = M(
            AudioDuckingId,
            "Disable Audio Ducking",
            "Stored preference intended to disable default communications ducking. Effective volume behavior is not verified.",
            false);
        // Null capture and false mean this bundle is built without capture or restore delegates.
        // Its job here is to read and interpret backup data.
        var legacy = new MoldsRegistryBundleTweak(
            metadata,
            new[] { CU(AudioDuckingKeyPath, AudioDuckingValueName, 3) },
            null,
            false);

        return new CurrentUserRegistryPreferenceTweak(
            metadata,
            store,
            "The stored current-user communications-ducking preference is 3; effective volume behavior is not verified.",
            "The current-user communications-ducking preference is available; audio-session behavior is separate.",
            "The stored current-user communications-ducking preference was requested as 3; verification is required.",
            validateLegacyBackup: backup => legacy.ReadLegacyBackup(backup),
            legacyOriginal: backup => legacy.CurrentUserLegacyOriginal(backup));
    }

    /// <summary>
    /// Describes the two-value form, setting both GameModeValueName and AllowAutoGameMode to 0.
    /// CreateGameModeOff builds this bundle only to read backups in that form, never to write them.
    /// </summary>
    internal static MoldsRegistryBundleTweak GameModeOffLegacy() => new(
        M(
            GameModeOffId,
            "Disable Game Mode",
            "Configures current-user Game Mode preferences off. Compare the same game workload; performance improvements are not guaranteed.",
            false) with
        {
            Classification = TweakClassification.Experimental,
            Decision = ProductDecision.Advanced,
            Evidence = new[]
            {
                "https://learn.microsoft.com/windows/apps/develop/settings/settings-windows-11#gaming-game-bar-game-mode-gaming-shortcuts",
                "AutoGameModeEnabled is the documented Settings representation; the additional AllowAutoGameMode token's current semantics are not qualified.",
                "Configured preference values do not prove runtime Game Mode activation or performance benefit."
            }
        },
        new[] { CU(GameModeKeyPath, GameModeValueName, 0), CU(GameModeKeyPath, "AllowAutoGameMode", 0) });

    /// <summary>
    /// Requests only GameModeValueName as DWORD 0.
    /// </summary>
    internal static ITweak GameModeOff() => CreateGameModeOff(
        new CurrentUserRegistryPreferenceGroupStore(new[]
        {
            new CurrentUserRegistryPreferenceTarget(GameModeKeyPath, GameModeValueName, 0)
        }));

    /// <summary>
    /// Injected-delegate counterpart of GameModeOff with the same single target and desired 0.
    /// </summary>
    internal static ITweak GameModeOffForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateGameModeOff(
            new CurrentUserRegistryPreferenceGroupStore(new[]
            {
                new CurrentUserRegistryPreferenceTarget(
                    GameModeKeyPath,
                    GameModeValueName,
                    0)
            }, capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// The store has one target, but the legacy bundle still lists both tokens. A backup holding
    /// two originals can therefore be validated and read, even though only one value is requested
    /// now.
    /// </summary>
    private static ITweak CreateGameModeOff(CurrentUserRegistryPreferenceGroupStore store)
    {
        // The historical AllowAutoGameMode value is not bound to documented semantics or allowed
        // originals. Only the documented Settings preference is automatable here.
        var metadata = M(
            GameModeOffId,
            "Disable Game Mode",
            "Sets only the documented current-user Game Mode preference to off. Compare the same game workload; performance improvements are not guaranteed.",
            false) with
            {
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Advanced,
                Evidence = new[]
                {
                    "https://learn.microsoft.com/windows/apps/develop/settings/settings-windows-11#gaming-game-bar-game-mode-gaming-shortcuts",
                    "Only the documented AutoGameModeEnabled DWORD0 Settings representation is requested. AllowAutoGameMode is not qualified and is not written by this action.",
                    "Configured preference values do not prove runtime Game Mode activation or performance benefit. Historical two-token originals remain separate and unbound."
                }
            };
        // Reuses the two-target bundle so legacy backup parsing matches exactly what
        // GameModeOffLegacy describes.
        var legacy = GameModeOffLegacy();

        return new CurrentUserRegistryPreferenceTweak(
            metadata,
            store,
            "The stored current-user Game Mode preference is off; runtime game scheduling and measured performance are separate.",
            "The current-user Game Mode preference can be set to off; compare the same game workload.",
            "The stored current-user Game Mode preference was requested as off; verification is required.",
            validateLegacyBackup: backup => legacy.ReadLegacyBackup(backup),
            legacyOriginal: backup => legacy.CurrentUserLegacyOriginal(backup));
    }

    /// <summary>
    /// The target list comes from WindowsPrivacyPreferenceTweaks, and
    /// WindowsConsumerFeaturesPolicySupport supplies the unavailable reason.
    /// </summary>
    internal static ITweak ConsumerFeaturesPolicy() => CreateConsumerFeaturesPolicy(
        new LocalMachineRegistryPreferenceGroupStore(
            WindowsPrivacyPreferenceTweaks.WindowsConsumerFeaturesPolicyTargets()),
        WindowsConsumerFeaturesPolicySupport.GetUnavailableReason);

    /// <summary>
    /// Targets come from CloudOptimizedContentPolicyTargets, and the unavailable reason from the
    /// cloud-optimized-content check.
    /// </summary>
    internal static ITweak CloudOptimizedContentPolicy() => CreateCloudOptimizedContentPolicy(
        new LocalMachineRegistryPreferenceGroupStore(CloudOptimizedContentPolicyTargets()),
        WindowsConsumerFeaturesPolicySupport.GetCloudOptimizedContentUnavailableReason);
}
