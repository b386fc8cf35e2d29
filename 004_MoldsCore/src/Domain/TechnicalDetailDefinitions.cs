using System.Globalization;
using Molds.Core.Gpu;
using Molds.Core.Network;
using Molds.Core.Power;

namespace Molds.Core.Domain;

/// <summary>
/// One concrete change an optimization makes, for the optimization page's technical view: the
/// exact target, the value the optimization writes, and what the value reads as on a machine
/// the optimization has not been applied to.
/// </summary>
/// <param name="Resource">The registry key plus value name, qualified with its hive, or the
/// plain-language description of a non-registry change: the DRS profile setting, the BCD
/// element, the network adapters the keyword goes to.</param>
/// <param name="MoldsValue">What the value holds once the optimization runs, in the notation the
/// surface itself uses (REG_DWORD as hex and decimal, REG_SZ quoted).</param>
/// <param name="WindowsDefault">What the resource reads as on a machine the optimization has
/// not been applied to, or a plain "not declared" where there is no pre-application value to
/// promise.</param>
public sealed record TechnicalResource(
    string Resource,
    string MoldsValue,
    string WindowsDefault,
    RecipeRegistryValue? Registry = null
)
{
    /// <summary>The service a service-startup row names (null on every other row).</summary>
    public string? ServiceName { get; init; }
}

public static class TechnicalDetailDefinitions
{
    /// <summary>The Windows Default cell for a row that carries no pre-application value to
    /// promise — a clear sentence, never an empty cell.</summary>
    private const string NotDeclared = "not declared";

    /// <summary>
    /// Hex with the decimal beside it, e.g. 26 renders as "0x1A (26)"; InvariantCulture keeps the
    /// digits the same on every locale.
    /// </summary>
    private static string Dword(uint value) =>
        "0x"
        + value.ToString("X", CultureInfo.InvariantCulture)
        + " ("
        + value.ToString(CultureInfo.InvariantCulture)
        + ")";

    /// <summary>
    /// A recorded recipe entry, for prose: the label the recipe table uses (REG_SZ quoted,
    /// REG_DWORD as hex with the decimal), with "not set" for a recorded absence.
    /// </summary>
    private static string Display(RecipeRegistryValue value) =>
        value.Text is { } text
            ? "REG_SZ \"" + text + "\""
            : value.Dword is { } number
                ? "REG_DWORD " + Dword((uint)number)
                : "not set";

    /// <summary>
    /// The full technical detail for an optimization id — one or more rows, or none where the
    /// id names no recipe this build carries (a test fake).
    /// </summary>
    public static IReadOnlyList<TechnicalResource> For(string id)
    {
        // A blank id matches no table, so it returns no rows before any lookup runs.
        if (string.IsNullOrWhiteSpace(id))
        {
            return [];
        }

        // Only ids listed as default-state optimizations may show their own written value as the
        // Windows default; every branch below falls back to "not declared" when this is false and
        // no reset supplies a value.
        var factoryDefault = WindowsDefaultResetDefinitions.DefaultStateIds.Contains(id);

        // GPU driver recipes are checked first, so an id also known to a later table always
        // renders as a GPU row.
        if (GpuDriverRegistryDefinitions.Find(id) is { } gpu)
        {
            // The driver default column prefers an INF-declared value over the factory-default
            // echo; a RemovedValue driver, or an InfValue driver whose value declares no INF
            // default, reads "not set" whatever the INF field would say.
            return
            [
                .. gpu.Values.Select(value =>
                    new TechnicalResource(
                        value.Location switch
                        {
                            GpuDriverRegistryLocation.ServiceKey =>
                                "HKLM\\SYSTEM\\CurrentControlSet\\Services\\"
                                + gpu.ServiceName
                                + (value.SubKey.Length == 0 ? "" : "\\" + value.SubKey)
                                + "\\"
                                + value.Name,
                            GpuDriverRegistryLocation.DisplayClass =>
                                $"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{{4d36e968-e325-11ce-bfc1-08002be10318}}\\<each {gpu.VendorName} adapter>"
                                + (value.SubKey.Length == 0 ? "" : "\\" + value.SubKey)
                                + "\\"
                                + value.Name,
                            _ =>
                                $"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\<{gpu.VendorName} PCI device>\\Device Parameters\\Interrupt Management\\MessageSignaledInterruptProperties\\{value.Name}",
                        },
                        value.DisplayValue,
                        gpu.DriverDefault switch
                        {
                            GpuDriverDefault.Absent => "not set (the driver default; the INF does not add it)",
                            GpuDriverDefault.InfValue when value.InfDefault is null =>
                                "not set (the driver default; the INF does not add it)",
                            _ when value.InfDefault is { } inf =>
                                Dword(inf)
                                    + " (added by the "
                                    + gpu.VendorName
                                    + " driver INF; the reset writes it back)",
                            _ => factoryDefault
                                ? value.DisplayValue
                                    + " (added by the "
                                    + gpu.VendorName
                                    + " driver INF)"
                                : NotDeclared,
                        },
                        null))
            ];
        }

        // This id matches regardless of case, while the profile ids further down, other than the
        // maximum profile, match only with their exact casing.
        if (
            string.Equals(
                id,
                "molds.nvidia.disable-ecc",
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            return
            [
                new TechnicalResource(
                    "NVAPI NvAPI_GPU_SetECCConfiguration on <each NVIDIA GPU whose ECC status is switchable>",
                    "ECC stored off (bEnable 0, bEnableImmediately 0; active after restart)",
                    "the GPU's factory default (NV_GPU_ECC_CONFIGURATION_INFO.isEnabledByDefault)",
                    null),
            ];
        }

        // An exact registry recipe wins over a standalone reset with the same id, so the reset's
        // values only fill the Windows Default column here; swapping these two checks would show
        // every such recipe with "the optimization's recipe value" in place of its own value.
        if (ExactRegistryRecipeDefinitions.Find(id) is { } exactRecipe)
        {
            // Where an optimization's reset returns a recipe-declared value to the Windows
            // default, the default is recorded alongside the change — matched by identity, as
            // the reset restores exactly the values the recipe names. Recipes without a paired
            // reset say "not declared" unless their value is already the Windows default.
            var pairedReset = WindowsDefaultResetDefinitions.Find(id);
            // ToDictionary throws on a duplicate identity, so a paired reset must name each
            // registry value at most once.
            var defaults = pairedReset?.Defaults.ToDictionary(
                value => value.Identity,
                StringComparer.Ordinal
            );
            return
            [
                .. exactRecipe.Values.Select(value =>
                    new TechnicalResource(
                        $"{value.HiveLabel}\\{value.KeyPath}\\{value.ValueName}",
                        Display(value),
                        defaults is not null && defaults.TryGetValue(
                            value.Identity,
                            out var defaultValue)
                            ? Display(defaultValue)
                            : factoryDefault
                                ? Display(value) + " (the Windows default)"
                                : NotDeclared,
                        value))
            ];
        }

        // Reached only when no exact recipe carries this id, so the reset's values are the only
        // known ones and the written value is given as prose.
        if (WindowsDefaultResetDefinitions.Find(id) is { } reset)
        {
            // A recipe with no optimization translation (a test fake): the Windows default the
            // paired reset returns is all there is to say.
            return
            [
                .. reset.Defaults.Select(value =>
                    new TechnicalResource(
                        $"{value.HiveLabel}\\{value.KeyPath}\\{value.ValueName}",
                        "the optimization's recipe value",
                        Display(value),
                        value))
            ];
        }

        // A reset-only sibling falls back here after the optimization lookup misses, so both share
        // one row format built from the AC index only.
        if (
            // Power optimizations and their reset-only siblings.
            (SelectedPowerIndexDefinitions.Find(id)
                ?? SelectedPowerIndexDefinitions.FindResetOnly(id))
            is { } power
        )
        {
            // A Balanced-plan default from the transport reset takes precedence over the
            // factory-scheme echo.
            var windowsDefault = WindowsDefaultTransportResetDefinitions.PowerAcDefault(id);
            return
            [
                new TechnicalResource(
                    $"Active power plan · AC index · subgroup {power.Subgroup:D} · setting {power.Setting:D} ({power.Label})",
                    power.AcValue.ToString(CultureInfo.InvariantCulture)
                        + " ("
                        + power.KnownState
                        + ")",
                    windowsDefault is { } acDefault
                        ? acDefault.ToString(CultureInfo.InvariantCulture)
                            + " (Balanced plan default)"
                        : factoryDefault
                            ? power.AcValue.ToString(CultureInfo.InvariantCulture)
                                + " (every factory scheme)"
                            : NotDeclared,
                    null)
            ];
        }

        // Both intents report the element as absent by default, so a SetTrue row contrasts "Yes"
        // with absence.
        if (BcdBootBooleanDefinitions.Find(id) is { } bcd)
        {
            return
            [
                new TechnicalResource(
                    $"BCD {{current}} Windows Boot Loader · element {bcd.ElementName} (0x{bcd.ElementType:X8})",
                    bcd.Intent == BcdBootBooleanIntent.SetTrue ? "Yes" : "element removed",
                    "element not present (Windows default)",
                    null),
            ];
        }

        // A single-keyword optimization is looked up before a keyword set, so an id in both tables
        // renders as one row.
        if (NetworkAdapterKeywordDefinitions.Find(id) is { } keyword)
        {
            return
            [
                new TechnicalResource(
                    "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}\\<adapter>\\" + keyword.Keyword,
                    "REG_SZ \"" + keyword.DesiredValue + "\"",
                    "driver default (Ndi\\params\\" + keyword.Keyword + "\\default)",
                    null),
            ];
        }

        if (NetworkAdapterKeywordSetDefinitions.Find(id) is { } keywordSet)
        {
            return
            [
                .. keywordSet.Entries.Select(entry =>
                    new TechnicalResource(
                        "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}\\<adapter>\\" + entry.Keyword,
                        entry.Target switch
                        {
                            NetworkAdapterKeywordTarget.DeclaredValue =>
                                $"REG_SZ \"{entry.Value}\" (only where the driver declares it)",
                            NetworkAdapterKeywordTarget.LowestDeclaredValue =>
                                "the lowest value the driver declares",
                            _ => "the maximum the driver declares",
                        },
                        "driver default (Ndi\\params\\" + entry.Keyword + "\\default)",
                        null)),
            ];
        }

        // The maximum profile id is matched without regard to case.
        var maximum = string.Equals(
            id,
            "nvidia.drs.maximum-profile",
            StringComparison.OrdinalIgnoreCase);
        // Rows follow the laptop profile: a setting only the desktop profile carries is never
        // listed.
        if (maximum || id is
            "nvidia.v3-base-profile-gsync"
            or "nvidia.v3-base-profile-competitive")
        {
            // Laptop and desktop values side by side; a setting only laptops carry says so.
            var gsync = id == "nvidia.v3-base-profile-gsync";
            var laptopProfile = maximum
                ? NvidiaBaseProfileSettingDefinitions.MaximumRecipe(laptop: true)
                : gsync
                    ? NvidiaV3ProfileDefinitions.LaptopGsync
                    : NvidiaV3ProfileDefinitions.LaptopCompetitive;
            var desktopProfile = maximum
                ? NvidiaBaseProfileSettingDefinitions.MaximumRecipe(laptop: false)
                : gsync
                    ? NvidiaV3ProfileDefinitions.DesktopGsync
                    : NvidiaV3ProfileDefinitions.DesktopCompetitive;
            // SingleOrDefault throws if the desktop profile repeats a setting id; a missing
            // desktop match marks the row laptops-only. For example a laptop value 1 against
            // desktop 0 reads "0x1 (1) on laptops, 0x0 (0) on desktops".
            return
            [
                .. laptopProfile.Settings.Select(setting => (
                    laptop: setting,
                    desktop: desktopProfile.Settings.SingleOrDefault(other =>
                        other.SettingId == setting.SettingId))).Select(pair =>
                    new TechnicalResource(
                        $"NVIDIA DRS Base Profile · setting 0x{pair.laptop.SettingId:X8} ({pair.laptop.Name})",
                        pair.desktop is null
                            ? Dword(pair.laptop.Value) + " (laptops only)"
                            : pair.desktop.Value == pair.laptop.Value
                                ? Dword(pair.laptop.Value)
                                : Dword(pair.laptop.Value)
                                    + " on laptops, "
                                    + Dword(pair.desktop.Value)
                                    + " on desktops",
                        "no Base Profile override (the NVIDIA driver default); settings the driver refuses are skipped",
                        null)),
            ];
        }

        if (NvidiaBaseProfileSettingDefinitions.Find(id) is { } nvidiaBaseProfile)
        {
            return
            [
                .. nvidiaBaseProfile.Settings.Select(setting =>
                    new TechnicalResource(
                        $"NVIDIA DRS Base Profile · setting 0x{setting.SettingId:X8} ({setting.Name})",
                        Dword(setting.Value) + " " + setting.ValueName,
                        "no Base Profile override (the NVIDIA driver default)",
                        null)),
            ];
        }

        // Each named service becomes its own row carrying a Start recipe value, so the row can be
        // traced back to its service.
        if (ServiceStartupBundleDefinitions.Find(id) is { } bundle)
        {
            // A service whose Windows default the reset does not name has none to promise.
            var defaults = WindowsDefaultTransportResetDefinitions.ServiceDefaults(id);
            // SingleOrDefault throws if the reset names a service twice; a service it does not
            // name yields a default whose ServiceName is null and reads "not declared".
            return
            [
                .. bundle.ServiceNames.Select(name =>
                    new TechnicalResource(
                        $"Service {name} · Start (HKLM\\SYSTEM\\CurrentControlSet\\Services\\{name}\\Start)",
                        StartLabel(bundle.DesiredStart),
                        defaults.SingleOrDefault(member =>
                            member.ServiceName == name).ServiceName is null
                            ? NotDeclared
                            : StartLabel(defaults.Single(member => member.ServiceName == name).StartValue),
                        new RecipeRegistryValue(
                            RecipeRegistryHive.LocalMachine,
                            "SYSTEM\\CurrentControlSet\\Services\\" + name,
                            "Start",
                            bundle.DesiredStart,
                            null))
                    {
                        ServiceName = name,
                    }),
            ];
        }

        // The generic transport toggle is the last fallback, after every specific table has
        // missed.
        if (WindowsDefaultTransportResetDefinitions.Find(id) is { } toggle)
        {
            return
            [
                new TechnicalResource(
                    toggle.TransportName,
                    "the optimization's value",
                    toggle.DefaultLabel,
                    null),
            ];
        }

        // An unknown id yields no rows rather than an error.
        return [];
    }

    /// <summary>A service Start value read as its startup type.</summary>
    private static string StartLabel(int start) =>
        start switch
        {
            2 => "2 Automatic",
            3 => "3 Manual",
            4 => "4 Disabled",
            _ => start.ToString(CultureInfo.InvariantCulture),
        };
}
