/*
 * Builds and fingerprints game mode bundles. CreateIntent checks a preset definition and its power
 * targets, builds an intent record and stores a SHA-256 of its fields in it. Capture accepts only
 * a session in Monitoring with verified process identity, a requested intent and no enabled policy
 * already restored. It turns the applied settings into a configuration record, hashes it the same
 * way and binds it to the session and process identity. Each hash is taken over newline-joined
 * text that starts with a version tag, so records with equal fields always get equal hashes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Molds.Core.Gaming;

/// <summary>Exact bound identity and semantic hashes shared by activation and outcome messages.</summary>
public static class GameModeBundleIdentity
{
	/// <summary>Creates a stable bundle intent from caller-declared preset semantics without writing.</summary>
	/// <exception cref="ArgumentNullException">The definition or targets are missing.</exception>
	/// <exception cref="InvalidDataException">A declared policy token or numeric policy value is invalid.</exception>
	public static GameModeBundleIntent CreateIntent(GameModePresetDefinition definition, IReadOnlyList<GameModePowerSettingTarget> targets)
	{
		ArgumentNullException.ThrowIfNull(definition);
		definition.Validate();
		// Rejects a null list, null entries and two targets for the same subgroup and setting
		// pair, before any target is copied into the intent.
		ValidateTargets(targets);
		var value = new GameModeBundleIntent {
			PresetId = definition.Id,
			Revision = definition.SemanticRevision,
			FoundationRevision = "above-normal-caller-timer-cpuset-qos46-v1",
			CpuSetPolicyMode = definition.CpuSetPolicyMode,
			PowerPolicyMode = definition.PowerPolicyMode,
			NetworkPolicyMode = definition.NetworkPolicyMode,
			RequestedPowerTargets = targets.ToArray().AsReadOnly(),
			SemanticSha256 = string.Empty
		};
		// HashIntent never reads SemanticSha256, so the empty placeholder does not enter the
		// digest, and the finished record carries the hash of its own other fields.
		value = value with { SemanticSha256 = HashIntent(value) };
		// Validation runs on the completed record, so it sees the real hash rather than the empty
		// placeholder.
		value.Validate();
		return value;
	}

	/// <summary>Captures target-bound configuration only after the Windows session confirms authorized activation.</summary>
	/// <exception cref="InvalidOperationException">The session is not a current exact Monitoring activation.</exception>
	public static GameModeBundleCaptureBinding Capture(GameModeProcessSession session, DateTimeOffset observedAtUtc)
	{
		ArgumentNullException.ThrowIfNull(session);
		session.Validate();
		// && binds tighter than ||, so each policy pair only fails when that policy is enabled; a
		// disabled policy's restored flag is ignored.
		if(session.State != GameModeProcessSessionState.Monitoring
			|| !session.ExactProcessIdentityVerified
			|| session.RequestedBundleIntent is null
			|| session.CpuPolicyEnabled && session.ProcessPriorityRestored
			|| session.CpuSetPolicyEnabled && session.CpuSetPolicyRestored
			|| session.PowerPolicyEnabled && session.PowerPolicyRestored
			|| session.NetworkPolicyEnabled && session.NetworkPolicyRestored)
			throw new InvalidOperationException("A current bound Monitoring session is required for configuration evidence.");
		// Disabled policies hash as WindowsManaged, empty lists or null, so a disabled policy and one
		// applied with empty values can still produce distinct text only through the mode fields.
		var configuration = new GameModeVerifiedBundleConfiguration {
			CpuSetPolicyMode = session.CpuSetPolicyEnabled ? session.AppliedCpuSetPolicyMode!.Value : GameModeCpuSetPolicyMode.WindowsManaged,
			PowerPolicyMode = session.PowerPolicyEnabled ? session.AppliedPowerPolicyMode!.Value : GameModePowerPolicyMode.WindowsManaged,
			NetworkPolicyMode = session.NetworkPolicyEnabled ? session.AppliedNetworkPolicyMode!.Value : GameModeNetworkPolicyMode.WindowsManaged,
			VerifiedPowerTargets = (session.PowerPolicyEnabled ? session.AppliedPowerSettingTargets.ToArray() : []).AsReadOnly(),
			ProcessDefaultCpuSetIds = (session.CpuSetPolicyEnabled ? session.AppliedProcessDefaultCpuSetIds.ToArray() : []).AsReadOnly(),
			ProcessPriority = session.CpuPolicyEnabled ? session.AppliedProcessPriorityClass : null,
			TimerLeaseActive = session.TimerPolicyEnabled,
			DscpValue = session.NetworkPolicyEnabled ? session.AppliedNetworkQosTarget!.DscpValue : null,
			SemanticSha256 = string.Empty
		};
		// Same two-step pattern as the intent: the hash excludes SemanticSha256, then it is
		// written into a copy made with `with`.
		var verified = configuration with { SemanticSha256 = HashConfiguration(configuration) };
		var binding = new GameModeBundleCaptureBinding {
			SessionId = session.SessionId,
			ProfileId = session.ProfileId,
			ProcessId = session.ProcessId!.Value,
			ProcessStartTimeUtc = session.ProcessStartTimeUtc!.Value,
			SessionObservedAtUtc = observedAtUtc,
			RequestedIntent = session.RequestedBundleIntent.Snapshot(),
			VerifiedConfiguration = verified
		};
		// Validation runs on the finished binding, after both hashes are in place.
		binding.Validate();
		return binding;
	}

	/// <summary>Compares two target records by complete stable identity and AC value.</summary>
	public static bool SameTarget(GameModePowerSettingTarget first, GameModePowerSettingTarget second)
		=> first.SubgroupGuid == second.SubgroupGuid && first.SettingGuid == second.SettingGuid && first.AcValue == second.AcValue;

	/// <summary>Compares target lists by exact target order and value.</summary>
	public static bool SameTargets(IReadOnlyList<GameModePowerSettingTarget> first, IReadOnlyList<GameModePowerSettingTarget> second)
		=> first.Count == second.Count && first.Zip(second).All(pair => SameTarget(pair.First, pair.Second));

	internal static void ValidateToken(string token)
	{
		// A null token throws ArgumentNullException, and an empty or whitespace token throws
		// ArgumentException.
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		// Only ASCII letters, digits, '-', '.' and '_' pass: "game.power_1" is accepted, while "a
		// b" or any non-ASCII letter throws.
		if(token.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_')))
			throw new InvalidDataException("Bundle identity tokens contain unsupported characters.");
	}

	internal static void ValidateTargets(IReadOnlyList<GameModePowerSettingTarget>? targets)
	{
		ArgumentNullException.ThrowIfNull(targets);
		foreach(var target in targets) {
			ArgumentNullException.ThrowIfNull(target);
			target.Validate();
		}
		// Uniqueness is keyed on the GUID pair only, so two targets for one setting with AC values
		// 50 and 100 count as duplicates.
		if(targets.Count != targets.Select(target => (target.SubgroupGuid, target.SettingGuid)).Distinct().Count())
			throw new InvalidDataException("Bundle identity contains duplicate Power targets.");
	}

	/// <summary>
	/// Enums enter the hash as integers, so renaming a member keeps hashes while renumbering it
	/// changes them; the targets come last and may span several lines.
	/// </summary>
	internal static string HashIntent(GameModeBundleIntent value)
		=> Hash(string.Join('\n', [
			"intent-v1",
			value.PresetId,
			value.Revision,
			value.FoundationRevision,
			((int)value.CpuSetPolicyMode).ToString(CultureInfo.InvariantCulture),
			((int)value.PowerPolicyMode).ToString(CultureInfo.InvariantCulture),
			((int)value.NetworkPolicyMode).ToString(CultureInfo.InvariantCulture),
			TargetText(value.RequestedPowerTargets)
		]));

	/// <summary>
	/// Null values become fixed words ("unobserved", "no-active-qos") instead of empty text. CPU
	/// set ids are comma-joined in list order, so an empty list gives an empty line.
	/// </summary>
	internal static string HashConfiguration(GameModeVerifiedBundleConfiguration value)
		=> Hash(string.Join('\n', [
			"verified-activation-v1",
			((int)value.CpuSetPolicyMode).ToString(CultureInfo.InvariantCulture),
			((int)value.PowerPolicyMode).ToString(CultureInfo.InvariantCulture),
			((int)value.NetworkPolicyMode).ToString(CultureInfo.InvariantCulture),
			TargetText(value.VerifiedPowerTargets),
			string.Join(',', value.ProcessDefaultCpuSetIds.Select(id => id.ToString(CultureInfo.InvariantCulture))),
			value.ProcessPriority is { } priority ? ((int)priority).ToString(CultureInfo.InvariantCulture) : "unobserved",
			value.TimerLeaseActive ? "caller-lease-active-external-effect-unverified" : "caller-lease-inactive",
			value.DscpValue is { } dscp ? dscp.ToString(CultureInfo.InvariantCulture) : "no-active-qos"
		]));

	/// <summary>
	/// Each target becomes "subgroup/setting/ac/AC-only-DC-inherited" with GUIDs in D format. List
	/// order is kept, so reordered targets hash differently, in line with SameTargets.
	/// </summary>
	private static string TargetText(IReadOnlyList<GameModePowerSettingTarget> targets)
		=> string.Join('\n', targets.Select(target => $"{target.SubgroupGuid:D}/{target.SettingGuid:D}/{target.AcValue.ToString(CultureInfo.InvariantCulture)}/AC-only-DC-inherited"));

	/// <summary>
	/// Convert.ToHexString yields 64 uppercase hex characters for the 32-byte digest.
	/// </summary>
	private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
