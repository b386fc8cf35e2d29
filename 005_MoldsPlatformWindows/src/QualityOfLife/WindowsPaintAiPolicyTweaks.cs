/*
 * Builds one registry-preference tweak per Paint policy, each asking for a single DWORD policy
 * value under the Paint policies key. Create pairs a native-bound store with a live support check,
 * and CreateForTesting pairs a context-bound store with caller-supplied delegates; both finish in
 * CreateCore, which attaches metadata, messages and the support check. GetUnsupportedReason opens
 * the 64-bit CurrentVersion key and hands typed value readers to ReadAcquiredSupport. That method
 * validates edition, build and UBR before PaintAiPolicyDefinitions.EvaluateSupport decides. A null
 * reason means supported, and registry access failures surface as InvalidDataException carrying
 * one shared message.
 */
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Contracts;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Paint device policies backed by the shared local-machine registry
/// preference primitive. Windows edition, build and servicing support is
/// checked before forward operations. No generic executor or arbitrary policy
/// input is introduced.
/// </summary>
internal static class WindowsPaintAiPolicyTweaks
{
    /// <summary>
    /// Both ReadAcquiredSupport and GetUnsupportedReason throw this one text, so a missing key, a
    /// wrong value type and an access failure all look the same to callers.
    /// </summary>
    private const string ContextReadUnavailable = "The Windows edition, build or servicing context could not be acquired. Paint policy remains unavailable; no value will be changed.";

    /// <summary>
    /// Yields three tweaks, in the order Cocreator, ImageCreator, GenerativeFill, and each holds
    /// its own store.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll() =>
    [
        Create(PaintAiPolicy.Cocreator),
        Create(PaintAiPolicy.ImageCreator),
        Create(PaintAiPolicy.GenerativeFill),
    ];

    /// <summary>
    /// The support check is the GetUnsupportedReason method group, so it reads the live registry
    /// each time the tweak asks, not once when the tweak is built.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create(PaintAiPolicy policy) =>
        CreateCore(
            policy,
            LocalMachineRegistryPreferenceGroupStore.CreatePaintNativeBound(
                policy,
                Targets(policy)),
            GetUnsupportedReason);

    /// <summary>
    /// Takes the same path as Create, except that the registry capture, write, key removal, context
    /// reading and support reason all come from the supplied delegates.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        PaintAiPolicy policy,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        // Each delegate is checked here, before any store is built.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);

        var store = LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
            Targets(policy),
            capture,
            write,
            removeEmptyKey,
            readContext);
        return CreateCore(policy, store, unsupportedReason);
    }

    /// <summary>
    /// Returns exactly one target, so the policies differ only in the value name taken from their
    /// definition.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets(PaintAiPolicy policy)
    {
        var definition = PaintAiPolicyDefinitions.Get(policy);
        return
        [
            new(
                @"Software\Microsoft\Windows\CurrentVersion\Policies\Paint",
                definition.ValueName,
                PaintAiPolicyDefinitions.DesiredDword),
        ];
    }

    private static LocalMachineRegistryPreferenceTweak CreateCore(
        PaintAiPolicy policy,
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);

        var definition = PaintAiPolicyDefinitions.Get(policy);
        // Turns a blank reason into an error so it cannot pass as a usable message: null gives
        // null (supported), "Requires another edition" is returned unchanged, and "" or "  "
        // throws.
        string? ReadSupportReason()
        {
            var result = unsupportedReasonProvider();
            if (result is not null && string.IsNullOrWhiteSpace(result))
            {
                throw new InvalidDataException("Paint device policy support observations are incomplete.");
            }

            return result;
        }

        // Only the three messages and the support wrapper vary with the caller; the metadata comes
        // from the definition of the policy.
        return new LocalMachineRegistryPreferenceTweak(
            new TweakMetadata
            {
                Id = definition.Id,
                Name = definition.Name,
                Description = "Requests a device policy to make this Paint feature unavailable. " +
                              "Paint remains installed; other AI features are separate. " +
                              "Effective app behavior and performance benefit are not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#" +
                    definition.EvidenceFragment,
                    "Computer policy only; not the private current-user Paint preference. " +
                    "Configuration recovery does not restore generated content, app sessions or feature availability.",
                    "Uses the existing exact local-machine snapshot, acquired Registry64 context, transaction " +
                    "and compare-before-restore pipeline. Native acquisition requires the selected policy leaf to exist; " +
                    "no container is created. Reviewed Windows edition/build/servicing support is checked before forward operations. " +
                    "Paint or NPU presence and effective app behavior are not verified.",
                ],
            },
            store,
            compliantMessage: "The selected Paint device policy is configured; effective app behavior is not verified.",
            applicableMessage: "The selected Paint device policy is not configured.",
            appliedMessage: "The selected Paint device policy was configured; effective app behavior is not verified.",
            unsupportedReasonProvider: () => ReadSupportReason());
    }

    /// <summary>
    /// Takes readers keyed by value name, so the checks can run without an open registry key. Any
    /// missing, wrong-typed or out-of-range value throws instead of producing a result.
    /// </summary>
    internal static WindowsPrivacyFeaturePolicyCompatibilityResult ReadAcquiredSupport(
        Func<string, RegistryValueKind?> readKind,
        Func<string, object?> readValue)
    {
        ArgumentNullException.ThrowIfNull(readKind);
        ArgumentNullException.ThrowIfNull(readValue);

        try
        {
            // For each name the kind is checked before the value, so a wrong-typed value is
            // rejected before its content is read. NumberStyles.None accepts only plain digits:
            // "22631" parses to 22631, while " 22631", "+22631" and "22,631" fail. UBR must be a
            // DWORD that unboxes as a non-negative int.
            if (readKind("EditionID") != RegistryValueKind.String ||
                readValue("EditionID") is not string edition ||
                string.IsNullOrWhiteSpace(edition) ||
                readKind("CurrentBuildNumber") != RegistryValueKind.String ||
                readValue("CurrentBuildNumber") is not string build ||
                !int.TryParse(build, NumberStyles.None, CultureInfo.InvariantCulture, out var buildNumber) ||
                buildNumber <= 0 ||
                readKind("UBR") != RegistryValueKind.DWord ||
                readValue("UBR") is not int revision ||
                revision < 0)
            {
                // This exception does not match the catch filter below, so it leaves the method
                // unchanged.
                throw new InvalidDataException(ContextReadUnavailable);
            }

            // isWindows is fixed to true because the values were read from a Windows registry.
            return PaintAiPolicyDefinitions.EvaluateSupport(
                isWindows: true,
                edition,
                buildNumber,
                revision);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Access failures from the readers are rethrown with the same message as invalid data.
            throw new InvalidDataException(ContextReadUnavailable);
        }
    }

    /// <summary>
    /// Returns null when supported and a message when not. Non-Windows and 32-bit processes get a
    /// message before any registry access happens.
    /// </summary>
    private static string? GetUnsupportedReason()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Paint device policy requires Windows.";
        }

        if (!Environment.Is64BitProcess)
        {
            return "Paint device policy requires the qualified 64-bit Registry context.";
        }

        try
        {
            // Asks for the 64-bit view explicitly, so reads do not depend on the default view of
            // the process.
            using var localMachine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var currentVersion = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", writable: false);
            // A missing CurrentVersion key is handled the same way as unreadable values.
            if (currentVersion is null)
            {
                throw new InvalidDataException(ContextReadUnavailable);
            }

            // GetValueKind throws IOException for a value that does not exist, and the catch below
            // turns it into the shared message. GetValue leaves environment names unexpanded, so
            // strings are checked exactly as stored.
            var compatibility = ReadAcquiredSupport(
                name => currentVersion.GetValueKind(name),
                name => currentVersion.GetValue(
                    name,
                    defaultValue: null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames));
            // Maps the evaluation to the provider contract: null when supported, otherwise the
            // message from the evaluation.
            return compatibility.IsSupported ? null : compatibility.Message;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // InvalidDataException thrown above, or inside ReadAcquiredSupport, falls outside this
            // filter and passes through unchanged.
            throw new InvalidDataException(ContextReadUnavailable);
        }
    }
}
