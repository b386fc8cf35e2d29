/*
 * Builds the registry tweak that sets the machine-wide DisableUserPresenceQos value under
 * PowerThrottling to DWORD 1. Create wires the native-bound group store to a fixed
 * qualification-pending reason. The two testing factories inject capture, write, key-removal and
 * reason delegates, one of them also a context reader. Every path goes through CreateCore, so all
 * share the same target list, metadata and status messages.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// The factory holds no state; each call builds a new store and tweak.
/// </summary>
internal static class WindowsUserPresenceQosPolicyFactory
{
	/// <summary>
	/// The qualification reason is always the same fixed text, and the unsupported-reason provider
	/// always returns null.
	/// </summary>
	internal static LocalMachineRegistryPreferenceTweak Create() => CreateCore(
		LocalMachineRegistryPreferenceGroupStore.CreateUserPresenceQosNativeBound(Targets()),
		static () => "Foreground inactivity QoS configuration requires fresh native machine/view/resolved-key context, consumer and unattended battery-test eligibility, management authority and owned exact restore qualification before activation. No value will be changed.",
		static () => null);
	/// <summary>
	/// Each delegate is checked here, so a null argument is reported by its own name before the
	/// store is built.
	/// </summary>
	internal static LocalMachineRegistryPreferenceTweak CreateForTesting(Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey, Func<string> qualificationReason, Func<string> supportOrManagementReason)
	{
		ArgumentNullException.ThrowIfNull(capture);
		ArgumentNullException.ThrowIfNull(write);
		ArgumentNullException.ThrowIfNull(removeEmptyKey);
		ArgumentNullException.ThrowIfNull(qualificationReason);
		ArgumentNullException.ThrowIfNull(supportOrManagementReason);
		return CreateCore(new LocalMachineRegistryPreferenceGroupStore(Targets(), capture, write, removeEmptyKey), qualificationReason, supportOrManagementReason);
	}
	/// <summary>
	/// Same as CreateForTesting, except the store also reads a
	/// LocalMachineRegistryPreferenceContext through readContext.
	/// </summary>
	internal static LocalMachineRegistryPreferenceTweak CreateContextBoundForTesting(Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write, Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext, Func<string> qualificationReason, Func<string> supportOrManagementReason)
	{
		ArgumentNullException.ThrowIfNull(capture);
		ArgumentNullException.ThrowIfNull(write);
		ArgumentNullException.ThrowIfNull(removeEmptyKey);
		ArgumentNullException.ThrowIfNull(readContext);
		ArgumentNullException.ThrowIfNull(qualificationReason);
		ArgumentNullException.ThrowIfNull(supportOrManagementReason);
		return CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(Targets(), capture, write, removeEmptyKey, readContext), qualificationReason, supportOrManagementReason);
	}
	/// <summary>
	/// One target: key path relative to the machine hive, value name, and the desired value 1,
	/// which disables the reduction; a new array is built per call.
	/// </summary>
	private static LocalMachineRegistryPreferenceTarget[] Targets() => [
		new("SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling", "DisableUserPresenceQos", 1),
	];
	/// <summary>
	/// Shared by all factories: the tweak id, classification, evidence text and messages stay
	/// identical whichever store is supplied.
	/// </summary>
	private static LocalMachineRegistryPreferenceTweak CreateCore(LocalMachineRegistryPreferenceGroupStore store, Func<string> qualificationReason, Func<string> supportOrManagementReason) => new(
		new()
		{
			Id = "power.disable-user-presence-qos",
			Name = "Keep foreground QoS during unattended battery tests",
			Description = "Device-wide request to disable foreground QoS reduction after user inactivity, intended for unattended tests on battery. Battery use and heat may increase. Only the selected Registry configuration is verified; effective QoS and a performance benefit are not verified.",
			Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
			Decision = ProductDecision.Advanced,
			Reversibility = Reversibility.Simple,
			RequiresRestart = false,
			Evidence =
			[
				"https://learn.microsoft.com/en-us/windows/win32/procthread/quality-of-service",
				"Microsoft documents DisableUserPresenceQos REG_DWORD1 to disable foreground inactivity QoS reduction and DWORD0 to enable it. The documented scenario is unattended performance testing on battery; a missing value is not an acquired original of zero.",
				"This selected device-wide setting is distinct from PowerThrottlingOff, process/thread execution-speed masks and timer-resolution handling. No exact minimum build, edition eligibility, consumer availability or universal gaming benefit is inferred.",
				"Uses existing exact selected-value backup, configuration verification and owned compare-before-restore. Restoring configuration cannot reverse completed workload, battery or thermal effects. No refresh or restart is requested and immediate consumer readback is not claimed.",
				"Default activation remains unavailable pending native machine/view/resolved-key context, consumer/workload eligibility, management/ownership and exact recovery qualification. No host performance measurement was acquired.",
			],
		},
		store,
		compliantMessage: "Foreground inactivity QoS reduction is configured off; effective QoS and performance are not verified.",
		applicableMessage: "Foreground inactivity QoS reduction is not configured off for the selected unattended battery-test request.",
		appliedMessage: "The foreground inactivity QoS configuration was set to off; effective QoS and performance are not verified.",
		unsupportedReasonProvider: supportOrManagementReason,
		qualificationUnavailableReasonProvider: qualificationReason);
}
