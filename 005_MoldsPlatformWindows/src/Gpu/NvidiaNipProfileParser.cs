/*
 * Reads an NVIDIA .nip XML export, checks its structure to a degree set by the validation mode,
 * and returns the settings of its single Base Profile as a dictionary keyed by setting ID. The
 * path overload only chooses how the file is loaded and hands the document to the document
 * overload, which checks the root, the profile, the settings list and then each setting, in that
 * order. LiveExport is checked loosely; PackagedProfile and Snapshot (the authoritative modes)
 * reject unexpected elements, namespaces, attributes, duplicates and executable payloads, and
 * PackagedProfile also checks the typed catalog and reviewed DWORD ranges.
 * ExtractBaseProfileOrEmpty chains these steps: parse a live export, build a canonical snapshot,
 * write it, then re-parse it in Snapshot mode.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal static class NvidiaNipProfileParser
{
    private const string BaseProfileName = "Base Profile";
    /// <summary>
    /// No byte-order mark is emitted, and decoding throws on invalid byte sequences instead of
    /// substituting replacement characters, so a live export with bad UTF-8 fails to load rather
    /// than parsing altered text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Only the loading differs by mode here; every structural and value check happens in the
    /// XDocument overload.
    /// </summary>
    public static NvidiaNipProfileParseResult ParseBaseProfile(string path, NvidiaNipProfileValidationMode mode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // LiveExport is decoded as strict UTF-8 text first; other modes let XDocument.Load pick
        // the encoding from the file itself.
        return ParseBaseProfile(
            mode == NvidiaNipProfileValidationMode.LiveExport
                ? LoadNpiLiveExport(path)
                : XDocument.Load(path, LoadOptions.PreserveWhitespace),
            mode);
    }

    /// <summary>
    /// Because the text is decoded before parsing, the encoding is fixed to UTF-8 whatever the XML
    /// declaration says.
    /// </summary>
    private static XDocument LoadNpiLiveExport(string path) =>
        XDocument.Parse(File.ReadAllText(path, StrictUtf8), LoadOptions.PreserveWhitespace);

    /// <summary>
    /// Each step assumes the ones before it passed: root name, root identity (authoritative only),
    /// root children, profile count, Base Profile selection, profile structure, settings list, then
    /// each setting. The result is keyed by the parsed numeric SettingID.
    /// </summary>
    public static NvidiaNipProfileParseResult ParseBaseProfile(
        XDocument document,
        NvidiaNipProfileValidationMode mode)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the local name is compared here; namespace and attributes on the root are checked
        // just below and only in authoritative modes.
        if (document.Root is null ||
            !document.Root.Name.LocalName.Equals("ArrayOfProfile", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The NVIDIA .nip root element must be ArrayOfProfile.");
        }

        if (IsAuthoritative(mode))
        {
            ValidateAuthoritativeElementIdentity(document.Root, "ArrayOfProfile");
        }

        ValidateRootStructure(document.Root, mode);
        // In LiveExport other root children are ignored; in authoritative modes
        // ValidateRootStructure has already rejected them.
        var profiles = document.Root.Elements()
            .Where(element => element.Name.LocalName.Equals("Profile", StringComparison.Ordinal))
            .ToArray();
        // Authoritative modes allow exactly one Profile in total, while a live export may hold
        // many, of which only the Base Profile is read.
        if (mode is NvidiaNipProfileValidationMode.PackagedProfile or NvidiaNipProfileValidationMode.Snapshot &&
            profiles.Length != 1)
        {
            throw new InvalidDataException(
                "Authoritative NVIDIA .nip validation requires exactly one Base Profile and no additional profiles.");
        }

        // ProfileName is matched ignoring case, so "base profile" also qualifies; a profile
        // without ProfileName is skipped, and one with two ProfileName children throws from
        // GetOptionalSingleChildValue.
        var baseProfiles = profiles
            .Where(profile => GetOptionalSingleChildValue(profile, "ProfileName")
                ?.Equals("Base Profile", StringComparison.OrdinalIgnoreCase) == true)
            .ToArray();

        if (baseProfiles.Length == 0)
        {
            // A live export may omit the Base Profile entirely; it then
            // yields an empty Base Profile snapshot. Every other mode
            // requires an explicit Base Profile.
            if (mode == NvidiaNipProfileValidationMode.LiveExport)
            {
                return new NvidiaNipProfileParseResult(new Dictionary<uint, NvidiaNipProfileSetting>());
            }

            throw new InvalidDataException("The NVIDIA .nip file does not contain the expected Base Profile.");
        }

        // Duplicates are rejected in every mode, LiveExport included.
        if (baseProfiles.Length != 1)
        {
            throw new InvalidDataException("The NVIDIA .nip file contains duplicate Base Profile definitions.");
        }

        ValidateProfileStructure(baseProfiles[0], mode);

        // An absent Settings element means zero settings, which Snapshot and LiveExport accept and
        // PackagedProfile rejects below.
        var settingsList = GetOptionalSingleChild(baseProfiles[0], "Settings");
        if (settingsList is not null)
        {
            ValidateSettingsStructure(settingsList, mode);
        }

        var settingElements = settingsList is null
            ? Array.Empty<XElement>()
            : settingsList.Elements()
                .Where(element => element.Name.LocalName.Equals("ProfileSetting", StringComparison.Ordinal))
                .ToArray();
        if (mode == NvidiaNipProfileValidationMode.PackagedProfile && settingElements.Length == 0)
        {
            throw new InvalidDataException("The packaged NVIDIA Base Profile must contain at least one audited setting.");
        }

        var settings = new Dictionary<uint, NvidiaNipProfileSetting>();
        foreach (var settingElement in settingElements)
        {
            var setting = ParseSetting(settingElement, mode);
            // Keys are parsed values, so SettingID texts "010" and "10" both become 10 and the
            // second one throws as a duplicate.
            if (!settings.TryAdd(setting.SettingId, setting))
            {
                throw new InvalidDataException(
                    $"The NVIDIA Base Profile contains duplicate SettingID {NvidiaDrsSettingCatalog.ToHex(setting.SettingId)}.");
            }
        }

        return new NvidiaNipProfileParseResult(settings);
    }

    /// <summary>
    /// A live export with no Base Profile still produces a valid, empty snapshot. The final
    /// Snapshot-mode parse runs after the file is written, so a snapshot failing authoritative
    /// checks throws here with the file already on disk.
    /// </summary>
    public static void ExtractBaseProfileOrEmpty(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var snapshot = CreateStrictSnapshotDocument(
            ParseBaseProfile(sourcePath, NvidiaNipProfileValidationMode.LiveExport).Settings);

        // Creates the destination folder when missing; WriteAllText replaces any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(destinationPath, snapshot.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        ParseBaseProfile(destinationPath, NvidiaNipProfileValidationMode.Snapshot);
    }

    /// <summary>
    /// Builds the canonical strict Base Profile snapshot rendering of an
    /// explicit set of settings, ordered by setting identifier.
    /// </summary>
    public static XDocument CreateStrictSnapshotDocument(
        IReadOnlyDictionary<uint, NvidiaNipProfileSetting> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Element names and order match what ValidateProfileStructure and ValidateSettingStructure
        // accept, and the empty Executeables and ExecutableFindFiles satisfy the no-payload rule,
        // so the output passes Snapshot validation. Sorting by key makes the text the same for the
        // same settings; a null SettingNameInfo becomes an empty element, and ValueType uses the
        // enum name that TryParseValueType matches back.
        return new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("ArrayOfProfile",
                new XElement("Profile",
                    new XElement("ProfileName", BaseProfileName),
                    new XElement("Executeables"),
                    new XElement("Settings",
                        settings
                            .OrderBy(pair => pair.Key)
                            .Select(pair => new XElement("ProfileSetting",
                            new XElement("SettingNameInfo", pair.Value.SettingNameInfo ?? string.Empty),
                            new XElement("SettingID",
                                pair.Value.SettingId.ToString(CultureInfo.InvariantCulture)),
                            new XElement("SettingValue", pair.Value.Value),
                            new XElement("ValueType", pair.Value.ValueType.ToString())))),
                    new XElement("ExecutableFindFiles"))));
    }

    /// <summary>
    /// Validates structure, parses the ID and value type, normalizes the value, and in
    /// PackagedProfile mode also checks it against the catalog and the reviewed ranges.
    /// </summary>
    private static NvidiaNipProfileSetting ParseSetting(XElement element, NvidiaNipProfileValidationMode mode)
    {
        ValidateSettingStructure(element, mode);
        var rawSettingId = GetRequiredSingleChildValue(element, "SettingID");
        // NumberStyles.None accepts digits only: " 12", "+12" and "0x10" are rejected, leading
        // zeros are kept as digits, and anything above 4294967295 fails.
        if (!uint.TryParse(rawSettingId, NumberStyles.None, CultureInfo.InvariantCulture, out var settingId))
        {
            throw new InvalidDataException($"NVIDIA SettingID '{rawSettingId}' is malformed or outside UInt32 range.");
        }

        var rawValueType = GetRequiredSingleChildValue(element, "ValueType");
        if (!TryParseValueType(rawValueType, out var valueType))
        {
            throw new InvalidDataException(
                $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} uses unsupported value type '{rawValueType}'.");
        }

        var rawValue = GetRequiredSingleChildValue(element, "SettingValue");
        var normalizedValue = NormalizeValue(settingId, valueType, rawValue);
        // Null when absent; the name is carried into the result but not checked.
        var nameInfo = GetOptionalSingleChildValue(element, "SettingNameInfo");

        if (mode == NvidiaNipProfileValidationMode.PackagedProfile)
        {
            // The value type declared in the file must equal the one in this setting's catalog
            // entry.
            var catalogEntry = NvidiaDrsSettingCatalog.Get(settingId);
            if (catalogEntry.ValueType != valueType)
            {
                throw new InvalidDataException(
                    $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} is {valueType}, but the typed catalog requires {catalogEntry.ValueType}.");
            }

            // Only DWORD values are checked against the reviewed value
            // ranges; settings without a reviewed range are accepted.
            if (valueType == NvidiaDrsSettingValueType.Dword)
            {
                // NormalizeValue has already produced a canonical decimal UInt32 string, so this
                // Parse does not fail.
                var dwordValue = uint.Parse(normalizedValue, NumberStyles.None, CultureInfo.InvariantCulture);
                // Each arm allows either an upper bound or an explicit set of values; IDs not
                // listed are accepted without a range check. For example, SettingID 284962204
                // accepts 0 or 4, so a value of 2 makes supported false and throws below.
                var supported = settingId switch
                {
                    274197361 => dwordValue <= 5,
                    282245910 => dwordValue <= 2,
                    539527361 => dwordValue <= 5,
                    547222078 => dwordValue <= 4,
                    271965065 or 276158834 => dwordValue <= 1,
                    269553971 => dwordValue <= 1,
                    276757595 => dwordValue <= 2,
                    6701881 or 10011052 => dwordValue <= 1,
                    6714153 => dwordValue <= 3,
                    284962204 => dwordValue is 0 or 4,
                    282364549 => dwordValue is 0 or 35,
                    549528094 => dwordValue <= 2,
                    271895433 or 276089202 or 553505273 => dwordValue <= 1,
                    545898348 => dwordValue is 16 or 35,
                    8102046 => dwordValue <= 255,
                    6600001 => dwordValue <= 1,
                    13510289 => dwordValue is 0 or 10 or 20 or 4294967286,
                    1675263 or 3066610 or 6524559 or 8703344 or 15151633 => dwordValue <= 1,
                    11041231 => dwordValue is 138504007 or 321147478 or 411601032 or 845218372
                        or 1199655232 or 1620202130 or 1898385441,
                    5912412 => dwordValue is 2525368439 or 2576618116,
                    277041154 => dwordValue <= 1023,
                    1686376 => dwordValue <= 1,
                    276652957 => dwordValue <= 2,
                    272909380 => dwordValue <= 1,
                    _ => true
                };
                if (!supported)
                {
                    throw new InvalidDataException(
                        $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} has no reviewed public value semantics for packaged import.");
                }
            }
        }

        return new NvidiaNipProfileSetting(settingId, valueType, normalizedValue, nameInfo);
    }

    /// <summary>
    /// LiveExport applies no root checks. In authoritative modes the identity check runs before the
    /// name check, so a wrongly named child gets the namespace message.
    /// </summary>
    private static void ValidateRootStructure(XElement root, NvidiaNipProfileValidationMode mode)
    {
        switch (mode)
        {
            case NvidiaNipProfileValidationMode.PackagedProfile:
            case NvidiaNipProfileValidationMode.Snapshot:
                foreach (var child in root.Elements())
                {
                    ValidateAuthoritativeElementIdentity(child, "Profile");
                    if (!child.Name.LocalName.Equals("Profile", StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            $"Authoritative NVIDIA .nip files cannot contain unexpected root child '{child.Name.LocalName}'.");
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Allowed names are checked first, then identity, then counts: ProfileName must appear once,
    /// the other three at most once.
    /// </summary>
    private static void ValidateProfileStructure(XElement profile, NvidiaNipProfileValidationMode mode)
    {
        switch (mode)
        {
            case NvidiaNipProfileValidationMode.PackagedProfile:
            case NvidiaNipProfileValidationMode.Snapshot:
                var allowed = new HashSet<string>(StringComparer.Ordinal)
                {
                    "ProfileName",
                    "Executeables",
                    "Settings",
                    "ExecutableFindFiles"
                };
                ValidateOnlyAllowedChildren(profile, allowed, "Profile");
                ValidateAuthoritativeElementIdentity(profile, "Profile");
                ValidateChildCount(profile, "ProfileName", required: true);
                ValidateChildCount(profile, "Executeables", required: false);
                ValidateChildCount(profile, "Settings", required: false);
                ValidateChildCount(profile, "ExecutableFindFiles", required: false);

                var applicationLists = profile.Elements("Executeables")
                    .Concat(profile.Elements("ExecutableFindFiles"))
                    .ToArray();
                // The lists may be present but must be empty: no child elements and only
                // whitespace text.
                if (applicationLists.Any(child => child.HasElements || !string.IsNullOrWhiteSpace(child.Value)))
                {
                    throw new InvalidDataException(
                        "Packaged NVIDIA global profiles cannot contain per-application executable payloads.");
                }
                break;
        }
    }

    /// <summary>
    /// Settings may hold only ProfileSetting children, each without a namespace or attributes.
    /// </summary>
    private static void ValidateSettingsStructure(XElement settings, NvidiaNipProfileValidationMode mode)
    {
        switch (mode)
        {
            case NvidiaNipProfileValidationMode.PackagedProfile:
            case NvidiaNipProfileValidationMode.Snapshot:
                ValidateOnlyAllowedChildren(
                    settings,
                    new HashSet<string>(["ProfileSetting"], StringComparer.Ordinal),
                    "Settings");
                ValidateAuthoritativeElementIdentity(settings, "Settings");
                break;
        }
    }

    /// <summary>
    /// SettingID, SettingValue and ValueType are required once each; SettingNameInfo is optional
    /// but may not repeat.
    /// </summary>
    private static void ValidateSettingStructure(
        XElement setting,
        NvidiaNipProfileValidationMode mode)
    {
        switch (mode)
        {
            case NvidiaNipProfileValidationMode.PackagedProfile:
            case NvidiaNipProfileValidationMode.Snapshot:
                var allowed = new HashSet<string>(StringComparer.Ordinal)
                {
                    "SettingNameInfo",
                    "SettingID",
                    "SettingValue",
                    "ValueType"
                };
                ValidateOnlyAllowedChildren(setting, allowed, "ProfileSetting");
                ValidateAuthoritativeElementIdentity(setting, "ProfileSetting");
                ValidateChildCount(setting, "SettingNameInfo", required: false);
                ValidateChildCount(setting, "SettingID", required: true);
                ValidateChildCount(setting, "SettingValue", required: true);
                ValidateChildCount(setting, "ValueType", required: true);
                break;
        }
    }

    /// <summary>
    /// Besides the name whitelist, every child must also pass the identity check, so allowed
    /// children with attributes or a namespace are rejected too.
    /// </summary>
    private static void ValidateOnlyAllowedChildren(
        XElement parent,
        IReadOnlySet<string> allowed,
        string context)
    {
        foreach (var child in parent.Elements())
        {
            if (!allowed.Contains(child.Name.LocalName))
            {
                throw new InvalidDataException(
                    $"The NVIDIA .nip {context} element contains unexpected child '{child.Name.LocalName}'.");
            }

            ValidateAuthoritativeElementIdentity(child, child.Name.LocalName);
        }
    }

    /// <summary>
    /// An authoritative element must carry exactly the expected local name in
    /// the empty namespace and must not carry any attributes.
    /// </summary>
    private static void ValidateAuthoritativeElementIdentity(
        XElement element,
        string expectedLocalName)
    {
        // A default namespace declaration puts the element in a non-empty namespace and fails here
        // even with the right local name.
        if (element.Name.Namespace != XNamespace.None ||
            !element.Name.LocalName.Equals(expectedLocalName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Authoritative NVIDIA .nip element '{expectedLocalName}' must use the exact empty namespace.");
        }

        // Namespace declarations count as attributes in LINQ to XML, so even an unused prefix
        // declaration is rejected.
        if (element.HasAttributes)
        {
            throw new InvalidDataException(
                $"Authoritative NVIDIA .nip element '{expectedLocalName}' cannot contain attributes.");
        }
    }

    private static bool IsAuthoritative(NvidiaNipProfileValidationMode mode) =>
        mode is NvidiaNipProfileValidationMode.PackagedProfile
            or NvidiaNipProfileValidationMode.Snapshot;

    /// <summary>
    /// Counts by local name only; the namespace is enforced separately by
    /// ValidateAuthoritativeElementIdentity.
    /// </summary>
    private static void ValidateChildCount(XElement parent, string localName, bool required)
    {
        var count = parent.Elements().Count(element => element.Name.LocalName.Equals(localName, StringComparison.Ordinal));
        if (count > 1)
        {
            throw new InvalidDataException($"The NVIDIA .nip element has duplicate {localName} children.");
        }

        if (required && count == 0)
        {
            throw new InvalidDataException($"The NVIDIA .nip element is missing required {localName} child.");
        }
    }

    /// <summary>
    /// Returns null when no Profile is named Base Profile (ignoring case) and throws when more than
    /// one is.
    /// </summary>
    private static XElement? TryGetSingleBaseProfileElement(XDocument document)
    {
        if (document.Root is null ||
            !document.Root.Name.LocalName.Equals("ArrayOfProfile", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The NVIDIA .nip root element must be ArrayOfProfile.");
        }

        var baseProfiles = document.Root.Elements()
            .Where(element => element.Name.LocalName.Equals("Profile", StringComparison.Ordinal))
            .Where(profile => GetOptionalSingleChildValue(profile, "ProfileName")
                ?.Equals(BaseProfileName, StringComparison.OrdinalIgnoreCase) == true)
            .ToArray();

        if (baseProfiles.Length > 1)
        {
            throw new InvalidDataException("The NVIDIA .nip file contains duplicate Base Profile definitions.");
        }

        return baseProfiles.FirstOrDefault();
    }

    /// <summary>
    /// Returns a canonical text form so equal values look equal: DWORD "007" becomes "7", and
    /// base64 is decoded and re-encoded, which drops any whitespace FromBase64String skips.
    /// </summary>
    private static string NormalizeValue(uint settingId, NvidiaDrsSettingValueType valueType, string value)
    {
        switch (valueType)
        {
            case NvidiaDrsSettingValueType.Dword:
                if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var dword))
                {
                    throw new InvalidDataException(
                        $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} has a malformed DWORD value.");
                }

                return dword.ToString(CultureInfo.InvariantCulture);
            case NvidiaDrsSettingValueType.Qword:
                if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var qword))
                {
                    throw new InvalidDataException(
                        $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} has a malformed QWORD value.");
                }

                return qword.ToString(CultureInfo.InvariantCulture);
            case NvidiaDrsSettingValueType.Binary:
                try
                {
                    return Convert.ToBase64String(Convert.FromBase64String(value));
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException(
                        $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} has a malformed Binary value.",
                        exception);
                }
            case NvidiaDrsSettingValueType.String:
            case NvidiaDrsSettingValueType.AnsiString:
                // Any control character other than tab, CR or LF is rejected; accepted strings are
                // returned unchanged.
                if (value.Any(character => char.IsControl(character) &&
                    character is not '\t' and not '\r' and not '\n'))
                {
                    throw new InvalidDataException(
                        $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} has a malformed string value.");
                }

                return value;
            // Reached for enum members without a case above.
            default:
                throw new InvalidDataException(
                    $"NVIDIA SettingID {NvidiaDrsSettingCatalog.ToHex(settingId)} uses unsupported value type {valueType}.");
        }
    }

    /// <summary>
    /// Compares the text against each enum member name ignoring case, so "dword" matches Dword,
    /// while a numeric string such as "0" never matches.
    /// </summary>
    private static bool TryParseValueType(string value, out NvidiaDrsSettingValueType valueType)
    {
        foreach (var candidate in Enum.GetValues<NvidiaDrsSettingValueType>())
        {
            if (candidate.ToString().Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                valueType = candidate;
                return true;
            }
        }

        // The out value on failure is a placeholder; callers throw on false.
        valueType = NvidiaDrsSettingValueType.Dword;
        return false;
    }

    /// <summary>
    /// Matches by local name in any namespace; returns null when there is none and throws when
    /// there are two or more.
    /// </summary>
    private static XElement? GetOptionalSingleChild(XElement parent, string localName)
    {
        var matches = parent.Elements()
            .Where(element => element.Name.LocalName.Equals(localName, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException($"The NVIDIA .nip element has duplicate {localName} children.");
        }

        return matches.FirstOrDefault();
    }

    /// <summary>
    /// XElement.Value joins all descendant text, so nested markup is flattened into one string.
    /// </summary>
    private static string? GetOptionalSingleChildValue(XElement parent, string localName) =>
        GetOptionalSingleChild(parent, localName)?.Value;

    /// <summary>
    /// A missing child throws an InvalidDataException that names it.
    /// </summary>
    private static string GetRequiredSingleChildValue(XElement parent, string localName)
    {
        var child = GetOptionalSingleChild(parent, localName)
            ?? (localName.Equals("SettingID", StringComparison.Ordinal)
                ? throw new InvalidDataException("The NVIDIA .nip setting is missing SettingID.")
                : throw new InvalidDataException($"The NVIDIA .nip setting is missing {localName}."));
        return child.Value;
    }
}
