/*
 * Holds the four fixed NVIDIA profile variants (desktop and laptop, each in a G-SYNC and a
 * competitive form). Each variant is a definition that pairs an asset file name and its SHA-256
 * fingerprint with the exact settings that asset applies. Callers look up a definition with For
 * and match an imported asset's fingerprint to its settings through SettingsForAsset. ValueLabel
 * and PreviewLines turn those settings into readable text. All data is built once during static
 * initialization and is exposed through IReadOnlyList and IReadOnlyDictionary views. PreviewLines
 * compares the laptop and desktop lists of one mode setting by setting, so each list must keep its
 * setting IDs unique.
 */
using System.Globalization;

namespace Molds.Core.Gpu;

/// <summary>
/// A fully described NVIDIA profile variant: the asset file it is imported from,
/// that asset's fingerprint and every setting it applies, so preview and apply never disagree.
/// </summary>
public sealed record NvidiaV3ProfileDefinition(
    NvidiaV3ProfileVariant Variant,
    string AssetFileName,
    string AssetSha256,
    IReadOnlyList<NvidiaV3ProfileSetting> Settings)
{
    /// <summary>
    /// True for the two laptop variants and false for both desktop ones; IsGsync splits the same
    /// four variants along the other axis.
    /// </summary>
    public bool IsLaptop => Variant is NvidiaV3ProfileVariant.LaptopGsync or NvidiaV3ProfileVariant.LaptopCompetitive;

    /// <summary>
    /// The G-SYNC variants are the ones whose lists set vertical sync and the OpenGL swap interval
    /// to the values labeled Force on and set GSYNC - Application State to 0. The competitive
    /// variants use the Force off values and 1.
    /// </summary>
    public bool IsGsync => Variant is NvidiaV3ProfileVariant.DesktopGsync or NvidiaV3ProfileVariant.LaptopGsync;

    /// <summary>
    /// The fingerprint of the earlier asset, which lacked the CUDA Force P2 setting.
    /// Profiles already imported under that fingerprint are still recognized using
    /// these settings minus that one, so their badge stays accurate without re-importing.
    /// </summary>
    public string? PreviousAssetSha256 { get; init; }

    /// <summary>
    /// The setting list belonging to an asset fingerprint, or null when the
    /// fingerprint is neither this variant's current asset nor its predecessor.
    /// </summary>
    public IReadOnlyList<NvidiaV3ProfileSetting>? SettingsForAsset(string assetSha256)
    {
        // Checked first because PreviousAssetSha256 may be null. Without this check, a null
        // argument would equal a null predecessor and return the reduced list instead of null.
        if (assetSha256 is null)
        {
            return null;
        }

        // String equality here is ordinal and case-sensitive, so a fingerprint must be uppercase
        // hex like the constants below to match.
        if (assetSha256 == AssetSha256)
        {
            return Settings;
        }

        if (assetSha256 == PreviousAssetSha256)
        {
            // Builds a fresh list on each call that keeps the order of Settings and drops only
            // entries whose ID is CudaForceP2StateId. For DesktopGsync this turns 35 settings into
            // 34.
            return [.. Settings.Where(setting => setting.SettingId != NvidiaV3ProfileDefinitions.CudaForceP2StateId)];
        }

        // Any other fingerprint is unknown to this variant, so callers get null rather than a
        // guessed list.
        return null;
    }
}

/// <summary>
/// Owns the setting arrays, the four definitions built from them and the value-to-label table.
/// Static fields initialize in textual order, so each settings array must stay above the definition
/// that uses it, and All must stay below all four definitions, or they would be read while still
/// null.
/// </summary>
public static class NvidiaV3ProfileDefinitions
{
    /// <summary>
    /// Used by every settings list and by SettingsForAsset, which strips this ID when serving a
    /// predecessor asset's settings.
    /// </summary>
    public const uint CudaForceP2StateId = 1343646814u;

    /// <summary>
    /// Holds 35 settings. Only the last three entries (vertical sync, OpenGL swap interval and
    /// GSYNC application state) differ from DesktopCompetitiveSettings.
    /// </summary>
    private static readonly NvidiaV3ProfileSetting[] DesktopGsyncSettings =
    [
        new(274197361u, "Power Management - Mode", 1u),
        new(1675263u, "Shader Cache - Enabled", 1u),
        new(546258734u, "Shader Cache - Enabled (OpenGL)", 1u),
        new(6600001u, "Prefered Refreshrate", 1u),
        new(1686376u, "Texture Filtering - Negative LOD bias", 0u),
        new(549528094u, "Threaded Optimization", 0u),
        new(8102046u, "Maximum Pre-Rendered Frames", 1u),
        new(277041152u, "Ultra Low Latency - Enabled", 1u),
        new(390467u, "Ultra Low Latency - CPL State", 2u),
        new(546199011u, "OpenGL - Maximum Frames Allowed", 1u),
        new(14502139u, "RTX HDR - Enable", 0u),
        new(9963648u, "RTX Dynamic Vibrance - Enable", 0u),
        new(2966652096u, "Smooth Motion - Enable", 0u),
        new(276089202u, "Antialiasing - FXAA Enabled", 0u),
        new(10011052u, "Antialiasing - MFAA Enabled", 0u),
        new(6701881u, "Ambient Occlusion  - Usage", 0u),
        new(6714153u, "Ambient Occlusion - Setting", 0u),
        new(276757595u, "Antialiasing (MSAA) - Mode", 0u),
        new(5867816u, "Sharpening Filter - Enabled", 0u),
        new(544392611u, "OpenGL - GDI Compatibility", 2u),
        new(9990737u, "Silk Smoothness Strength", 4u),
        new(276158834u, "NVIDIA Ansel - Enabled", 0u),
        new(271965065u, "NVIDIA Predefined Ansel Usage", 0u),
        new(277041154u, "Frame Rate Limiter V3", 0u),
        new(13510289u, "Texture Filtering - Quality", 20u),
        new(544832876u, "OpenGL - Texture Filtering Quality", 20u),
        new(3066610u, "Texture Filtering - Trilinear Optimization", 0u),
        new(15151633u, "Anisotropic Filter - Sample Optimization", 1u),
        new(8703344u, "Anisotropic Filter - Optimization", 1u),
        new(553505273u, "Triple Buffering", 0u),
        new(CudaForceP2StateId, "CUDA - Force P2 State", 0u),
        new(11306135u, "Shader Cache - Cache Size", 4294967295u),
        new(11041231u, "Vertical Sync", 1199655232u),
        new(543843714u, "OpenGL - Default Swap Interval", 268435456u),
        new(279476687u, "GSYNC - Application State", 0u)
    ];

    /// <summary>
    /// This initializer reads DesktopGsyncSettings during static construction, which works only
    /// because that array is declared above. The init-only PreviousAssetSha256 lets
    /// SettingsForAsset accept both fingerprints.
    /// </summary>
    public static NvidiaV3ProfileDefinition DesktopGsync { get; } = new(
        NvidiaV3ProfileVariant.DesktopGsync,
        "MOLDS_NPI_MAX_PC_GSYNC.nip",
        "E39B5D03966AF1AD48A513815B3EB811226D7ECAD4F04C5D0BD2C2DB70AB5FFE",
        DesktopGsyncSettings)
    {
        PreviousAssetSha256 = "47ACC68469D6849DCEAC2E9DB553411A6838C0F44EE147E3DE069CA9AA510488"
    };

    /// <summary>
    /// Shares its first 32 entries with DesktopGsyncSettings. Vertical sync and the OpenGL swap
    /// interval use the values labeled Force off, and GSYNC application state is 1.
    /// </summary>
    private static readonly NvidiaV3ProfileSetting[] DesktopCompetitiveSettings =
    [
        new(274197361u, "Power Management - Mode", 1u),
        new(1675263u, "Shader Cache - Enabled", 1u),
        new(546258734u, "Shader Cache - Enabled (OpenGL)", 1u),
        new(6600001u, "Prefered Refreshrate", 1u),
        new(1686376u, "Texture Filtering - Negative LOD bias", 0u),
        new(549528094u, "Threaded Optimization", 0u),
        new(8102046u, "Maximum Pre-Rendered Frames", 1u),
        new(277041152u, "Ultra Low Latency - Enabled", 1u),
        new(390467u, "Ultra Low Latency - CPL State", 2u),
        new(546199011u, "OpenGL - Maximum Frames Allowed", 1u),
        new(14502139u, "RTX HDR - Enable", 0u),
        new(9963648u, "RTX Dynamic Vibrance - Enable", 0u),
        new(2966652096u, "Smooth Motion - Enable", 0u),
        new(276089202u, "Antialiasing - FXAA Enabled", 0u),
        new(10011052u, "Antialiasing - MFAA Enabled", 0u),
        new(6701881u, "Ambient Occlusion  - Usage", 0u),
        new(6714153u, "Ambient Occlusion - Setting", 0u),
        new(276757595u, "Antialiasing (MSAA) - Mode", 0u),
        new(5867816u, "Sharpening Filter - Enabled", 0u),
        new(544392611u, "OpenGL - GDI Compatibility", 2u),
        new(9990737u, "Silk Smoothness Strength", 4u),
        new(276158834u, "NVIDIA Ansel - Enabled", 0u),
        new(271965065u, "NVIDIA Predefined Ansel Usage", 0u),
        new(277041154u, "Frame Rate Limiter V3", 0u),
        new(13510289u, "Texture Filtering - Quality", 20u),
        new(544832876u, "OpenGL - Texture Filtering Quality", 20u),
        new(3066610u, "Texture Filtering - Trilinear Optimization", 0u),
        new(15151633u, "Anisotropic Filter - Sample Optimization", 1u),
        new(8703344u, "Anisotropic Filter - Optimization", 1u),
        new(553505273u, "Triple Buffering", 0u),
        new(CudaForceP2StateId, "CUDA - Force P2 State", 0u),
        new(11306135u, "Shader Cache - Cache Size", 4294967295u),
        new(11041231u, "Vertical Sync", 138504007u),
        new(543843714u, "OpenGL - Default Swap Interval", 4026531840u),
        new(279476687u, "GSYNC - Application State", 1u)
    ];

    /// <summary>
    /// As with the other definitions, the predecessor fingerprint makes SettingsForAsset serve this
    /// list minus the CUDA Force P2 entry.
    /// </summary>
    public static NvidiaV3ProfileDefinition DesktopCompetitive { get; } = new(
        NvidiaV3ProfileVariant.DesktopCompetitive,
        "MOLDS_NPI_MAX_PC_Competitivo.nip",
        "A8E100DF22609DE14D62A375408E32038C5C42EBEA7D5D500BD170D8D01CD14B",
        DesktopCompetitiveSettings)
    {
        PreviousAssetSha256 = "B701C6BBDF626E1AF1D8BBB3BA11DCBC7686AFE3E43496EFF503BFC06BF8A852"
    };

    /// <summary>
    /// Holds 38 settings: the desktop G-SYNC list with the shader cache size lowered to 102400
    /// (labeled 100GB), plus three laptop-only entries inserted before vertical sync, which
    /// PreviewLines reports as laptops only.
    /// </summary>
    private static readonly NvidiaV3ProfileSetting[] LaptopGsyncSettings =
    [
        new(274197361u, "Power Management - Mode", 1u),
        new(1675263u, "Shader Cache - Enabled", 1u),
        new(546258734u, "Shader Cache - Enabled (OpenGL)", 1u),
        new(6600001u, "Prefered Refreshrate", 1u),
        new(1686376u, "Texture Filtering - Negative LOD bias", 0u),
        new(549528094u, "Threaded Optimization", 0u),
        new(8102046u, "Maximum Pre-Rendered Frames", 1u),
        new(277041152u, "Ultra Low Latency - Enabled", 1u),
        new(390467u, "Ultra Low Latency - CPL State", 2u),
        new(546199011u, "OpenGL - Maximum Frames Allowed", 1u),
        new(14502139u, "RTX HDR - Enable", 0u),
        new(9963648u, "RTX Dynamic Vibrance - Enable", 0u),
        new(2966652096u, "Smooth Motion - Enable", 0u),
        new(276089202u, "Antialiasing - FXAA Enabled", 0u),
        new(10011052u, "Antialiasing - MFAA Enabled", 0u),
        new(6701881u, "Ambient Occlusion  - Usage", 0u),
        new(6714153u, "Ambient Occlusion - Setting", 0u),
        new(276757595u, "Antialiasing (MSAA) - Mode", 0u),
        new(5867816u, "Sharpening Filter - Enabled", 0u),
        new(544392611u, "OpenGL - GDI Compatibility", 2u),
        new(9990737u, "Silk Smoothness Strength", 4u),
        new(276158834u, "NVIDIA Ansel - Enabled", 0u),
        new(271965065u, "NVIDIA Predefined Ansel Usage", 0u),
        new(277041154u, "Frame Rate Limiter V3", 0u),
        new(13510289u, "Texture Filtering - Quality", 20u),
        new(544832876u, "OpenGL - Texture Filtering Quality", 20u),
        new(3066610u, "Texture Filtering - Trilinear Optimization", 0u),
        new(15151633u, "Anisotropic Filter - Sample Optimization", 1u),
        new(8703344u, "Anisotropic Filter - Optimization", 1u),
        new(553505273u, "Triple Buffering", 0u),
        new(CudaForceP2StateId, "CUDA - Force P2 State", 0u),
        new(11306135u, "Shader Cache - Cache Size", 102400u),
        new(277041157u, "Frame Rate Limiter - Background Application", 30u),
        new(269573258u, "Whisper Mode", 0u),
        new(269573257u, "Battery Boost", 0u),
        new(11041231u, "Vertical Sync", 1199655232u),
        new(543843714u, "OpenGL - Default Swap Interval", 268435456u),
        new(279476687u, "GSYNC - Application State", 0u)
    ];

    /// <summary>
    /// PreviewLines(true) walks this definition's Settings, so its order is the row order of the
    /// G-SYNC preview.
    /// </summary>
    public static NvidiaV3ProfileDefinition LaptopGsync { get; } = new(
        NvidiaV3ProfileVariant.LaptopGsync,
        "MOLDS_NPI_MAX_Portatil_GSYNC.nip",
        "381B8DEB097191FB89E5B851E5261B4F884AEBC3AAE6599E0AE8C55738FABA29",
        LaptopGsyncSettings)
    {
        PreviousAssetSha256 = "5A929A7214FC7D8C7A89BC3FD5B109A42EF07AC5E5EDF96BD75FD9DA41E32A50"
    };

    /// <summary>
    /// Differs from LaptopGsyncSettings in the same last three entries as the desktop pair. It
    /// therefore matches DesktopCompetitiveSettings everywhere except the cache size and the three
    /// laptop-only settings.
    /// </summary>
    private static readonly NvidiaV3ProfileSetting[] LaptopCompetitiveSettings =
    [
        new(274197361u, "Power Management - Mode", 1u),
        new(1675263u, "Shader Cache - Enabled", 1u),
        new(546258734u, "Shader Cache - Enabled (OpenGL)", 1u),
        new(6600001u, "Prefered Refreshrate", 1u),
        new(1686376u, "Texture Filtering - Negative LOD bias", 0u),
        new(549528094u, "Threaded Optimization", 0u),
        new(8102046u, "Maximum Pre-Rendered Frames", 1u),
        new(277041152u, "Ultra Low Latency - Enabled", 1u),
        new(390467u, "Ultra Low Latency - CPL State", 2u),
        new(546199011u, "OpenGL - Maximum Frames Allowed", 1u),
        new(14502139u, "RTX HDR - Enable", 0u),
        new(9963648u, "RTX Dynamic Vibrance - Enable", 0u),
        new(2966652096u, "Smooth Motion - Enable", 0u),
        new(276089202u, "Antialiasing - FXAA Enabled", 0u),
        new(10011052u, "Antialiasing - MFAA Enabled", 0u),
        new(6701881u, "Ambient Occlusion  - Usage", 0u),
        new(6714153u, "Ambient Occlusion - Setting", 0u),
        new(276757595u, "Antialiasing (MSAA) - Mode", 0u),
        new(5867816u, "Sharpening Filter - Enabled", 0u),
        new(544392611u, "OpenGL - GDI Compatibility", 2u),
        new(9990737u, "Silk Smoothness Strength", 4u),
        new(276158834u, "NVIDIA Ansel - Enabled", 0u),
        new(271965065u, "NVIDIA Predefined Ansel Usage", 0u),
        new(277041154u, "Frame Rate Limiter V3", 0u),
        new(13510289u, "Texture Filtering - Quality", 20u),
        new(544832876u, "OpenGL - Texture Filtering Quality", 20u),
        new(3066610u, "Texture Filtering - Trilinear Optimization", 0u),
        new(15151633u, "Anisotropic Filter - Sample Optimization", 1u),
        new(8703344u, "Anisotropic Filter - Optimization", 1u),
        new(553505273u, "Triple Buffering", 0u),
        new(CudaForceP2StateId, "CUDA - Force P2 State", 0u),
        new(11306135u, "Shader Cache - Cache Size", 102400u),
        new(277041157u, "Frame Rate Limiter - Background Application", 30u),
        new(269573258u, "Whisper Mode", 0u),
        new(269573257u, "Battery Boost", 0u),
        new(11041231u, "Vertical Sync", 138504007u),
        new(543843714u, "OpenGL - Default Swap Interval", 4026531840u),
        new(279476687u, "GSYNC - Application State", 1u)
    ];

    /// <summary>
    /// Paired with DesktopCompetitive when PreviewLines is called with gsync false.
    /// </summary>
    public static NvidiaV3ProfileDefinition LaptopCompetitive { get; } = new(
        NvidiaV3ProfileVariant.LaptopCompetitive,
        "MOLDS_NPI_MAX_Portatil_Competitivo.nip",
        "C7F28BC5E3B5C1BC144F8DAB9744108FB34FC90D90917851347DEA62446CA2FB",
        LaptopCompetitiveSettings)
    {
        PreviousAssetSha256 = "A0C563C4E8FD903E654EE115A922B75234F4CB4D2305CFEC90DC1D22DC03A986"
    };

    /// <summary>
    /// Holds exactly one definition per variant, which For relies on. Adding a second definition
    /// with the same variant, or leaving a variant out, makes For throw for that variant.
    /// </summary>
    public static IReadOnlyList<NvidiaV3ProfileDefinition> All { get; } =
    [
        DesktopGsync,
        DesktopCompetitive,
        LaptopGsync,
        LaptopCompetitive
    ];

    /// <summary>
    /// Keyed by setting ID and value together, because one setting can show different labels; for
    /// example, vertical sync 1199655232 reads Force on and 138504007 reads Force off. Index
    /// initializers assign rather than add, so a repeated key would silently replace the earlier
    /// label.
    /// </summary>
    private static readonly IReadOnlyDictionary<(uint SettingId, uint Value), string> ValueNames = new Dictionary<(uint, uint), string>
    {
        [(274197361u, 1u)] = "Prefer maximum performance",
        [(1675263u, 1u)] = "On",
        [(546258734u, 1u)] = "Enabled",
        [(6600001u, 1u)] = "Highest available",
        [(1686376u, 0u)] = "Allow",
        [(549528094u, 0u)] = "Auto",
        [(8102046u, 1u)] = "1",
        [(277041152u, 1u)] = "On",
        [(390467u, 2u)] = "Ultra",
        [(14502139u, 0u)] = "Off",
        [(9963648u, 0u)] = "Off",
        [(2966652096u, 0u)] = "Off",
        [(276089202u, 0u)] = "Off",
        [(10011052u, 0u)] = "Off",
        [(6701881u, 0u)] = "Disabled",
        [(6714153u, 0u)] = "Off",
        [(276757595u, 0u)] = "Application-controlled",
        [(5867816u, 0u)] = "Off",
        [(544392611u, 2u)] = "Auto",
        [(9990737u, 4u)] = "Off",
        [(276158834u, 0u)] = "Off",
        [(271965065u, 0u)] = "Disallow",
        [(277041154u, 0u)] = "Off",
        [(13510289u, 20u)] = "High performance",
        [(544832876u, 20u)] = "High performance",
        [(3066610u, 0u)] = "On",
        [(15151633u, 1u)] = "On",
        [(8703344u, 1u)] = "On",
        [(553505273u, 0u)] = "Off",
        [(CudaForceP2StateId, 0u)] = "Off",
        [(11306135u, 102400u)] = "100GB",
        [(11306135u, 4294967295u)] = "Unlimited",
        [(277041157u, 30u)] = "30 FPS",
        [(269573258u, 0u)] = "Disabled",
        [(269573257u, 0u)] = "Disabled",
        [(11041231u, 138504007u)] = "Force off",
        [(11041231u, 1199655232u)] = "Force on",
        [(543843714u, 4026531840u)] = "Force off",
        [(543843714u, 268435456u)] = "Force on",
        [(279476687u, 0u)] = "Allow",
        [(279476687u, 1u)] = "Force Off"
    };

    /// <summary>
    /// Single scans All and throws InvalidOperationException when no definition, or more than one,
    /// has the requested variant, so an unknown value fails loudly instead of returning null.
    /// </summary>
    public static NvidiaV3ProfileDefinition For(NvidiaV3ProfileVariant variant) =>
        All.Single(definition => definition.Variant == variant);

    /// <summary>
    /// Falls back to the raw number formatted in invariant culture when the pair has no entry. For
    /// example, OpenGL - Maximum Frames Allowed with value 1 has no label and reads "1".
    /// </summary>
    public static string ValueLabel(NvidiaV3ProfileSetting setting) =>
        ValueNames.TryGetValue((setting.SettingId, setting.Value), out var label)
            ? label
            : setting.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns one line per laptop setting of the chosen mode, so a desktop setting whose ID is
    /// absent from the laptop list would not appear.
    /// </summary>
    public static IReadOnlyList<string> PreviewLines(bool gsync)
    {
        // The laptop list drives the loop because it is the superset: every desktop ID also
        // appears in it, plus the three laptop-only ones.
        var (laptop, desktop) = gsync ? (LaptopGsync, DesktopGsync) : (LaptopCompetitive, DesktopCompetitive);

        return [.. laptop.Settings.Select(setting =>
        {
            // SingleOrDefault throws if the desktop list holds the same ID twice and yields null
            // when the ID is laptop-only.
            var desktopSetting = desktop.Settings.SingleOrDefault(other => other.SettingId == setting.SettingId);

            if (desktopSetting is null)
            {
                // For example, this produces "Whisper Mode: Disabled (laptops only)".
                return $"{setting.Name}: {ValueLabel(setting)} (laptops only)";
            }

            // Compares raw values, not labels. With gsync true, Shader Cache - Cache Size yields
            // "Shader Cache - Cache Size: 100GB on laptops, Unlimited on desktops", while Power
            // Management - Mode, equal on both, yields the single line "Power Management - Mode:
            // Prefer maximum performance".
            return desktopSetting.Value == setting.Value
                ? $"{setting.Name}: {ValueLabel(setting)}"
                : $"{setting.Name}: {ValueLabel(setting)} on laptops, {ValueLabel(desktopSetting)} on desktops";
        })];
    }
}
