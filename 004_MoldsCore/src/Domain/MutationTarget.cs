/*
 * Gives every resource that a mutation can touch (registry values and containers, scheduled tasks,
 * current-user system parameters, service runtimes, DRS settings and firmware bytes or setup
 * questions) one normalized identity. Callers must use the static factories, because the
 * constructor is private. Each factory validates its input, trims or normalizes it, and fixes the
 * kind and scope. The constructor then builds Identity as an uppercase pipe-joined key, so two
 * targets that differ only in letter case share an Identity. DisplayLabel turns the same parts
 * back into readable text.
 */
namespace Molds.Core.Domain;

/// <summary>
/// A resource in a distinct mutating domain.
/// </summary>
public sealed record MutationTarget
{
    /// <summary>
    /// Identity example: RegistryValue("hkey_local_machine", @"\Software\Foo\", "Bar") stores Scope
    /// HKLM and Path Software\Foo, and its Identity is "REGISTRYVALUE|HKLM|SOFTWARE\FOO|BAR".
    /// </summary>
    private MutationTarget(MutationTargetKind kind, string scope, string path, string name)
    {
        Kind = kind;
        Scope = scope;
        Path = path;
        Name = name;
        Identity = $"{kind}|{scope}|{path}|{name}".ToUpperInvariant();
    }

    public MutationTargetKind Kind { get; }
    public string Scope { get; }
    public string Path { get; }
    public string Name { get; }
    public string Identity { get; }

    /// <summary>
    /// FirmwareQuestion and FirmwareByte share one kind, so the "HII-QUESTION" path sentinel tells
    /// them apart. Any kind not listed throws.
    /// </summary>
    public string DisplayLabel => Kind switch
    {
        MutationTargetKind.RegistryValue => $"{Scope}\\{Path}\\{Name}",
        MutationTargetKind.ScheduledTask => "Scheduled task " + Path,
        MutationTargetKind.CurrentUserSystemParameter => "Current-user system parameter " + Name,
        MutationTargetKind.LocalServiceRuntime => "Local service runtime " + Name,
        MutationTargetKind.RegistryContainer => "HKLM (Registry64)\\" + Path,
        MutationTargetKind.NvidiaDrsSetting => "NVIDIA " + Path + " setting " + Name,
        MutationTargetKind.FirmwareScalar => Path == "HII-QUESTION" ? "UEFI setup question" : "UEFI " + Path + " byte " + Name,
        _ => throw new InvalidOperationException("Unknown mutation resource kind."),
    };

    /// <summary>Resolves an existing firmware range by its stable variable/GUID relationship, never by name alone.</summary>
    public static MutationTarget FirmwareByte(string variable, Guid vendorGuid, int offset)
    {
        // The variable name is limited to ASCII letters, digits and underscore, and the offset
        // must be below 1 MiB (1048576).
        if (string.IsNullOrWhiteSpace(variable) || variable.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '_')
            || vendorGuid == Guid.Empty || offset is < 0 or >= 1024 * 1024)
            throw new ArgumentException("A bounded firmware byte identity is required.");
        // The scope is the GUID in hyphenated "D" form, and the name is the offset in hex, so
        // offset 255 becomes "FF".
        return new(MutationTargetKind.FirmwareScalar, vendorGuid.ToString("D"), variable, offset.ToString("X"));
    }

    /// <summary>Names a candidate setup question by read-only payload/question identity; resolution remains active-plan bound.</summary>
    public static MutationTarget FirmwareQuestion(string contextIdentity, string token)
    {
        if (string.IsNullOrWhiteSpace(contextIdentity) || contextIdentity.Length > 256 || contextIdentity.Any(char.IsControl))
            throw new ArgumentException("A complete firmware context is required.");
        // The name is whatever NormalizeToken returns for the token, and the fixed path marks this
        // as a question rather than a byte.
        return new(MutationTargetKind.FirmwareScalar, contextIdentity, "HII-QUESTION", Bios.Nvram.ScewinQuestionPolicy.NormalizeToken(token));
    }

    public static MutationTarget RegistryValue(string hive, string keyPath, string valueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hive);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPath);
        // Only null is rejected here, so an empty value name is accepted, unlike hive and key
        // path.
        ArgumentNullException.ThrowIfNull(valueName);

        // Matching is case-insensitive after trimming, and the short and long forms of each hive
        // map to the same scope.
        string normalizedHive = hive.Trim().ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => "HKLM",
            "HKCU" or "HKEY_CURRENT_USER" => "HKCU",
            _ => throw new ArgumentOutOfRangeException(nameof(hive), hive, "Only HKLM and HKCU mutation targets are supported."),
        };

        string normalizedPath = NormalizePath(keyPath);
        return new MutationTarget(MutationTargetKind.RegistryValue, normalizedHive, normalizedPath, valueName);
    }

    public static MutationTarget RegistryContainer(string keyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPath);
        string normalized = NormalizePath(keyPath);
        // The path is checked after trimming, so a key path of only backslashes ends up empty and
        // is rejected. A '|' is refused because it would be confused with the Identity separator.
        if (normalized.Length == 0 || normalized.Any(character => char.IsControl(character) || character is '/' or '|'))
        {
            throw new ArgumentException("A Registry container requires an unambiguous key path.", nameof(keyPath));
        }
        return new(MutationTargetKind.RegistryContainer, "HKLM_REGISTRY64", normalized, string.Empty);
    }

    public static MutationTarget ScheduledTask(string taskPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskPath);
        // The path keeps its inner separators; only outer whitespace and backslashes are removed,
        // so "\Foo\Bar\" becomes "Foo\Bar".
        return new(MutationTargetKind.ScheduledTask, "TASKS", NormalizePath(taskPath), string.Empty);
    }

    public static MutationTarget CurrentUserSystemParameter(string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterName);
        string normalized = parameterName.Trim();
        // The trimmed name must contain only ASCII letters, digits and underscore. The kind, scope
        // and path are fixed, so the name alone tells these targets apart.
        if (normalized.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
        {
            throw new ArgumentException("A system parameter must have an unambiguous token.", nameof(parameterName));
        }
        return new(MutationTargetKind.CurrentUserSystemParameter, "CURRENT_USER", "SYSTEM_PARAMETERS", normalized);
    }

    /// <summary>Identifies one local service's existing runtime value; all fields are resolved from the original binding.</summary>
    public static MutationTarget LocalServiceRuntime(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        // Unlike the other factories, this one rejects surrounding whitespace instead of trimming
        // it. Names over 256 characters or containing slashes, backslashes or control characters
        // are refused.
        if (serviceName.Length > 256 || serviceName != serviceName.Trim() || serviceName.Any(c => c is '/' or '\\' || char.IsControl(c)))
        {
            throw new ArgumentException("A local runtime target requires an unambiguous service key name.", nameof(serviceName));
        }
        return new(MutationTargetKind.LocalServiceRuntime, "LOCAL_SCM", "SERVICES", serviceName);
    }

    /// <summary>NVIDIA-only DRS setting by normalized profile name and 32-bit identifier.</summary>
    public static MutationTarget NvidiaDrsSetting(string profile, uint settingId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profile);
        if (profile != profile.Trim() || profile.Any(c => char.IsControl(c) || c is '|'))
        {
            throw new ArgumentException("A DRS profile requires an unambiguous name.", nameof(profile));
        }
        // The setting id becomes eight uppercase hex digits with a 0x prefix, so 0x1234 gives
        // "0x00001234".
        return new(MutationTargetKind.NvidiaDrsSetting, "NVIDIA_DRS", profile, "0x" + settingId.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Removes whitespace first and then leading and trailing backslashes. A backslash hidden
    /// behind whitespace on its outer side therefore stays in the path.
    /// </summary>
    private static string NormalizePath(string path) => path.Trim().Trim('\\');
}
