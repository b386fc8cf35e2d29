/*
 * Validates saved rollback payloads for an application optimization tweak and captures the live
 * state that such payloads record. ReadRollbackBackup checks the artifact's identity and schema
 * version, then walks the raw JSON: duplicate field names, required collections, per-application
 * envelopes and per-entry material. Only after that does it deserialize and cross-check the
 * evidence objects. The INI, task and Registry validators each tie a captured entry back to a
 * declaration that is in force at the captured level. Every validator reports failure by throwing
 * InvalidDataException. CaptureState snapshots the Registry, services, tasks, quarantine and INI
 * files for one level, and Assess turns that snapshot into counts.
 */
using System.Formats.Asn1;
using System.Collections.Immutable;
using System.Management;
using Microsoft.Win32;
using Molds.Core;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Tweak that applies or restores one application-declared optimization set.
/// Only targets declared by the definition may be read or modified.
/// </summary>
internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Checks one captured INI file entry against the declarations. The caller's selectedFiles set
    /// rejects repeated file paths across calls. Each preference string must map to exactly one
    /// declaration selected for the level, and the list must be sorted by section and then key.
    /// Replaying those declarations over the original bytes must reproduce the desired bytes
    /// exactly.
    /// </summary>
    private void ValidateCapturedIniMaterial(
        JsonElement raw,
        ApplicationOptimizationLevel level,
        HashSet<string> selectedFiles)
    {
        // Shape check only: FilePath must be a non-blank string, Preferences a non-empty array,
        // and both Base64 fields JSON strings. Their content is decoded later.
        if (raw.ValueKind != JsonValueKind.Object ||
            !raw.TryGetProperty("FilePath", out var filePathElement) ||
            filePathElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(filePathElement.GetString()) ||
            !raw.TryGetProperty("Preferences", out var preferencesElement) ||
            preferencesElement.ValueKind != JsonValueKind.Array ||
            preferencesElement.GetArrayLength() == 0 ||
            !raw.TryGetProperty("OriginalBase64", out var originalElement) ||
            originalElement.ValueKind != JsonValueKind.String ||
            !raw.TryGetProperty("DesiredBase64", out var desiredElement) ||
            desiredElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException(
                "The captured INI recipe material is incomplete or invalid.");
        }

        // Whether two paths count as duplicates depends on the comparer of the set the caller
        // passed in.
        if (!selectedFiles.Add(filePathElement.GetString()!))
            throw new InvalidDataException("The captured INI file identities are duplicated.");
        // Runs on every call, so a null entry or an undefined level fails here before the grouping
        // below dereferences it.
        ValidateIniDeclarations();

        var declarations = new List<ApplicationIniPreferenceTarget>();
        // For each section and key (compared case-insensitively), only declarations at or below
        // the captured level take part. For example, take one key declared at a lower level with
        // "0" and at a higher level with "1". When the captured level reaches the higher one, only
        // the "1" declaration is kept.
        foreach (var selected in _rollbackIniDeclarations
                     .Where(declaration => declaration.MinimumLevel <= level)
                     .GroupBy(
                         declaration => declaration.Section + "|" + declaration.Key,
                         StringComparer.OrdinalIgnoreCase))
        {
            var highest = selected.Max(declaration => declaration.MinimumLevel);
            var selectedRecipes = selected.Where(declaration => declaration.MinimumLevel == highest).ToArray();
            // When several declarations share the highest level, their DesiredValue strings must
            // be ordinally identical. Identical values collapse into one, and the first is used.
            if (selectedRecipes.Select(declaration => declaration.DesiredValue).Distinct(StringComparer.Ordinal).Count() != 1)
                throw new InvalidDataException("The declared INI recipe is ambiguous at its selected level.");
            declarations.Add(selectedRecipes[0]);
        }

        var captured = new List<ApplicationIniPreferenceTarget>();
        var preferenceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preference in preferencesElement.EnumerateArray())
        {
            if (preference.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(preference.GetString()))
            {
                throw new InvalidDataException("The captured INI preference is incomplete or invalid.");
            }

            // A preference is the text Section/Key=DesiredValue compared ordinally and
            // case-sensitively. For example, "Video/FPS=60" matches only a selected declaration
            // with Section "Video", Key "FPS" and DesiredValue "60".
            var matches = declarations.Where(declaration => string.Equals(
                    declaration.Section + "/" + declaration.Key + "=" + declaration.DesiredValue,
                    preference.GetString(),
                    StringComparison.Ordinal))
                .ToArray();
            // Zero matches, or several declarations that render to the same text, both fail.
            // preferenceKeys also rejects the same section and key appearing twice in the captured
            // list.
            if (matches.Length != 1 || !preferenceKeys.Add(matches[0].Section + "|" + matches[0].Key))
                throw new InvalidDataException("The captured INI preference has no unique declared recipe at its level.");
            captured.Add(matches[0]);
        }

        // The captured list must already be in the order a stable case-insensitive sort by section
        // and then key would give. The same preferences in another order are rejected.
        if (!captured.SequenceEqual(captured
                .OrderBy(declaration => declaration.Section, StringComparer.OrdinalIgnoreCase)
                .ThenBy(declaration => declaration.Key, StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The captured INI preferences do not retain producer ordering.");
        }

        // Both byte arrays must be in canonical Base64 form; see DecodeCanonicalIniBytes.
        var original = DecodeCanonicalIniBytes(originalElement.GetString()!);
        var desired = DecodeCanonicalIniBytes(desiredElement.GetString()!);
        // Replays the declarations in captured order, and each SetIniValue call receives the
        // previous call's output. The end result must equal the desired bytes byte for byte, so
        // both the order and the values matter.
        var transformed = original;
        foreach (var declaration in captured)
            transformed = SetIniValue(transformed, declaration.Section, declaration.Key, declaration.DesiredValue);
        if (!transformed.AsSpan().SequenceEqual(desired))
        {
            throw new InvalidDataException(
                "The captured INI destination does not match its declared byte transform.");
        }
    }

    /// <summary>
    /// Rejects null entries, blank PathPattern, Section or Key, a null DesiredValue and any
    /// MinimumLevel that is not a defined enum member.
    /// </summary>
    private void ValidateIniDeclarations()
    {
        if (_rollbackIniDeclarations.Any(declaration => declaration is null ||
            string.IsNullOrWhiteSpace(declaration.PathPattern) ||
            string.IsNullOrWhiteSpace(declaration.Section) ||
            string.IsNullOrWhiteSpace(declaration.Key) ||
            declaration.DesiredValue is null ||
            !Enum.IsDefined(declaration.MinimumLevel)))
        {
            throw new InvalidDataException("The declared INI recipe is invalid.");
        }
    }

    /// <summary>
    /// Decodes Base64 and requires a round trip. Re-encoding must give back the exact input, so any
    /// form that decodes but is not the encoder's own output fails. Convert.FromBase64String
    /// tolerates whitespace, for example, but the re-encoded text has none.
    /// </summary>
    private static byte[] DecodeCanonicalIniBytes(string encoded)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(encoded);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The captured INI bytes are not valid Base64.", exception);
        }
        if (!string.Equals(Convert.ToBase64String(bytes), encoded, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The captured INI bytes do not retain the producer Base64 representation.");
        }
        return bytes;
    }

    /// <summary>
    /// Checks one captured task path. It must be a well-formed acquired path, must be new to the
    /// caller's selectedPaths set, and must match some declaration at or below the level. When
    /// historicalAdobe is true, a path matching the fixed pattern "*AdobeGCInvoker*" is accepted
    /// without any declaration or level check.
    /// </summary>
    private void ValidateCapturedTaskPath(
        string path,
        ApplicationOptimizationLevel level,
        HashSet<string> selectedPaths,
        bool historicalAdobe)
    {
        if (!IsValidAcquiredTaskPath(path))
            throw new InvalidDataException("The captured task path is not an unambiguous acquired identity.");
        var taskPath = path;
        if (!selectedPaths.Add(taskPath))
            throw new InvalidDataException(
                "The captured and unreadable task identities are duplicated or overlap.");
        ValidateTaskDeclarations(_rollbackTaskDeclarations);
        // A declaration matches if its pattern fits either the whole path or its last segment; see
        // MatchesTaskPath.
        var inCurrentScope = _rollbackTaskDeclarations.Any(declaration => declaration.MinimumLevel <= level &&
            MatchesTaskPath(declaration.PathPattern, taskPath));
        if (!inCurrentScope)
        {
            var historicalAdobeScope = historicalAdobe &&
                MatchesTaskPath("*AdobeGCInvoker*", taskPath);
            if (!historicalAdobeScope)
                throw new InvalidDataException("The captured task has no declared scope at its level.");
        }
    }

    /// <summary>
    /// A null list throws ArgumentNullException. A null entry, an invalid pattern or an undefined
    /// level throws InvalidDataException.
    /// </summary>
    internal static void ValidateTaskDeclarations(IReadOnlyList<ApplicationTaskTarget> declarations)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        if (declarations.Any(declaration => declaration is null ||
            !IsValidTaskPattern(declaration.PathPattern) ||
            !Enum.IsDefined(declaration.MinimumLevel)))
        {
            throw new InvalidDataException("The declared task scope is invalid.");
        }
    }

    /// <summary>
    /// A pattern must be non-blank and contain neither '/' nor NUL. Backslash is the declared
    /// separator, and MatchesTaskPath turns backslashes into '/'. A literal '/' in a pattern would
    /// therefore be indistinguishable from a separator.
    /// </summary>
    private static bool IsValidTaskPattern(string pattern) =>
        !string.IsNullOrWhiteSpace(pattern) &&
        pattern.IndexOfAny(['/', '\0']) < 0;

    /// <summary>
    /// Matches case-insensitively with FileSystemName.MatchesSimpleExpression, first against the
    /// whole path and then against its leaf. Backslashes become '/' because that API reads '\' as
    /// an escape character. Example: pattern "App Updater Task" fails on "/Vendor/App Updater Task"
    /// but matches its leaf, while "*Updater*" matches the whole path, since '*' also spans '/'.
    /// </summary>
    internal static bool MatchesTaskPath(string pattern, string taskPath)
    {
        if (!IsValidTaskPattern(pattern) || !IsValidAcquiredTaskPath(taskPath))
            throw new InvalidDataException("The task matching scope is not an unambiguous declared/acquired identity.");
        var normalizedPattern = pattern.Replace('\\', '/');
        var normalizedPath = taskPath.Replace('\\', '/');
        // The leaf is taken from the unnormalized path. A valid acquired path always starts with
        // '\', so LastIndexOf finds at least that one.
        var leaf = taskPath[(taskPath.LastIndexOf('\\') + 1)..];
        return FileSystemName.MatchesSimpleExpression(normalizedPattern.AsSpan(), normalizedPath.AsSpan(), true) ||
            FileSystemName.MatchesSimpleExpression(normalizedPattern.AsSpan(), leaf.AsSpan(), true);
    }

    /// <summary>
    /// An acquired path must start with '\', be at least two characters long, and contain no '/',
    /// NUL or wildcard, so it cannot act as a pattern. Every segment must be non-empty and not "."
    /// or "..", and the leaf must not begin or end with a space. "\A\\B" fails on its empty
    /// segment, and "\Folder\Task " fails on the trailing space.
    /// </summary>
    private static bool IsValidAcquiredTaskPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 2 || path[0] != '\\' ||
            path.IndexOfAny(['/', '\0', '*', '?']) >= 0)
        {
            return false;
        }
        var segments = path[1..].Split('\\');
        if (segments.Any(segment => segment.Length == 0 || segment is "." or ".."))
            return false;
        var leaf = segments[^1];
        return !string.IsNullOrWhiteSpace(leaf) && leaf[0] != ' ' && leaf[^1] != ' ';
    }

    /// <summary>
    /// Requires the named property to exist on an object; any value kind is returned, including
    /// null.
    /// </summary>
    private static JsonElement RequireServiceField(JsonElement raw, string name)
    {
        if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty(name, out var value))
            throw new InvalidDataException("The captured service material is incomplete.");
        return value;
    }

    /// <summary>
    /// A service name must be non-blank, at most 256 characters, and free of '/', '\' and NUL.
    /// </summary>
    private static bool IsValidServiceName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.Length <= 256 &&
        name.IndexOfAny(['/', '\\', '\0']) < 0;

    /// <summary>
    /// Identifies a Registry value by hive, then key path and value name ignoring case. The
    /// captured data is not compared.
    /// </summary>
    private static bool SameRegistryMember(
        ApplicationRegistrySnapshot left,
        ApplicationRegistrySnapshot right) =>
        left.Hive == right.Hive &&
        string.Equals(left.KeyPath, right.KeyPath, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.ValueName, right.ValueName, StringComparison.OrdinalIgnoreCase);

    private static JsonElement RequireRegistryField(JsonElement raw, string name)
    {
        if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty(name, out var value))
            throw new InvalidDataException("The captured Registry material is incomplete.");
        return value;
    }

    /// <summary>
    /// All six fields must be present, even when null. Existed must be a JSON boolean and Kind a
    /// 32-bit integer. Only the slot belonging to the kind may be non-null, and an existing value
    /// must fill that slot with the matching JSON type.
    /// </summary>
    private static void ValidateRegistryOriginalMaterial(JsonElement raw)
    {
        var exists = RequireRegistryField(raw, "Existed");
        var kindElement = RequireRegistryField(raw, "Kind");
        var stringValue = RequireRegistryField(raw, "StringValue");
        var stringArray = RequireRegistryField(raw, "StringArrayValue");
        var integerValue = RequireRegistryField(raw, "IntegerValue");
        var binaryValue = RequireRegistryField(raw, "BinaryBase64");
        if ((exists.ValueKind != JsonValueKind.True && exists.ValueKind != JsonValueKind.False) ||
            kindElement.ValueKind != JsonValueKind.Number ||
            !kindElement.TryGetInt32(out var rawKind))
        {
            throw new InvalidDataException("The captured Registry existence or kind is invalid.");
        }

        var kind = (RegistryValueKind)rawKind;
        // Each flag is true only for an existing value whose kind is in the flag's group. An
        // existing value of any other kind leaves every flag false, so all slots must be null and
        // it ends in the final throw.
        var stringKind = exists.GetBoolean() && kind is RegistryValueKind.String or RegistryValueKind.ExpandString;
        var arrayKind = exists.GetBoolean() && kind == RegistryValueKind.MultiString;
        var integerKind = exists.GetBoolean() && kind is RegistryValueKind.DWord or RegistryValueKind.QWord;
        var binaryKind = exists.GetBoolean() && kind == RegistryValueKind.Binary;
        // For example, an existing DWord whose StringValue is "x" fails here, even if IntegerValue
        // is valid.
        if ((!stringKind && stringValue.ValueKind != JsonValueKind.Null) ||
            (!arrayKind && stringArray.ValueKind != JsonValueKind.Null) ||
            (!integerKind && integerValue.ValueKind != JsonValueKind.Null) ||
            (!binaryKind && binaryValue.ValueKind != JsonValueKind.Null))
        {
            throw new InvalidDataException("The captured Registry material has conflicting typed slots.");
        }
        if (!exists.GetBoolean())
        {
            // An absent value must record RegistryValueKind.Unknown. The check above has already
            // forced all of its slots to null.
            if (kind != RegistryValueKind.Unknown)
                throw new InvalidDataException("The absent Registry value has unexpected material.");
            return;
        }

        if (stringKind && stringValue.ValueKind == JsonValueKind.String) return;
        if (arrayKind && stringArray.ValueKind == JsonValueKind.Array &&
            stringArray.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String))
        {
            return;
        }
        // TryGetInt64 rejects fractions and anything beyond 64 bits. A DWord must also fit in a
        // signed 32-bit range, so 4294967295 passes as a QWord but fails as a DWord.
        if (integerKind && integerValue.ValueKind == JsonValueKind.Number &&
            integerValue.TryGetInt64(out var integer) &&
            (kind == RegistryValueKind.QWord || integer is >= int.MinValue and <= int.MaxValue))
        {
            return;
        }
        // Binary data must be canonical Base64. A decoding FormatException is swallowed so that it
        // reaches the common throw below.
        if (binaryKind && binaryValue.ValueKind == JsonValueKind.String)
        {
            try
            {
                var encoded = binaryValue.GetString();
                if (string.Equals(
                    Convert.ToBase64String(Convert.FromBase64String(encoded!)),
                    encoded,
                    StringComparison.Ordinal))
                    return;
            }
            catch (FormatException)
            {
            }
        }
        throw new InvalidDataException("The captured Registry original material is invalid or unsupported.");
    }

    /// <summary>
    /// Checks run in this order: identity and schema version 1 to 4, then raw JSON structure and
    /// envelopes, then deserialization, then checks on the typed evidence and the quarantine
    /// selection. A mismatch at any step throws InvalidDataException, except that a null artifact
    /// throws ArgumentNullException.
    /// </summary>
    internal static ApplicationOptimizationBackup ReadRollbackBackup(
        BackupArtifact artifact,
        string expectedApplicationId)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (!string.Equals(artifact.TweakId, expectedApplicationId, StringComparison.Ordinal))
            throw new InvalidDataException("The application optimization backup identity does not match.");
        if (artifact.SchemaVersion is not (1 or 2 or 3 or 4))
            throw new InvalidDataException("The application optimization backup schema is unsupported.");

        // The document is disposed only when the method returns, so deserializing from root below
        // still reads live data.
        using var document = JsonDocument.Parse(artifact.PayloadJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The application optimization backup must be an object.");
        // Runs before any property lookup. Names that differ only by case, at any depth, are
        // rejected, so no later lookup can settle on one of two conflicting entries.
        ValidateUniqueRollbackFields(root);
        // The property is found case-insensitively but must use exact casing, so
        // "browserPolicyOriginal" throws rather than being ignored. Null is allowed at any schema
        // version, while an object needs schema 3 or later.
        foreach (var contextual in root.EnumerateObject()
                     .Where(property => property.Name.Equals("BrowserPolicyOriginal", StringComparison.OrdinalIgnoreCase)))
        {
            var valid = contextual.Name == "BrowserPolicyOriginal" &&
                (contextual.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Null) &&
                (contextual.Value.ValueKind != JsonValueKind.Object || artifact.SchemaVersion >= 3);
            if (!valid)
                throw new InvalidDataException("Contextual browser original has no unambiguous supported envelope.");
        }
        if (!root.TryGetProperty("ApplicationId", out var applicationId) ||
            applicationId.ValueKind != JsonValueKind.String ||
            !string.Equals(applicationId.GetString(), expectedApplicationId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The captured application identity does not match.");
        }
        if (!root.TryGetProperty("Level", out var levelElement) ||
            levelElement.ValueKind != JsonValueKind.Number ||
            !levelElement.TryGetInt32(out var level) ||
            !Enum.IsDefined((ApplicationOptimizationLevel)level))
        {
            throw new InvalidDataException("The captured application optimization level is invalid.");
        }
        ValidateRollbackCollection(root, "Registry", true);
        ValidateRollbackCollection(root, "Services", true);
        ValidateRollbackCollection(root, "Tasks", true);
        ValidateRollbackCollection(root, "Quarantine", true);
        // Relational operators bind before '!=', so for Edge the presence of EdgeBrowserVersions
        // must equal whether the schema is 3 or later. For example, schema 2 with the field
        // present, or schema 3 without it, both throw.
        if (expectedApplicationId == "apps.optimize-edge" &&
            artifact.SchemaVersion >= 3 != root.TryGetProperty("EdgeBrowserVersions", out _))
            throw new InvalidDataException("The Edge browser identity evidence envelope is invalid.");
        if (expectedApplicationId == "apps.optimize-edge" &&
            artifact.SchemaVersion >= 4 != root.TryGetProperty("EdgeAdDomainJoined", out _))
            throw new InvalidDataException("The Edge updater-management contract envelope is invalid.");
        // Applies to every application: when present, the field must be a boolean or null.
        if (root.TryGetProperty("EdgeAdDomainJoined", out var domainJoinedElement) &&
            domainJoinedElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False and not JsonValueKind.Null)
        {
            throw new InvalidDataException("The Edge updater-management contract is invalid.");
        }
        // Safe to enumerate because the Quarantine collection was just checked to be an array with
        // no null items.
        foreach (var quarantine in root.GetProperty("Quarantine").EnumerateArray())
        {
            ApplicationQuarantineFileOriginal.ValidateOptional(
                quarantine, artifact.SchemaVersion, artifact.CapturedAtUtc);
            ApplicationQuarantineTreeOriginal.ValidateOptional(
                quarantine, artifact.SchemaVersion, artifact.CapturedAtUtc);
        }
        // The optional collections are checked only when present, but when present they follow the
        // same array and no-null rules.
        ValidateRollbackCollection(root, "IniFiles", false);
        ValidateRollbackCollection(root, "UnreadableTaskPaths", false);
        if (root.TryGetProperty("IniFiles", out var iniFilesElement))
        {
            foreach (var iniElement in iniFilesElement.EnumerateArray())
            {
                ApplicationIniFileBinding.ValidateOptional(iniElement, artifact.SchemaVersion);
            }
        }
        // The deserialized collections are then checked again, so a missing list cannot reach
        // callers as null.
        var backup = JsonSerializer.Deserialize<ApplicationOptimizationBackup>(root)
            ?? throw new InvalidDataException("The application optimization backup could not be read.");
        if (backup.Registry is null || backup.Services is null || backup.Tasks is null ||
            backup.Quarantine is null || backup.IniFiles is null || backup.UnreadableTaskPaths is null)
        {
            throw new InvalidDataException("The application optimization backup collections are incomplete.");
        }
        var edgeBrowserEvidence = backup.EdgeBrowserVersions;
        if (edgeBrowserEvidence is not null)
        {
            // Non-null Edge evidence is accepted only for Edge at schema 3 or later, which also
            // covers payloads from other applications.
            if (artifact.SchemaVersion < 3 || backup.ApplicationId != "apps.optimize-edge")
                throw new InvalidDataException("Edge browser identity evidence has no supported application envelope.");
            EdgeBrowserPolicyQualification.ValidateCapturedMetadata(edgeBrowserEvidence);
        }
        var obsStandardProfile = backup.ObsStandardProfile;
        if (obsStandardProfile is not null)
        {
            // An OBS standard profile is accepted only from an OBS backup at schema 3.
            if (artifact.SchemaVersion != 3 || backup.ApplicationId != "apps.optimize-obs")
                throw new InvalidDataException(
                    "OBS standard-profile evidence has no supported application envelope.");
            ObsStandardProfileSelection.Validate(obsStandardProfile);
        }
        var obsLocaleEvidence = backup.ObsLocaleEvidence;
        if (obsLocaleEvidence is not null)
        {
            // Locale evidence must come from an OBS backup at schema 3 or 4 and at Maximum level.
            // It must also have a standard profile with the same Context and RootsDigest.
            if (artifact.SchemaVersion is not (3 or 4) ||
                backup.ApplicationId != "apps.optimize-obs" ||
                backup.ObsStandardProfile is null ||
                backup.Level != ApplicationOptimizationLevel.Maximum ||
                obsLocaleEvidence.Context != backup.ObsStandardProfile.Context ||
                obsLocaleEvidence.RootsDigest != backup.ObsStandardProfile.RootsDigest)
            {
                throw new InvalidDataException(
                    "OBS locale evidence has no corresponding acquired installation/level envelope.");
            }
            ObsConfiguredLocaleSelection.Validate(obsLocaleEvidence);
        }
        // Quarantined files and INI bindings are cross-checked together once both lists are known
        // to be non-null.
        ApplicationQuarantineFileOriginal.ValidateAcquiredFileSelection(
            backup.Quarantine, backup.IniFiles);
        return backup;
    }

    /// <summary>
    /// A present collection must be an array with no JSON null items. An absent one throws only
    /// when it is required.
    /// </summary>
    private static void ValidateRollbackCollection(
        JsonElement root,
        string name,
        bool required)
    {
        if (!root.TryGetProperty(name, out var element))
        {
            if (required)
                throw new InvalidDataException("A captured application collection is missing.");
            return;
        }
        if (element.ValueKind != JsonValueKind.Array ||
            element.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.Null))
        {
            throw new InvalidDataException("A captured application collection is malformed.");
        }
    }

    /// <summary>
    /// Walks every object and array recursively and rejects any object that repeats a property name
    /// when case is ignored.
    /// </summary>
    private static void ValidateUniqueRollbackFields(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("The application optimization backup fields are ambiguous.");
                ValidateUniqueRollbackFields(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) ValidateUniqueRollbackFields(item);
        }
    }

    /// <summary>
    /// Any quarantine entry throws; an empty Quarantine list passes.
    /// </summary>
    private static void RequireQualifiedQuarantineRecovery(
        ApplicationOptimizationBackup backup)
    {
        if (backup.Quarantine.Count != 0)
        {
            throw new InvalidDataException(
                "File quarantine requires a qualified content-identity and recovery manifest; saved paths alone cannot authorize a move or exact recovery.");
        }
    }

    /// <summary>
    /// Counts only captured items marked Exists, except that quarantine entries always count.
    /// Running processes are looked up only when something is actionable and either the level is
    /// Maximum or higher or quarantine is involved. Example: two captured Registry entries, one
    /// existing, below Maximum and with no quarantine, give registryCount 1, runningCount 0 and
    /// hasMatches true.
    /// </summary>
    private ApplicationOptimizationAssessment Assess(
        ApplicationOptimizationLevel level,
        Guid transactionId)
    {
        var backup = CaptureState(level, transactionId);
        var registryCount = backup.Registry.Count(item => item.Exists);
        var serviceCount = backup.Services.Count(item => item.Exists);
        var taskCount = backup.Tasks.Count(item => item.Exists);
        var iniFileCount = backup.IniFiles.Count(item => item.Exists);
        var quarantineCount = backup.Quarantine.Count;
        var mutableCount = registryCount + serviceCount + taskCount + iniFileCount;
        var runningCount = mutableCount + quarantineCount > 0 &&
            (level >= ApplicationOptimizationLevel.Maximum || quarantineCount > 0)
            ? GetRunningProcessNames().Count
            : 0;
        // Counts every captured target, including missing ones and unreadable task paths, so a
        // definition that matched anything is still reported as having matches.
        var hasMatches = backup.Registry.Count + backup.Services.Count + backup.Tasks.Count +
            backup.IniFiles.Count + quarantineCount + backup.UnreadableTaskPaths.Count > 0;
        return new ApplicationOptimizationAssessment(
            registryCount,
            serviceCount,
            taskCount,
            iniFileCount,
            backup.UnreadableTaskPaths.Count,
            quarantineCount,
            runningCount,
            hasMatches);
    }

    /// <summary>
    /// Snapshots every target for the level. Edge's domain-join state is read first because it
    /// changes which Registry targets apply. Tasks for which CaptureTask returns null are recorded
    /// as unreadable paths rather than snapshots.
    /// </summary>
    private ApplicationOptimizationBackup CaptureState(
        ApplicationOptimizationLevel level,
        Guid transactionId)
    {
        // Browser versions are read only for Edge and stay null for every other application.
        var edgeBrowserVersions = _definition.Id == "apps.optimize-edge"
            ? _readEdgeBrowserVersions(CancellationToken.None)
            : null;
        bool? edgeAdDomainJoined = null;
        // At Maximum level Edge needs a definite domain-join answer, and an undetermined one stops
        // the capture.
        if (_definition.Id == "apps.optimize-edge" && level >= ApplicationOptimizationLevel.Maximum)
        {
            edgeAdDomainJoined = _readEdgeAdDomainJoined();
            if (edgeAdDomainJoined is null)
                throw new InvalidDataException("Current Edge updater management support could not be determined.");
        }
        var registry = GetEffectiveRegistryTargets(level, edgeAdDomainJoined).Select(CaptureRegistry).ToArray();
        var services = GetServiceNames(level).Select(CaptureService).ToArray();
        var tasks = new List<ApplicationTaskSnapshot>();
        var unreadableTasks = new List<string>();
        foreach (var path in GetTaskPaths(level))
        {
            var task = CaptureTask(path);
            if (task is null) unreadableTasks.Add(path);
            else tasks.Add(task);
        }
        // Each quarantine path is paired with a destination that CreateQuarantinePath derives from
        // the transaction ID, and it records whether the original is a directory.
        var quarantine = GetQuarantinePaths(level).Select(path => new ApplicationQuarantineSnapshot
        {
            OriginalPath = path,
            QuarantinePath = CreateQuarantinePath(transactionId, path),
            IsDirectory = _paths.IsDirectory(path)
        }).ToArray();
        var iniFiles = CaptureIniFiles(level);
        return new ApplicationOptimizationBackup
        {
            ApplicationId = _definition.Id,
            EdgeBrowserVersions = edgeBrowserVersions,
            EdgeAdDomainJoined = edgeAdDomainJoined,
            Level = level,
            Registry = registry,
            Services = services,
            Tasks = tasks,
            UnreadableTaskPaths = unreadableTasks,
            IniFiles = iniFiles,
            Quarantine = quarantine,
        };
    }
}
