/*
 * Checks saved backups before a restore confirmation is shown, and turns some of them into
 * readable text. It covers current-user registry preference backups (appearance preferences,
 * MenuShowDelay, audio ducking) and BCD boot element backups. Each preference validator maps its
 * id to the one key path and value name the backup must hold, then delegates to
 * ValidateBasicUserPreferenceBackupPresentation, which checks schema and metadata and then walks
 * the Keys array of PayloadJson. The BCD readers parse the payload, match it to a definition and
 * compare its Origin with the source transaction; CreateBcdBootElementConfirmation builds on that
 * reader. Rejections surface as InvalidDataException.
 */
using Microsoft.Win32;
using Molds.Core.Domain;
using System.Text.Json;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory {
	/// <summary>
	/// Reads no backup field before the switch, so an unknown id throws immediately. A known id
	/// fixes the single key path and value name that the later shape check requires.
	/// </summary>
	private static void ValidateSelectedAppearancePreference(BackupArtifact backup, string id) {
		var (keyPath, valueName) = id switch {
			"qol.hide-task-view-button" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowTaskViewButton"),
			"qol.disable-taskbar-app-flashing" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarFlashing"),
			"qol.disable-taskbar-app-badges" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarBadges"),
			"qol.show-hidden-files" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Hidden"),
			"qol.open-explorer-to-this-pc" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "LaunchTo"),
			"qol.show-explorer-full-path" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\CabinetState", "FullPath"),
			"qol.hide-widgets-button" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarDa"),
			"qol.left-align-taskbar" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAl"),
			"qol.disable-start-recommendations" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_IrisRecommendations"),
			"qol.enable-taskbar-end-task" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings",
				"TaskbarEndTask"),
			"qol.disable-snap-layouts-hover" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "EnableSnapAssistFlyout"),
			"qol.add-control-panel-shortcut" => (
				@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
				"{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}"),
			"qol.hide-taskbar-chat" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarMn"),
			"qol.show-only-windows-alt-tab" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "MultiTaskingAltTabFilter"),
			"qol.hide-recent-files-jump-lists" =>
				(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackDocs"),
			"qol.show-battery-percentage" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "IsBatteryPercentageEnabled"),
			"qol.disable-snap-bar" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "EnableSnapBar"),
			"qol.disable-snap-groups" =>
				(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "EnableTaskGroups"),
			"qol.show-file-transfer-details" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\OperationStatusManager", "EnthusiastMode"),
			"qol.hide-start-recommended-section-policy" =>
				(@"Software\Policies\Microsoft\Windows\Explorer", "HideRecommendedSection"),
			"qol.exclude-remote-jump-list-items" => (@"Software\Policies\Microsoft\Windows\Explorer", "NoRemoteDestinations"),
			"qol.show-file-extensions" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "HideFileExt"),
			"qol.classic-alt-tab" => (@"Software\Microsoft\Windows\CurrentVersion\Explorer", "AltTabSettings"),
			"qol.disable-aero-shake-policy" => (@"Software\Policies\Microsoft\Windows\Explorer", "NoWindowMinimizingShortcuts"),
			"qol.disable-store-open-with-suggestions" => (@"Software\Policies\Microsoft\Windows\Explorer", "NoUseStoreOpenWith"),
			"qol.disable-non-volume-autoplay-user-policy" =>
				(@"Software\Policies\Microsoft\Windows\Explorer", "NoAutoplayfornonVolume"),
			"qol.disable-autorun-commands-user-policy" =>
				(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoAutorun"),
			"qol.disable-all-drive-autoplay-user-policy" =>
				(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun"),
			_ => throw new InvalidDataException("The selected appearance preference is unknown.")
		};
		// These ids get a stricter metadata rule on top of the base check. Schema 2 must carry
		// exactly two metadata entries, and the base check then requires them to be a single scope
		// and a single registry-context. Other schema versions fall through and are rejected by
		// the base check.
		if (id is "qol.hide-start-recommended-section-policy" or "qol.exclude-remote-jump-list-items" or "qol.show-file-extensions" or "qol.classic-alt-tab"
			or "qol.disable-aero-shake-policy" or "qol.disable-store-open-with-suggestions" or "qol.disable-non-volume-autoplay-user-policy"
			or "qol.disable-autorun-commands-user-policy" or "qol.disable-all-drive-autoplay-user-policy") {
			// Example: schema 2 with scope, registry-context and one extra entry has Count 3 and
			// is rejected here, although the base check alone would accept it.
			if (backup.SchemaVersion == 2) {
				if (backup.Metadata is not { Count: 2 }) {
					throw new InvalidDataException("The selected user policy original has an undeclared context envelope.");
				}
			} else if (backup.SchemaVersion == 1 && backup.Metadata is { Count: > 0 }) {
				// A historical chain may carry only the current-user scope and no context.
				if (backup.Metadata.Count != 1 || !HasSingleMetadata(backup, "scope", out var nonCurrentUserScope)
					|| nonCurrentUserScope != "CurrentUserRegistryPreferences") {
					throw new InvalidDataException(
						"The historical user policy original cannot acquire context or another scope.");
				}
			}
		}
		// historicalHiveField is false, so schema 1 keys for these preferences are checked against
		// the field list without Hive. Only the control-panel shortcut expects a second key,
		// ClassicStartMenu, and it must hold the same value name.
		ValidateBasicUserPreferenceBackupPresentation(
			backup, keyPath, valueName, "CurrentUserRegistryPreferences", historicalHiveField: false,
			secondExpectedKey: id == "qol.add-control-panel-shortcut"
				? @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu"
				: null);
	}

	/// <summary>
	/// Uses the string-preference scope name; historicalHiveField keeps its default of true, so
	/// schema 1 keys must carry Hive 0.
	/// </summary>
	private static void ValidateMenuShowDelayBackupPresentation(BackupArtifact backup) =>
		ValidateBasicUserPreferenceBackupPresentation(
			backup, @"Control Panel\Desktop", "MenuShowDelay", "CurrentUserRegistryStringPreferences");

	/// <summary>
	/// Same shape as MenuShowDelay but under the general preference scope; schema 1 keys must also
	/// carry Hive 0.
	/// </summary>
	private static void ValidateAudioDuckingBackupPresentation(BackupArtifact backup) =>
		ValidateBasicUserPreferenceBackupPresentation(
			backup, @"Software\Microsoft\Multimedia\Audio", "UserDuckingPreference",
			"CurrentUserRegistryPreferences");

	// The exact shape every basic current-user-hive preference backup shares:
	// one value per expected key under the named scope with the expected context.
	private static void ValidateBasicUserPreferenceBackupPresentation(
		BackupArtifact backup, string expectedKey, string expectedValue, string expectedScope,
		bool historicalHiveField = true, string? secondExpectedKey = null) {
		// Schema 1 skips every metadata check here. Any other version must be exactly 2 and carry
		// a single scope equal to expectedScope plus a single registry-context.
		var historicalChain = backup.SchemaVersion == 1;
		// The SchemaVersion != 2 test is what rejects versions other than 1 and 2, such as 0 or 3.
		if (!historicalChain
			&& (backup.Metadata is null
				|| backup.SchemaVersion != 2
				|| !HasSingleMetadata(backup, "scope", out var scope)
				|| scope != expectedScope
				|| !HasSingleMetadata(backup, "registry-context", out var savedContext))) {
			throw new InvalidDataException("The selected user preference original has no supported user preference scope and context.");
		}
		// Malformed PayloadJson raises JsonException from Parse; this method does not convert it.
		using var document = JsonDocument.Parse(backup.PayloadJson);
		var root = document.RootElement;
		RequireRegistryOriginalFields(root, ["Keys"]);
		var keys = RequireProperty(root, "Keys");
		// Normally one expected key; for the control-panel shortcut there are two, and the Keys
		// array length must match exactly.
		var expectedKeys = secondExpectedKey is null ? [expectedKey] : new[] { expectedKey, secondExpectedKey };
		if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != expectedKeys.Length) {
			throw new InvalidDataException("The selected user preference original must contain only its selected keys.");
		}

		// The length check plus this case-insensitive set means each expected key appears exactly
		// once. Example: two entries for the same path in different casing fail the Add on the
		// second.
		var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var key in keys.EnumerateArray()) {
			// Only historical chains with historicalHiveField require Hive, and it must be 0.
			// Every other case uses the field list without Hive.
			if (historicalChain && historicalHiveField) {
				RequireRegistryOriginalFields(key, ["Hive", "KeyPath", "KeyExisted", "Values"]);
				if (RequireInt32(key, "Hive") != 0) {
					throw new InvalidDataException("The historical user preference original is not current-user scoped.");
				}
			} else {
				RequireRegistryOriginalFields(key, ["KeyPath", "KeyExisted", "Values"]);
			}
			var keyPath = RequireString(key, "KeyPath");
			if (!expectedKeys.Contains(keyPath, StringComparer.OrdinalIgnoreCase) || !seenKeys.Add(keyPath)) {
				throw new InvalidDataException("The selected user preference original refers to another key.");
			}
			// Each key must hold exactly one value entry, so a backup holding sibling values under
			// the same key is rejected.
			var values = RequireProperty(key, "Values");
			if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1) {
				throw new InvalidDataException("The selected user preference original must contain only its selected value.");
			}

			var value = values[0];
			RequireRegistryOriginalFields(value, ["ValueName", "Snapshot"]);
			// The value name is compared case-insensitively, matching how the key paths are
			// compared.
			if (!string.Equals(RequireString(value, "ValueName"), expectedValue, StringComparison.OrdinalIgnoreCase)) {
				throw new InvalidDataException("The selected user preference original refers to another value.");
			}
			// Checking the saved snapshot against whether the key existed is delegated per key,
			// after the identity checks have passed.
			ValidateRegistryOriginalPresentation(
				RequireBoolean(key, "KeyExisted"),
				RequireProperty(value, "Snapshot"));
		}
		// Runs once after all keys are checked; for schema 2 the context was already proven
		// present, so its content is now validated.
		if (!historicalChain && HasSingleMetadata(backup, "registry-context", out var context)) {
			ValidateCurrentUserContextPresentation(context!);
		}
	}

	/// <summary>
	/// Chooses the recovery sentence by whether the first key carries Hive, which only
	/// historical-chain payloads with the Hive field have. It then describes the saved value by its
	/// type.
	/// </summary>
	private static string FormatMenuShowDelayOriginal(JsonElement root) {
		var saved = ReadRegistryStringPreference(root, @"Control Panel\Desktop", "MenuShowDelay");
		var states = root.GetProperty("Keys")[0].TryGetProperty("Hive", out _)
			? " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
			: " Restore uses the saved account and Registry view; menu behavior and performance are separate.";
		// An absent original ends the text here; the type and data are not examined.
		if (!saved.Existed) {
			return "MenuShowDelay: the saved value was absent; Restore removes only the value created by MOLDS." + states;
		}

		// This label is used only by the generic fallback sentence at the end.
		var typeLabel = saved.Kind switch {
			(int)RegistryValueKind.String => "REG_SZ",
			(int)RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
			(int)RegistryValueKind.DWord => "REG_DWORD",
			(int)RegistryValueKind.QWord => "REG_QWORD",
			(int)RegistryValueKind.MultiString => "REG_MULTI_SZ",
			(int)RegistryValueKind.Binary => "REG_BINARY",
			(int)RegistryValueKind.None => "REG_NONE",
			_ => "Registry type"
		};
		// The DWORD is re-read through the numeric reader and shown as an unsigned
		// invariant-culture number.
		if (saved.Kind == (int)RegistryValueKind.DWord) {
			var dword = ReadRegistryPreference(root, @"Control Panel\Desktop", "MenuShowDelay").DwordValue!.Value;
			return $"MenuShowDelay: saved REG_DWORD {((uint)dword).ToString(System.Globalization.CultureInfo.InvariantCulture)}." + states;
		}
		// A REG_SZ is echoed only when it is 1 to 10 ASCII digits. Example: "400" gives "saved
		// REG_SZ text 400."; empty, "4a0" or 11 digits fall to the generic sentence.
		if (saved.Kind == (int)RegistryValueKind.String
			&& saved.StringValue is { Length: > 0 and <= 10 } text
			&& text.All(c => c >= '0' && c <= '9')) {
			return $"MenuShowDelay: saved REG_SZ text {text}." + states;
		}
		return $"MenuShowDelay: exact saved {typeLabel} type and data are retained without interpretation." + states;
	}

	/// <summary>
	/// Same recovery-sentence choice as MenuShowDelay; only a DWORD value is ever shown, and every
	/// other type gets the generic sentence with no data.
	/// </summary>
	private static string FormatAudioDuckingOriginal(JsonElement root) {
		var saved = ReadRegistryPreference(root, @"Software\Microsoft\Multimedia\Audio", "UserDuckingPreference");
		var states = root.GetProperty("Keys")[0].TryGetProperty("Hive", out _)
			? " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
			: " Restore uses the saved account and Registry view; effective audio behavior is separate.";
		if (!saved.Existed) {
			return "UserDuckingPreference: the saved value was absent; Restore removes only the value created by MOLDS." + states;
		}

		// The DWORD branch comes before the type labels, so the label switch below has no DWord
		// arm.
		if (saved.Kind == (int)RegistryValueKind.DWord) {
			return $"UserDuckingPreference: saved REG_DWORD {((uint)saved.DwordValue!.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)}." + states;
		}
		var typeLabel = saved.Kind switch {
			(int)RegistryValueKind.String => "REG_SZ",
			(int)RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
			(int)RegistryValueKind.QWord => "REG_QWORD",
			(int)RegistryValueKind.MultiString => "REG_MULTI_SZ",
			(int)RegistryValueKind.Binary => "REG_BINARY",
			(int)RegistryValueKind.None => "REG_NONE",
			_ => "Registry type"
		};
		return $"UserDuckingPreference: exact saved {typeLabel} type and data are retained without interpretation." + states;
	}

	/// <summary>
	/// True only for backups whose metadata scope is exactly bcd-boot-element-v1 and which
	/// WindowsDefaultResetDefinitions does not class as a reset backup.
	/// </summary>
	private static bool IsBcdBootElementBackup(BackupArtifact backup)
		=> backup.Metadata is not null
			&& backup.Metadata.TryGetValue("scope", out var scope)
			&& scope == "bcd-boot-element-v1"
			&& !WindowsDefaultResetDefinitions.IsResetBackup(backup);

	/// <summary>
	/// Returns null when the saved Own is JSON null, which the confirmation text treats as no
	/// element on the boot entry. A non-null result has the definition's Kind and is well formed.
	/// </summary>
	private static Molds.Core.Power.BcdElementValue? ReadBcdBootElementOriginal(
		string tweakId, BackupArtifact backup, Guid? sourceTransactionId) {
		// The definition found must carry exactly tweakId (ordinal), and the backup must name that
		// same id with schema 1 and the definition's element in metadata.
		var definition = Molds.Core.Power.BcdBootElementDefinitions.Find(tweakId);
		if (definition is null
			|| !string.Equals(definition.Id, tweakId, StringComparison.Ordinal)
			|| backup.TweakId != definition.Id
			|| backup.SchemaVersion != 1
			|| backup.Metadata is null
			|| !backup.Metadata.TryGetValue("element", out var element)
			|| element != definition.ElementName) {
			throw new InvalidDataException("The saved boot element identity, schema or scope is unsupported.");
		}
		try {
			using var document = JsonDocument.Parse(backup.PayloadJson);
			var root = document.RootElement;
			// Origin and EntryId must be non-empty GUIDs, and ElementName and ElementType must
			// match the definition. Own must be present with any value. EntryId is checked but not
			// returned.
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("Origin", out var originValue)
				|| !originValue.TryGetGuid(out var origin) || origin == Guid.Empty
				|| !root.TryGetProperty("EntryId", out var entryValue)
				|| !entryValue.TryGetGuid(out var entry) || entry == Guid.Empty
				|| !root.TryGetProperty("ElementName", out var payloadElement)
				|| payloadElement.GetString() != definition.ElementName
				|| !root.TryGetProperty("ElementType", out var payloadType)
				|| !payloadType.TryGetUInt32(out var type) || type != definition.ElementType
				|| !root.TryGetProperty("Own", out var ownValue)) {
				throw new InvalidDataException("The saved boot element original is malformed.");
			}
			// With no source transaction the origin is only required to be non-empty; with one it
			// must match exactly.
			if (sourceTransactionId is { } transactionId && origin != transactionId) {
				throw new InvalidDataException("The saved boot element origin differs from the source transaction.");
			}
			if (ownValue.ValueKind == JsonValueKind.Null) {
				return null;
			}
			// Deserialization must also agree with the definition's Kind and report IsWellFormed;
			// a JSON shape error here is caught below.
			var own = JsonSerializer.Deserialize<Molds.Core.Power.BcdElementValue>(ownValue);
			if (own is null || own.Kind != definition.Kind || !own.IsWellFormed) {
				throw new InvalidDataException("The saved boot element value is malformed.");
			}
			return own;
		} catch (JsonException exception) {
			throw new InvalidDataException("The saved boot element original is malformed.", exception);
		}
	}

	private static GeneralSafeActionRestoreConfirmationContract CreateBcdBootElementConfirmation(
		string tweakId, string currentState, Guid sourceTransactionId, BackupArtifact backup) {
		// Reading first ensures the definition exists, since the reader throws when Find returns
		// null; that is what makes the null-forgiving Find below hold.
		var own = ReadBcdBootElementOriginal(tweakId, backup, sourceTransactionId);
		var definition = Molds.Core.Power.BcdBootElementDefinitions.Find(tweakId)!;
		// Label order: no element; the desired label if it matches Desired; otherwise the default
		// label if a WindowsDefault exists and matches; otherwise the raw own.Text.
		var previousState = own is null
			? $"Saved original: no {definition.ElementName} element on the boot entry."
			: ($"Saved original: {definition.ElementName} {(
				definition.Desired.Matches(own)
				? definition.DesiredLabel
				: definition.WindowsDefault is { } windowsDefault && windowsDefault.Matches(own)
					? definition.DefaultLabel
					: own.Text)} on the boot entry.");
		// SourceLabel shows the transaction id in N format (32 hex digits without hyphens) and the
		// capture time converted to local time.
		var contract = new GeneralSafeActionRestoreConfirmationContract {
			TweakId = definition.Id,
			Title = $"Restore {definition.Name}",
			Description = "Returns the saved boot setting of the boot entry this transaction changed. "
				+ "Takes effect after restart; MOLDS does not restart Windows.",
			CurrentState = currentState,
			SavedPreviousState = previousState,
			ScopeLabel = $"This device · boot configuration · {definition.ElementName} of the changed Windows boot entry only",
			SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
			RestoreBoundaryLabel = "Restores only while the element still holds the value MOLDS wrote; "
				+ "a newer value set elsewhere is preserved. Other boot elements and entries are not touched.",
			ConfirmButtonLabel = "Restore saved boot setting"
		};
		// The contract's own Validate runs before the contract is returned.
		contract.Validate();
		return contract;
	}

	// The historical boot observation ID matching id, ignoring case; null for any other id.
	private static string? HistoricalBcdObservationId(string id)
		=> id.Equals(DynamicTickObservationId, StringComparison.OrdinalIgnoreCase) ? DynamicTickObservationId
		: id.Equals(HypervisorObservationId, StringComparison.OrdinalIgnoreCase) ? HypervisorObservationId
		: id.Equals(ElamObservationId, StringComparison.OrdinalIgnoreCase) ? ElamObservationId
		: id.Equals(VsmObservationId, StringComparison.OrdinalIgnoreCase) ? VsmObservationId
		: null;

	// Each historical observation id's single BCD element key and request wording.
	private static (string ElementKey, string Request, bool BootOnly) HistoricalBcdObservationDefinition(string id)
		=> id switch {
			DynamicTickObservationId => ("disabledynamictick", "dynamic-tick request", true),
			HypervisorObservationId => ("hypervisorlaunchtype", "hypervisor launch request", false),
			ElamObservationId => ("disableelamdrivers", "early-launch antimalware inspection request", true),
			VsmObservationId => ("vsmlaunchtype", "Virtual Secure Mode launch request", false),
			_ => throw new InvalidDataException("The selected historical boot observation is unsupported.")
		};

	// The saved text of one exact historical BCD boot element, reading the
	// payload fail-closed within its selected scope. The backup's own TweakId
	// must equal the historical id exactly and only SchemaVersion=1 is admitted.
	private static string ReadHistoricalBcdObservation(string id, BackupArtifact backup) {
		// HistoricalBcdObservationId matches case-insensitively but returns the canonical id. The
		// id != chainId test then rejects an id that differs only in casing.
		var chainId = HistoricalBcdObservationId(id);
		if (chainId is null || id != chainId || backup.TweakId != chainId
			|| backup.SchemaVersion != 1 || string.IsNullOrWhiteSpace(backup.PayloadJson)) {
			throw new InvalidDataException("The saved boot observation identity, schema or payload is unsupported.");
		}

		try {
			using var document = JsonDocument.Parse(backup.PayloadJson);
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object) {
				throw new InvalidDataException("The saved boot observation is not an object.");
			}
			// Duplicate top-level names are detected case-insensitively, so "Values" alongside
			// "values" is rejected. Only the exact-case "Values" is picked up, and other top-level
			// fields are tolerated.
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			JsonElement? values = null;
			foreach (var property in root.EnumerateObject()) {
				if (!names.Add(property.Name)) {
					throw new InvalidDataException("The saved boot observation fields are ambiguous.");
				}
				if (property.Name == "Values") {
					values = property.Value;
				}
			}
			if (values is not { ValueKind: JsonValueKind.Object }) {
				throw new InvalidDataException("The saved boot observation has no supported Values object.");
			}

			// Only the element key is needed here; the request wording and the boot-only flag are
			// not used.
			var (elementKey, _, _) = HistoricalBcdObservationDefinition(id);
			var seenElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string? request = null;
			// Every Values entry must be the selected element key, appear once ignoring case and
			// hold a string. Example: a Values object with both disabledynamictick and
			// hypervisorlaunchtype is rejected for the dynamic-tick id.
			foreach (var property in values.Value.EnumerateObject()) {
				if (!string.Equals(property.Name, elementKey, StringComparison.OrdinalIgnoreCase)
					|| !seenElements.Add(property.Name)
					|| property.Value.ValueKind != JsonValueKind.String) {
					throw new InvalidDataException("The saved boot observation is outside its selected scope.");
				}
				request = property.Value.GetString();
				// Blank text or text containing any control character is rejected.
				if (string.IsNullOrWhiteSpace(request) || request.Any(char.IsControl)) {
					throw new InvalidDataException("The saved boot observation contains invalid selected text.");
				}
			}
			return request;
		} catch (JsonException) {
			throw new InvalidDataException("The saved boot observation is malformed.");
		}
	}

	// The saved presence and value of one boot boolean element, reading the
	// pre-apply payload fail-closed: the backup's own TweakId must be the
	// definition's Id, the scope and element declared exactly, presence and
	// value consistent, and the origin matching the source transaction.
	private static (bool OwnPresent, bool? OwnValue)
		ReadBcdBootBooleanOriginal(
			Molds.Core.Power.BcdBootBooleanDefinition definition,
			BackupArtifact backup, Guid? sourceTransactionId) {
		// Only schema 2 with scope bcd-boot-boolean-v2 and the definition's element in metadata is
		// admitted, and the backup must name the definition's Id exactly.
		if (backup.TweakId != definition.Id
			|| backup.SchemaVersion != 2
			|| backup.Metadata is null
			|| !backup.Metadata.TryGetValue("scope", out var scope)
			|| scope != "bcd-boot-boolean-v2"
			|| !backup.Metadata.TryGetValue("element", out var element)
			|| element != definition.ElementName) {
			throw new InvalidDataException("The saved boot element identity, schema or scope is unsupported.");
		}

		try {
			using var document = JsonDocument.Parse(backup.PayloadJson);
			var root = document.RootElement;
			bool ownPresent;
			// Same identity fields as the element reader, plus OwnPresent, which must be a JSON
			// boolean, and OwnValue, which must exist.
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("Origin", out var originValue)
				|| !originValue.TryGetGuid(out var origin) || origin == Guid.Empty
				|| !root.TryGetProperty("EntryId", out var entryValue)
				|| !entryValue.TryGetGuid(out var entry) || entry == Guid.Empty
				|| !root.TryGetProperty("ElementName", out var payloadElement)
				|| payloadElement.GetString() != definition.ElementName
				|| !root.TryGetProperty("ElementType", out var payloadType)
				|| !payloadType.TryGetUInt32(out var type) || type != definition.ElementType
				|| !root.TryGetProperty("OwnPresent", out var presentValue)
				|| presentValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
				|| !root.TryGetProperty("OwnValue", out var ownValue)) {
				throw new InvalidDataException("The saved boot element original is malformed.");
			}
			ownPresent = presentValue.GetBoolean();
			// OwnValue may only be true, false or null; a number or string such as 1 or "true"
			// throws.
			bool? own = ownValue.ValueKind switch {
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				JsonValueKind.Null => null,
				_ => throw new InvalidDataException("The saved boot element value is malformed.")
			};
			// Presence and value must agree: OwnPresent true needs a boolean OwnValue, and
			// OwnPresent false needs null. Example: true with null is rejected.
			if (ownPresent != own.HasValue) {
				throw new InvalidDataException("The saved boot element presence and value disagree.");
			}
			// As in the element reader, the origin must match only when a source transaction is
			// given.
			if (sourceTransactionId is { } transactionId && origin != transactionId) {
				throw new InvalidDataException("The saved boot element origin differs from the source transaction.");
			}
			return (ownPresent, own);
		} catch (JsonException exception) {
			throw new InvalidDataException("The saved boot element original is malformed.", exception);
		}
	}
}
