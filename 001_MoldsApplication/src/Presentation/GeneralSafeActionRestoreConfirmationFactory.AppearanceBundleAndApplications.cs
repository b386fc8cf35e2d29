/*
 * Checks that a saved backup payload has exactly the expected shape before any of it is turned
 * into restore-confirmation text. Any deviation throws InvalidDataException. The appearance bundle
 * path runs in two steps: ValidateExactAppearanceBundlePresentation proves each key and value name
 * appears once, and then the formatting readers can pick single elements out of the JSON. Updater
 * task receipts are read into a reset flag and display lines, which
 * CreateApplicationUpdaterTaskConfirmation turns into a validated contract. Policy-container
 * markers are checked row by row against their recorded registry state, and
 * ReadPolicyContainerAbsence returns how many of the two keys were absent.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

/// <summary>Builds the deliberately narrow restore confirmation for the two General safe actions.</summary>
public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Accepts an appearance backup only if its JSON names exactly the keys and values of the
    /// chosen recipe. For the notification id that is two keys, hives 0 and 1, each holding only
    /// DisableNotificationCenter. Any other id must have one key, hive 0, at the Personalize path,
    /// holding both theme values. After that it accepts only the known metadata shapes.
    /// </summary>
    private static void ValidateExactAppearanceBundlePresentation(
        string id,
        BackupArtifact backup)
    {
        // Only the schema 1 layout is understood, so any other version is rejected before the
        // payload is parsed.
        if (backup.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "The selected Appearance original has an unsupported schema.");
        }
        // The using declaration keeps the document, and every JsonElement taken from it, valid
        // until the method returns.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        RequireRegistryOriginalFields(
            root,
            "Keys");
        var keys = RequireProperty(root, "Keys");
        // This flag sets the expected key count, the allowed hives, the key path and the value
        // names used below.
        var notification = id == AppearanceNotificationCenterId;
        if (keys.ValueKind != JsonValueKind.Array
            || keys.GetArrayLength() != (notification ? 2 : 1))
        {
            throw new InvalidDataException(
                "The selected Appearance key originals are incomplete.");
        }
        // Each hive may appear once. For the notification recipe, two keys with hives [0, 0] fail
        // on the second Add, so only the pair {0, 1} passes the length-2 check.
        var hives = new HashSet<int>();
        foreach (var key in keys.EnumerateArray())
        {
            RequireRegistryOriginalFields(
                key,
                "Hive",
                "KeyPath",
                "KeyExisted",
                "Values");
            var hive = RequireInt32(key, "Hive");
            var notificationTarget = notification
                ? hive is 0 or 1
                : hive == 0;
            if (!notificationTarget
                || !hives.Add(hive)
                || !RequireString(key, "KeyPath").Equals(
                    notification
                        ? AppearanceNotificationKey
                        : @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The saved Appearance Registry identity is outside the selected recipe.");
            }
            // KeyExisted is read once per key and passed to every value snapshot below, so a
            // snapshot is judged against its own key's presence.
            var keyExisted = RequireBoolean(
                key,
                "KeyExisted");
            var values = RequireProperty(
                key,
                "Values");
            // Together, the length check, the membership test and the duplicate set make the saved
            // names equal the expected set exactly.
            string[] expected = notification
                ? ["DisableNotificationCenter"]
                : ["AppsUseLightTheme", "SystemUsesLightTheme"];
            if (values.ValueKind != JsonValueKind.Array
                || values.GetArrayLength() != expected.Length)
            {
                throw new InvalidDataException(
                    "The selected Appearance value originals are incomplete.");
            }
            // Names are compared case-insensitively. "AppsUseLightTheme" followed by
            // "appsuselighttheme" fails on the second Add rather than counting as two values.
            var names = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var value in values.EnumerateArray())
            {
                RequireRegistryOriginalFields(
                    value,
                    "ValueName",
                    "Snapshot");
                var name = RequireString(
                    value,
                    "ValueName");
                if (!expected.Contains(
                        name,
                        StringComparer.OrdinalIgnoreCase)
                    || !names.Add(name))
                {
                    throw new InvalidDataException(
                        "The saved Appearance value identity is additional or ambiguous.");
                }
                ValidateRegistryOriginalPresentation(
                    keyExisted,
                    RequireProperty(value, "Snapshot"));
            }
        }
        // A backup with no metadata returns here as valid. ExactAppearanceBundleContextDisclosure
        // then reports it as historical, with no recovery context.
        if (backup.Metadata is null || backup.Metadata.Count <= 0)
        {
            return;
        }
        // The current shape has exactly two entries: a registry-context payload and the
        // "exact-selected-value-and-absence" restore marker. Only this shape has its context
        // validated.
        if (backup.Metadata.Count == 2
            && HasSingleMetadata(
                backup,
                "registry-context",
                out var context)
            && HasSingleMetadata(
                backup,
                "restore",
                out var restore)
            && restore == "exact-selected-value-and-absence")
        {
            ValidateAppearanceBundleContextPresentation(context);
            return;
        }
        // The historical shape also has exactly two entries: a source accepted by
        // FormerNames.IsParityAuditSource and the older restore marker. It carries no context to
        // check.
        if (backup.Metadata.Count == 2
            && HasSingleMetadata(
                backup,
                "source",
                out var source)
            && FormerNames.IsParityAuditSource(source)
            && HasSingleMetadata(
                backup,
                "restore",
                out var historicalRestore)
            && historicalRestore == "exact-value-and-absence")
        {
            return;
        }

        throw new InvalidDataException(
            "The saved Appearance context or historical metadata is unsupported.");
    }

    /// <summary>
    /// Validates the registry-context metadata of the current shape. Parse errors come out of
    /// JsonDocument.Parse as JsonException, not as InvalidDataException.
    /// </summary>
    private static void ValidateAppearanceBundleContextPresentation(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        var metadata = document.RootElement;
        RequireRegistryOriginalFields(
            metadata,
            "Version",
            "MachineName",
            "WindowsVersion",
            "ProcessArchitecture",
            "RegistryView",
            "SessionId",
            "InteractiveSid",
            "ExecutionSid");
        // Only version 1 is accepted. Session 0 is allowed and negative sessions are rejected.
        if (RequireInt32(metadata, "Version") != 1
            || RequireInt32(metadata, "SessionId") < 0)
        {
            throw new InvalidDataException(
                "The saved Appearance context version or session is unsupported.");
        }
        // Every identity string must have visible content and no control characters, so a value
        // such as "X64\n" is rejected.
        foreach (var name in new[]
        {
            "MachineName", "WindowsVersion", "ProcessArchitecture",
            "RegistryView", "InteractiveSid", "ExecutionSid",
        })
        {
            var value = RequireString(metadata, name);
            if (string.IsNullOrWhiteSpace(value)
                || value.Any(char.IsControl))
            {
                throw new InvalidDataException(
                    "The saved Appearance context has incomplete identity observations.");
            }
        }
        var architecture = RequireString(metadata, "ProcessArchitecture");
        var view = RequireString(metadata, "RegistryView");
        // WindowsVersion must parse with Version.TryParse, for example "10.0.22631". The
        // architecture must also agree with the view: X64 or Arm64 need RegistryDefault64, and X86
        // or Arm need RegistryDefault32. So "X64" with "RegistryDefault32" throws.
        if (!Version.TryParse(
                RequireString(metadata, "WindowsVersion"),
                out _)
            || !IsAppearanceBundleSid(
                RequireString(metadata, "InteractiveSid"))
            || !IsAppearanceBundleSid(
                RequireString(metadata, "ExecutionSid"))
            || !((architecture is "X64" or "Arm64"
                  && view == "RegistryDefault64")
                 || (architecture is "X86" or "Arm"
                     && view == "RegistryDefault32")))
        {
            throw new InvalidDataException(
                "The saved Appearance build, account or Registry-view observations are invalid.");
        }
    }

    /// <summary>
    /// Checks the textual SID form S-1-authority-subauthorities: 4 to 18 dash-separated parts, so
    /// one to fifteen subauthorities. "S-1-5" has three parts and fails, while
    /// "S-1-5-21-10-20-30-1001" passes. NumberStyles.None rejects signs, spaces and separators. The
    /// authority must fit in 48 bits and each subauthority in a uint.
    /// </summary>
    private static bool IsAppearanceBundleSid(string value)
    {
        var parts = value.Split('-');
        return parts.Length is >= 4 and <= 18
            && parts[0] == "S"
            && parts[1] == "1"
            && ulong.TryParse(
                parts[2],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var authority)
            && authority <= 0xFFFF_FFFF_FFFFUL
            && parts.Skip(3).All(static part =>
                uint.TryParse(
                    part,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _));
    }

    /// <summary>
    /// Reads one saved value from a root that has already passed validation. Single throws if no
    /// element or more than one element matches, so the uniqueness checks must run first. Kind is
    /// read only when the value existed, and a DWordValue only for kind 4; otherwise both stay
    /// null.
    /// </summary>
    private static SavedRegistryPreference ReadAppearanceBundlePreference(
        JsonElement root,
        int hive,
        string keyPath,
        string name)
    {
        var key = root.GetProperty("Keys")
            .EnumerateArray()
            .Single(key =>
                RequireInt32(key, "Hive") == hive
                && RequireString(key, "KeyPath").Equals(
                    keyPath,
                    StringComparison.OrdinalIgnoreCase));
        var snapshot = key.GetProperty("Values")
            .EnumerateArray()
            .Single(value =>
                RequireString(value, "ValueName").Equals(
                    name,
                    StringComparison.OrdinalIgnoreCase))
            .GetProperty("Snapshot");
        var existed = RequireBoolean(snapshot, "Existed");
        int? kind = existed ? RequireInt32(snapshot, "Kind") : null;

        return new SavedRegistryPreference(
            RequireBoolean(key, "KeyExisted"),
            existed,
            kind,
            kind == 4
                ? RequireInt32(
                    snapshot.GetProperty("Value"),
                    "DWordValue")
                : null);
    }

    /// <summary>
    /// The dark-mode id yields two theme descriptions joined by " · ". Every other id is formatted
    /// as the notification bundle: hive 0 is described for the current user and hive 1 for this
    /// device.
    /// </summary>
    private static string FormatExactAppearanceBundleOriginal(
        string id,
        JsonElement root)
    {
        if (id == AppearanceDarkModeId)
        {
            return FormatDwordPreference(
                    "Windows app theme",
                    ReadAppearanceBundlePreference(
                        root,
                        0,
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                        "AppsUseLightTheme"),
                    "dark",
                    "light")
                + " · " + FormatDwordPreference(
                    "Windows system theme",
                    ReadAppearanceBundlePreference(
                        root,
                        0,
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                        "SystemUsesLightTheme"),
                    "dark",
                    "light");
        }
        return FormatDwordPreference(
                "Notification Center policy for the current user",
                ReadAppearanceBundlePreference(
                    root,
                    0,
                    AppearanceNotificationKey,
                    "DisableNotificationCenter"),
                "removal not requested",
                "removal requested")
            + " · " + FormatDwordPreference(
                "Notification Center policy for this device",
                ReadAppearanceBundlePreference(
                    root,
                    1,
                    AppearanceNotificationKey,
                    "DisableNotificationCenter"),
                "removal not requested",
                "removal requested");
    }

    /// <summary>
    /// Picks one of three disclosure sentences. Without a registry-context entry the backup is
    /// historical. With one, any key saved with KeyExisted false selects the absent-leaf text;
    /// otherwise the standard restore text is used.
    /// </summary>
    private static string ExactAppearanceBundleContextDisclosure(
        BackupArtifact backup)
    {
        if (backup.Metadata is null
            || !HasSingleMetadata(
                backup,
                "registry-context",
                out _))
        {
            return " Historical original: account/session/view context was not acquired; automatic recovery is unavailable.";
        }
        // The payload is parsed again here, so this relies on the validation above to have
        // confirmed Keys and KeyExisted.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        return document.RootElement.GetProperty("Keys")
            .EnumerateArray()
            .Any(key => !RequireBoolean(key, "KeyExisted"))
            ? " Acquired account and Registry-view observations are saved; the original contains an absent leaf, so automatic container recovery is unavailable."
            : " Restore uses the saved account and Registry view; visible behavior and performance are separate. Saved observations do not certify physical identity or grant recovery authority.";
    }

    /// <summary>
    /// Both the plain and the reset scope count as an updater task receipt, and any other scope
    /// value does not.
    /// </summary>
    private static bool IsApplicationUpdaterTaskBackup(BackupArtifact backup)
        => backup.Metadata is not null
            && HasSingleMetadata(
                backup,
                "scope",
                out var scope)
            && scope is
                "application-updater-tasks-v1"
                or "application-updater-tasks-reset-v1";

    /// <summary>
    /// Returns whether the receipt came from a reset and one "path state" line per recorded task.
    /// It throws InvalidDataException for a foreign set, a wrong schema, wrong metadata or a
    /// malformed payload.
    /// </summary>
    private static (
        bool Reset,
        IReadOnlyList<string> Tasks) ReadApplicationUpdaterTaskBackup(
        string tweakId,
        BackupArtifact backup)
    {
        // The declared set is found by the requested tweak id, and the backup's own TweakId must
        // match that set's Id with ordinal comparison.
        var set = ApplicationUpdaterTaskDefinitions.Find(tweakId)
            ?? throw new InvalidDataException(
                "The saved task receipt references an undeclared application updater set.");
        HasSingleMetadata(
            backup,
            "scope",
            out var scope);
        // Only the exact reset scope string sets reset; any other scope is handled as the plain
        // receipt.
        var reset = scope == "application-updater-tasks-reset-v1";
        // Because && binds tighter than ||, the operation check applies only when reset is true. A
        // plain receipt must carry one metadata entry; a reset receipt needs two, the second being
        // operation "windows-default-reset".
        if (!string.Equals(
                backup.TweakId,
                set.Id,
                StringComparison.Ordinal)
            || backup.SchemaVersion != 1
            || backup.Metadata.Count != (reset ? 2 : 1)
            || reset && (!HasSingleMetadata(
                    backup,
                    "operation",
                    out var operation)
                || operation != "windows-default-reset"))
        {
            throw new InvalidDataException(
                "The saved task receipt has a different identity, schema or scope.");
        }
        // The try converts JsonException from parsing into InvalidDataException with the parse
        // error as inner exception. InvalidDataException thrown inside passes through unchanged.
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The payload must list between 1 and 16 tasks; an empty or longer list is rejected.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Tasks", out var tasks)
                || tasks.ValueKind != JsonValueKind.Array
                || tasks.GetArrayLength() > 16
                || tasks.GetArrayLength() == 0)
            {
                throw new InvalidDataException(
                    "The saved task receipt must list the recorded tasks.");
            }
            var presented= new List<string>();
            foreach (var task in tasks.EnumerateArray())
            {
                // Every entry needs a string TaskPath that the declared set matches and an Enabled
                // property. One foreign path rejects the whole receipt.
                if (task.ValueKind != JsonValueKind.Object
                    || !task.TryGetProperty("TaskPath", out var path)
                    || path.ValueKind != JsonValueKind.String
                    || !set.Matches(path.GetString()!)
                    || !task.TryGetProperty("Enabled", out var enabled))
                {
                    throw new InvalidDataException(
                        "A saved task entry is malformed or belongs to another set.");
                }
                // Enabled true or false maps to a state word. Any other kind, such as null, is
                // shown as "not registered".
                var state = enabled.ValueKind switch
                {
                    JsonValueKind.True => "enabled",
                    JsonValueKind.False => "disabled",
                    _ => "not registered",
                };
                // Each line pairs path and state, for example "\Folder\Task disabled". The lines
                // are later joined with "; ".
                presented.Add($"{path.GetString()} {state}");
            }
            return (reset, presented);
        }
        catch (JsonException failure)
        {
            throw new InvalidDataException(
                "The saved task receipt is malformed.",
                failure);
        }
    }

    /// <summary>
    /// Builds the confirmation from a receipt read by ReadApplicationUpdaterTaskBackup. The
    /// description and the saved-state prefix switch on the reset flag.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract
        CreateApplicationUpdaterTaskConfirmation(
            string tweakId,
            string displayTitle,
            string currentState,
            Guid sourceTransactionId,
            BackupArtifact backup)
    {
        var (reset, tasks) = ReadApplicationUpdaterTaskBackup(
            tweakId,
            backup);
        // SourceLabel prints the transaction id as 32 hex digits with no hyphens and the capture
        // time converted to local time.
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = reset
                ? "Disables again the recorded updater tasks that were disabled outside MOLDS before the reset."
                : "Re-enables the recorded updater tasks MOLDS disabled.",
            CurrentState = currentState,
            SavedPreviousState = $"{(reset ? "Saved before the reset: " : "Saved originals: ")}{string.Join("; ", tasks)}.",
            ScopeLabel = "Only the task paths recorded in this receipt; tasks registered later are not touched",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only tasks that still hold the state MOLDS wrote with the saved definition; a task changed or removed elsewhere is kept as it is.",
            ConfirmButtonLabel = "Restore recorded tasks",
        };
        // Validate runs before returning, so a contract that fails its own rules is never handed
        // to the caller.
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Returns the fixed boundary text, adding the policy-container sentence only when a marker is
    /// present. Because ReadPolicyContainerAbsence fully validates that marker, a malformed marker
    /// makes this method throw instead of producing text.
    /// </summary>
    private static string ApplicationRestoreBoundary(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        var policyContainer = ReadPolicyContainerAbsence(
            document.RootElement);
        return
            "MOLDS re-checks each owned INI preference file, Registry value, "
            + "service start mode, task and quarantine path. Newer external changes "
            + "are preserved. Read-only configuration sources are not restored; "
            + "ended sessions and full file metadata are not recovered by this "
            + "confirmation."
            + (policyContainer is null
                ? string.Empty
                : " Policy-container cleanup requires recorded creation and "
                    + "unchanged identity, security and empty contents; key "
                    + "metadata is not recovered.");
    }

    /// <summary>
    /// Returns null when the payload has no BrowserPolicyOriginal marker or it is JSON null.
    /// Otherwise the marker is validated and the method returns how many of the parent and leaf
    /// keys were absent before. For example, parent present and leaf absent gives 1, and both
    /// absent gives 2.
    /// </summary>
    private static int? ReadPolicyContainerAbsence(
        JsonElement root)
    {
        if (!root.TryGetProperty(
                "BrowserPolicyOriginal",
                out var marker)
            || marker.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        try
        {
            // The application id in AppEdgePolicyId has its own reader, and only one other
            // application id is accepted below.
            if (PolicyText(root, "ApplicationId") == AppEdgePolicyId)
            {
                return ReadEdgePolicyContainerAbsence(
                    root,
                    marker);
            }
            if (PolicyText(root, "ApplicationId") != "apps.optimize-brave")
            {
                throw new InvalidDataException(
                    "The policy-container marker belongs to another application.");
            }
            RequireRegistryOriginalFields(
                marker,
                "Registry",
                "FileBefore",
                "FileAfter",
                "RegistryStartedTimestamp",
                "RegistryEndedTimestamp");
            var registry = RequireProperty(
                marker,
                "Registry");
            RequireRegistryOriginalFields(
                registry,
                "Level",
                "Context",
                "StateJson");
            // The recorded level must lie between 1 and 3 and equal the Level selected in the
            // payload root.
            var selectedLevel = PolicyInt32(
                registry,
                "Level");
            if (selectedLevel is < 1 or > 3
                || selectedLevel != PolicyInt32(root, "Level"))
            {
                throw new InvalidDataException(
                    "The policy-container marker has another selected level.");
            }
            // The context is parsed from the raw JSON text, and only the 64-bit registry view is
            // accepted.
            var context = LocalMachineRegistryPreferenceContext.Parse(
                RequireProperty(registry, "Context").GetRawText());
            if (context.View !=
                LocalMachineRegistryView.Registry64)
            {
                throw new InvalidDataException(
                    "The policy-container marker has another Registry view.");
            }
            // The registry read interval must not run backwards. An end earlier than the start
            // rejects the marker.
            var registryStarted = PolicyTimestamp(
                marker,
                "RegistryStartedTimestamp");
            var registryEnded = PolicyTimestamp(
                marker,
                "RegistryEndedTimestamp");
            if (registryEnded < registryStarted)
            {
                throw new InvalidDataException(
                    "The policy-container acquisition interval is inconsistent.");
            }
            // The file is observed before the registry read, bounded by 0 and the start time, and
            // after it, from the end time to long.MaxValue. The two observations must be equal, so
            // a change during acquisition rejects the marker.
            var before = PolicyFileObservation(
                RequireProperty(marker, "FileBefore"),
                context,
                0,
                registryStarted);
            var after = PolicyFileObservation(
                RequireProperty(marker, "FileAfter"),
                context,
                registryEnded,
                long.MaxValue);
            if (before != after)
            {
                throw new InvalidDataException(
                    "The recorded policy/file context changed during acquisition.");
            }
            // StateJson holds a nested JSON document as a string, so it is parsed separately and
            // disposed at method exit.
            using var state = JsonDocument.Parse(
                PolicyText(registry, "StateJson"));
            var stateRoot = state.RootElement;
            RequireRegistryOriginalFields(stateRoot, "Keys");
            var keys = RequireArray(stateRoot, "Keys");
            // Exactly two keys are allowed. The path check and TryAdd below then force one parent
            // entry and one leaf entry.
            if (keys.GetArrayLength() != 2)
            {
                throw new InvalidDataException(
                    "The selected policy-container history is incomplete.");
            }
            var byPath = new Dictionary<string, JsonElement>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys.EnumerateArray())
            {
                RequireRegistryOriginalFields(
                    key,
                    "KeyPath",
                    "KeyExisted",
                    "Values");
                var path = PolicyText(
                    key,
                    "KeyPath");
                if ((!path.Equals(
                            AppPolicyParent,
                            StringComparison.OrdinalIgnoreCase)
                        && !path.Equals(
                            AppPolicyLeaf,
                            StringComparison.OrdinalIgnoreCase))
                    || !byPath.TryAdd(path, key))
                {
                    throw new InvalidDataException(
                        "The recorded policy-container selection is ambiguous or outside its scope.");
                }
                RequireBoolean(key, "KeyExisted");
                RequireArray(key, "Values");
            }
            // With two distinct entries, each either the parent or the leaf path, both lookups are
            // guaranteed to find an entry.
            var parentState = byPath[AppPolicyParent];
            var leafState = byPath[AppPolicyLeaf];
            var parentExisted = RequireBoolean(
                parentState,
                "KeyExisted");
            var leafExisted = RequireBoolean(
                leafState,
                "KeyExisted");
            // A leaf cannot exist under an absent parent, and the parent must have recorded no
            // values of its own.
            if ((!parentExisted && leafExisted)
                || RequireArray(parentState, "Values")
                    .GetArrayLength() != 0)
            {
                throw new InvalidDataException(
                    "The recorded policy-container ancestry is contradictory.");
            }
            // Each recorded leaf value pairs with one selected row. Between 1 and 64 rows are
            // allowed, and the counts must be equal.
            var removedValues = RequireArray(
                leafState,
                "Values");
            var desiredRows = RequireArray(
                root,
                "Registry");
            var rowCount = desiredRows.GetArrayLength();
            if (rowCount is < 1 or > 64
                || removedValues.GetArrayLength() != desiredRows.GetArrayLength())
            {
                throw new InvalidDataException(
                    "The recorded policy-container values differ from the selected rows.");
            }
            // Recorded names are keyed case-insensitively. Each snapshot is checked against the
            // leaf's presence before it is stored.
            var removedByName = new Dictionary<string, JsonElement>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var removedValue in removedValues.EnumerateArray())
            {
                RequireRegistryOriginalFields(
                    removedValue,
                    "ValueName",
                    "Snapshot");
                var valueName = PolicyText(
                    removedValue,
                    "ValueName");
                var snapshot = RequireProperty(
                    removedValue,
                    "Snapshot");
                ValidateRegistryOriginalPresentation(leafExisted, snapshot);
                if (!removedByName.TryAdd(
                    valueName,
                    snapshot))
                {
                    throw new InvalidDataException(
                        "Recorded policy value names are ambiguous.");
                }
            }
            var desiredNames = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // Row names must be unique and each must be found among the recorded names. Together
            // with the equal counts this is a one-to-one pairing: three rows and three recorded
            // names pass only if the two name sets are the same.
            foreach (var desired in desiredRows.EnumerateArray())
            {
                var valueName = PolicyText(desired, "ValueName");
                if (!desiredNames.Add(valueName)
                    || !removedByName.TryGetValue(
                        valueName,
                        out var recorded))
                {
                    throw new InvalidDataException(
                        "The selected policy rows differ from their recorded original.");
                }
                ValidatePolicyRowProjection(
                    desired,
                    recorded);
            }
            // Absent parent and absent leaf each add one, giving a value from 0 to 2.
            return (parentExisted ? 0 : 1)
                + (leafExisted ? 0 : 1);
        }
        catch (JsonException failure)
        {
            throw new InvalidDataException(
                "The saved policy-container marker is malformed.",
                failure);
        }
    }

    /// <summary>
    /// Checks that one selected policy row matches its recorded snapshot. It must target the fixed
    /// hive, the chosen leaf path (AppPolicyLeaf by default) and the same existence as the
    /// snapshot, then carry only content consistent with the recorded kind.
    /// </summary>
    private static void ValidatePolicyRowProjection(
        JsonElement row,
        JsonElement snapshot,
        string? selectedLeaf = null)
    {
        RequireRegistryOriginalFields(
            row,
            "Hive",
            "KeyPath",
            "ValueName",
            "DesiredValue",
            "Existed",
            "Kind",
            "StringValue",
            "StringArrayValue",
            "IntegerValue",
            "BinaryBase64");
        if (PolicyInt32(row, "Hive") != -2147483646
            || !PolicyText(row, "KeyPath").Equals(
                selectedLeaf ?? AppPolicyLeaf,
                StringComparison.OrdinalIgnoreCase)
            || RequireBoolean(row, "Existed")
                != RequireBoolean(snapshot, "Existed"))
        {
            throw new InvalidDataException(
                "The selected policy row has contradictory target or value facts.");
        }
        // DesiredValue must be readable as an Int32, but its value is not used further.
        PolicyInt32(row, "DesiredValue");
        var expectedKind = PolicyInt32(row, "Kind");
        string[] typedFields =
        [
            "StringValue",
            "StringArrayValue",
            "IntegerValue",
            "BinaryBase64",
        ];
        // For a value that did not exist, the row must have Kind 0 and every typed field null.
        if (!RequireBoolean(snapshot, "Existed"))
        {
            if (expectedKind != 0
                || typedFields.Any(field =>
                    RequireProperty(row, field).ValueKind
                    != JsonValueKind.Null))
            {
                throw new InvalidDataException(
                    "An absent selected policy row contains invented original data.");
            }
            return;
        }
        // The row's kind must equal the snapshot's kind, and -1 is rejected even when both sides
        // agree.
        if (expectedKind != PolicyInt32(snapshot, "Kind")
            || expectedKind == -1)
        {
            throw new InvalidDataException(
                "The selected policy row has another or unsupported original type.");
        }
        var value = RequireProperty(snapshot, "Value");
        // Kinds 1 and 2 use StringValue, 4 and 11 IntegerValue, 7 StringArrayValue and 3
        // BinaryBase64. Any other kind throws.
        var expectedField = expectedKind switch
        {
            1 or 2 => "StringValue",
            4 or 11 => "IntegerValue",
            7 => "StringArrayValue",
            3 => "BinaryBase64",
            _ => throw new InvalidDataException(
                "The selected policy original type is unsupported."),
        };
        // Only the field chosen for the kind may hold data, so a DWORD row with a StringValue set
        // is rejected.
        if (typedFields.Any(field =>
                field != expectedField
                && RequireProperty(row, field).ValueKind
                    != JsonValueKind.Null))
        {
            throw new InvalidDataException(
                "The selected policy original has contradictory typed fields.");
        }
        // The snapshot stores kinds 4, 11 and 7 under their own property names. The remaining
        // kinds use the same name as the row.
        var snapshotFieldName = expectedKind switch
        {
            4 => "DWordValue",
            11 => "QWordValue",
            7 => "MultiStringValue",
            _ => expectedField,
        };
        var snapshotField = RequireProperty(
            value,
            snapshotFieldName);
        var rowField = RequireProperty(row, expectedField);
        // DWORD and QWORD values are compared as Int64 numbers. Multi-strings must match element
        // by element in order, and a non-string row element becomes null, which fails against a
        // string. Every other kind compares the two strings exactly.
        var matches = expectedKind switch
        {
            4 => rowField.ValueKind == JsonValueKind.Number
                && snapshotField.TryGetInt64(out var snapshotDword)
                && rowField.TryGetInt64(out var rowDword)
                && snapshotDword == rowDword,
            7 => rowField.ValueKind == JsonValueKind.Array
                && snapshotField.EnumerateArray().Select(v => v.GetString())
                    .SequenceEqual(rowField.EnumerateArray().Select(v =>
                        v.ValueKind == JsonValueKind.String ? v.GetString() : null)),
            11 => rowField.ValueKind == JsonValueKind.Number
                && snapshotField.TryGetInt64(out var snapshotQword)
                && rowField.TryGetInt64(out var rowQword)
                && snapshotQword == rowQword,
            _ => rowField.ValueKind == JsonValueKind.String
                && snapshotField.GetString() == rowField.GetString(),
        };
        if (!matches)
        {
            throw new InvalidDataException(
                "The selected policy row differs from the recorded original content.");
        }
    }
}
