/*
 * Builds registry preference tweaks for Brave browser policies, one per policy definition, each
 * writing a single DWORD value under the shared policy key. Create binds a tweak to the
 * native-bound group store, the Brave availability check and the browser-container qualification.
 * CreateForTesting injects capture, write, key-removal and context delegates and supplies no
 * qualification provider. Both paths meet in CreateCore, which assembles the metadata and status
 * texts and wraps the support check so that a blank reason cannot pass for a real one.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Apps;

/// <summary>Creates separately selectable fail-closed Brave preference tweaks.</summary>
internal static class WindowsBravePreferencePolicyFactory
{
    /// <summary>
    /// The key path serves both as the key of the single target and as the root handed to the group
    /// store, so the two always agree.
    /// </summary>
    private const string PolicyRoot = @"SOFTWARE\Policies\BraveSoftware\Brave";

    /// <summary>
    /// Enum.GetValues yields the defined members ordered by underlying value; ToArray builds every
    /// tweak, and its store, on each call rather than lazily.
    /// </summary>
    internal static IReadOnlyList<LocalMachineRegistryPreferenceTweak> CreateAll()
        => Enum.GetValues<BravePreferencePolicy>().Select(Create).ToArray();

    internal static LocalMachineRegistryPreferenceTweak Create(BravePreferencePolicy policy)
    {
        var definition = BravePreferencePolicyDefinition.For(policy);
        var targets = Targets(definition);
        // The store receives the same targets and root that Targets derives, binding it to exactly
        // this one policy value.
        var store = LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(targets, PolicyRoot);
        // The qualification lambda is static and returns the same browser-container qualification
        // set for every Brave policy.
        return CreateCore(definition,
            store,
            BrowserPrivacySupport.GetBraveUnavailableReason, static () => NativeFamilyQualifications.BrowserContainers);
    }

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        BravePreferencePolicy policy,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        // The definition is looked up before the delegates are null-checked, so a lookup failure
        // surfaces ahead of any argument check.
        var definition = BravePreferencePolicyDefinition.For(policy);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        // No qualification argument is passed here, so the default null reaches the tweak as its
        // qualification provider.
        return CreateCore(definition,
            LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(Targets(definition), PolicyRoot,
            capture, write, removeEmptyKey, readContext), unsupportedReason);
    }

    /// <summary>
    /// Exactly one target: the policy key, the definition's value name and its desired DWORD.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets(BravePreferencePolicyDefinition definition)
        => [new(PolicyRoot, definition.ValueName, definition.DesiredDword)];

    /// <summary>
    /// The qualification parameter is optional and defaults to null, which is the value the testing
    /// path relies on.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(BravePreferencePolicyDefinition definition,
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> readSupport, Func<string>? qualification = null) => new(new TweakMetadata
        {
            Id = definition.Id,
            Name = definition.Name,
            Description = "Stores the selected Brave policy preference for all users." +
                " " + definition.Warning +
                " Close and reopen Brave manually; MOLDS does not close it. Effective policy consumption is not verified. Updates, tasks, services and profile files are unchanged; no performance gain is claimed.",
            Classification = TweakClassification.Privacy | TweakClassification.SafeAndDocumented | TweakClassification.VersionSensitive,
            Decision = definition.Decision,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [definition.EvidenceUrl, "https://support.brave.app/hc/en-us/articles/360039248271-Group-Policy", "The retained official Brave.admx from source manifest brave9595 contains the exact " + definition.ValueName + " Boolean entry checked in observation brave9596. Template presence does not certify the installed browser, profile, channel, runtime policy consumption or a Brave-version minimum.", "Fixed Registry64 preference: " + definition.ValueName + " REG_DWORD " + definition.DesiredDword + ", independent of apps.optimize-brave and the privacy.browser-brave module.", "Basic executable acquisition uses every selected executable in the existing Program Files, Program Files (x86) and current-user application locations. A residual profile directory is not installation evidence; no Brave minimum or Chromium-to-Brave version mapping is inferred.", "Uses the existing contextual typed Registry backup and compare-before-restore pipeline, including absent BraveSoftware/Brave containers. Restore does not require Brave to remain installed and does not recover feature accounts, content or sessions.", "The existing browser-family Native context and container-recovery gate remains closed. Complete fake resource ports test software behavior only."],
        }, store, "The stored Brave " + definition.ValueName + " preference matches the requested value; effective browser behavior is not verified.", "The stored Brave " + definition.ValueName + " preference does not match the requested value.", "The Brave " + definition.ValueName + " preference was stored. Reopen Brave manually; effective browser behavior is not verified.",
        unsupportedReasonProvider: () =>
        {
            // The support delegate is read on each evaluation, not cached when the tweak is
            // created.
            var value = readSupport();
            // A null reason is passed through unchanged, and so is any reason with visible text.
            // An empty or whitespace-only reason, such as "" or "  ", throws InvalidDataException
            // instead of being returned.
            if (value is not null && string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Brave executable acquisition was not established.");
            return value;
        }, qualificationUnavailableReasonProvider: qualification);
}
