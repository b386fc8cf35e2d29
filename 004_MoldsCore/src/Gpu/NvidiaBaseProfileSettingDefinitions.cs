/*
 * Holds a fixed catalog of NVIDIA Base Profile changes, each pairing user-facing text and a
 * warning with the driver settings it writes as numeric setting id, value and value label. All
 * lists the individually selectable entries, and two of them carry LaptopOnly. Ids appends
 * MaximumProfileId after every All id. It reads All, so All must be declared first: static
 * property initializers run in textual order, and a later All would still be null. Find searches
 * only All, case-insensitively, so it never returns the Maximum composite or LegacyMaximumV1, even
 * though both use MaximumProfileId. It throws if two All ids differ only by case. MaximumRecipe
 * picks the laptop or desktop recipe by a bool the caller supplies.
 */
namespace Molds.Core.Gpu;

/// <summary>One reviewed MAXIMUM Profile target.</summary>
public sealed record NvidiaCompositeProfileDefinition(
    string Id,
    string Name,
    string Description,
    string WarningTitle,
    string Warning);

/// <summary>Reviewed NVIDIA Base Profile values for the MOLDS v3 recipes.</summary>
public static class NvidiaBaseProfileSettingDefinitions
{
    /// <summary>
    /// Setting id written with value 1 by every shader-cache catalog entry through ShaderCache.
    /// LegacyMaximumV1 writes only the size setting, so restoring it never touches this enable
    /// switch.
    /// </summary>
    private const uint ShaderCacheEnabled = 0x00198FFF;
    /// <summary>
    /// Setting id of the shader-cache size limit, shared by the three catalog entries and
    /// LegacyMaximumV1. There the value 100U * 1024 = 102400 carries the same "100GB" label as the
    /// 100 GB catalog entry.
    /// </summary>
    private const uint ShaderCacheSize = 0x00AC8497;
    /// <summary>
    /// Starts with a space because each All warning appends it directly after its own closing
    /// sentence with +. For example, "monitor free disk space." + Restore reads as two sentences.
    /// The Maximum and LegacyMaximumV1 warnings spell the same sentence out inline instead.
    /// </summary>
    private const string Restore = " Unrelated Base Profile settings and per-game profiles are untouched; Restore returns each saved setting exactly and preserves later changes.";

    /// <summary>Stable id for the v3 MAXIMUM recipe.</summary>
    public const string MaximumProfileId = "nvidia.drs.maximum-profile";

    /// <summary>
    /// Builds a new two-element array on each call, enabling the cache with 1U ("On") and then
    /// setting the size. Each shader-cache entry therefore owns its own settings array, in that
    /// order. The callers pass 10240 as "10GB" and 100 * 1024 = 102400 as "100GB", so one GB of
    /// label equals 1024 of value. They pass UInt32.MaxValue, 4294967295, as "Unlimited", the
    /// largest value the size setting can hold.
    /// </summary>
    private static NvidiaBaseProfileSetting[] ShaderCache(uint size, string sizeName) =>
    [
        new NvidiaBaseProfileSetting(ShaderCacheEnabled, "Shader Cache - Enabled", 1U, "On"),
        new NvidiaBaseProfileSetting(ShaderCacheSize, "Shader Cache - Cache Size", size, sizeName)
    ];

    /// <summary>All bounded NVIDIA Base Profile catalog entries.</summary>
    public static IReadOnlyList<NvidiaBaseProfileSettingDefinition> All { get; } =
    [
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.power-maximum-performance", "Prefer maximum performance (NVIDIA)", "Sets the NVIDIA Base Profile Power Management Mode to Prefer maximum performance, so the GPU keeps higher clocks under 3D load instead of downclocking between frames.", "Higher idle and load power", "The GPU stays at higher clocks while 3D applications run, which raises power use, heat and fan noise, especially on laptops." + Restore,
            [new NvidiaBaseProfileSetting(0x1057EB71, "Power Management - Mode", 1U, "Prefer maximum performance")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.cuda-force-p2-off", "CUDA: do not force P2 (NVIDIA)", "Sets the NVIDIA Base Profile CUDA - Force P2 State to Off, so CUDA, NVENC or compute work running beside a game does not hold the GPU memory clock in the lower P2 state.", "Compute power state", "CUDA and compute applications can run the GPU memory at full clock, which raises power use; some compute workloads were tuned for P2 stability." + Restore,
            [new NvidiaBaseProfileSetting(0x50166C5E, "CUDA - Force P2 State", 0U, "Off")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.low-latency-ultra", "Low Latency Mode Ultra (NVIDIA)", "Sets the NVIDIA Base Profile Low Latency Mode to Ultra (just-in-time frame submission) with one pre-rendered frame, reducing render queue latency when the GPU is the bottleneck.", "Possible stutter in CPU-limited games", "Ultra submits frames just in time; in CPU-limited DirectX 11 games it can reduce smoothness. Games with NVIDIA Reflex use Reflex instead." + Restore,
            [new NvidiaBaseProfileSetting(0x10835000, "Ultra Low Latency - Enabled", 1U, "On"), new NvidiaBaseProfileSetting(0x0005F543, "Ultra Low Latency - CPL State", 2U, "Ultra"), new NvidiaBaseProfileSetting(0x007BA09E, "Maximum Pre-Rendered Frames", 1U, "1")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.shader-cache-10gb", "Shader cache 10 GB (NVIDIA)", "Turns the NVIDIA shader disk cache on with a 10 GB size limit in the Base Profile, keeping more compiled shaders between sessions to reduce shader-compilation stutter.", "Disk space for shaders", "The driver may use up to 10 GB of disk space for compiled shaders." + Restore,
            ShaderCache(10240, "10GB")),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.shader-cache-100gb", "Shader cache 100 GB (NVIDIA)", "Turns the NVIDIA shader disk cache on with a 100 GB size limit in the Base Profile, for large game libraries with heavy shader compilation.", "Disk space for shaders", "The driver may use up to 100 GB of disk space for compiled shaders." + Restore,
            ShaderCache(100 * 1024, "100GB")),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.shader-cache-unlimited", "Shader cache unlimited (NVIDIA)", "Turns the NVIDIA shader disk cache on without a size limit in the Base Profile, so compiled shaders are never evicted for space.", "Unbounded shader cache", "The shader cache can grow without a limit until you clear it; monitor free disk space." + Restore,
            ShaderCache(UInt32.MaxValue, "Unlimited")),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.texture-filtering-performance", "Texture filtering high performance (NVIDIA)", "Sets NVIDIA texture filtering to High performance with trilinear and anisotropic optimizations on and negative LOD bias allowed in the Base Profile, trading a little texture quality for GPU time.", "Texture quality trade-off", "Textures can look slightly blurrier or shimmer at a distance. The gain is small on modern GPUs and should be measured." + Restore,
            [new NvidiaBaseProfileSetting(0x00CE2691, "Texture Filtering - Quality", 20U, "High performance"), new NvidiaBaseProfileSetting(0x002ECAF2, "Texture Filtering - Trilinear Optimization", 0U, "On"), new NvidiaBaseProfileSetting(0x0084CD70, "Anisotropic Filter - Optimization", 1U, "On"), new NvidiaBaseProfileSetting(0x00E73211, "Anisotropic Filter - Sample Optimization", 1U, "On"), new NvidiaBaseProfileSetting(0x0019BB68, "Texture Filtering - Negative LOD bias", 0U, "Allow")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.threaded-optimization-on", "Threaded optimization on (NVIDIA)", "Forces NVIDIA Threaded Optimization On in the Base Profile instead of Auto, letting the driver spread OpenGL and older DirectX driver work across CPU threads.", "Per-game compatibility", "Some older or OpenGL games run worse or stutter with forced threaded optimization; Auto lets the driver decide per game." + Restore,
            [new NvidiaBaseProfileSetting(0x20C1221E, "Threaded Optimization", 1U, "On")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-ansel", "Disable NVIDIA Ansel", "Turns NVIDIA Ansel off in the Base Profile so the photo-mode hooks are not offered to games.", "Ansel photo mode off", "In-game Ansel photo mode stops working; NVIDIA App overlays and recording are separate." + Restore,
            [new NvidiaBaseProfileSetting(0x1075D972, "NVIDIA Ansel - Enabled", 0U, "Off"), new NvidiaBaseProfileSetting(0x1035DB89, "NVIDIA Predefined Ansel Usage", 0U, "Off")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.resizable-bar-on", "Force Resizable BAR on (NVIDIA)", "Enables Resizable BAR for every application in the NVIDIA Base Profile instead of the driver's per-game list. Requires Above 4G Decoding and Resizable BAR in the firmware.", "Per-game regressions", "NVIDIA enables rBAR only for games it validated; forcing it globally can lower FPS or cause stutter in other games, so measure per game. Without firmware support it has no effect." + Restore,
            [new NvidiaBaseProfileSetting(0x000F00BA, "rBAR - Enable", 1U, "Enabled")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.gsync-fullscreen-windowed", "G-SYNC for fullscreen and windowed (NVIDIA)", "Sets the NVIDIA Base Profile G-SYNC application mode to Fullscreen and Windowed, so borderless and windowed games also use variable refresh.", "G-SYNC display required", "Needs a G-SYNC or G-SYNC Compatible display with G-SYNC turned on in the NVIDIA control panel; some windowed desktop apps can flicker with variable refresh." + Restore,
            [new NvidiaBaseProfileSetting(0x1194F158, "GSYNC - Application Mode", 2U, "Fullscreen and Windowed")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-smooth-motion", "Smooth Motion off (NVIDIA)", "Turns NVIDIA Smooth Motion (driver frame generation) off in the Base Profile, so the driver does not insert generated frames, which add latency.", "Driver frame generation off", "Games where you turned Smooth Motion on lose its generated frames and look less smooth at low frame rates." + Restore,
            [new NvidiaBaseProfileSetting(unchecked((uint)-1328315200), "Smooth Motion - Enable", 0U, "Off")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-rtx-hdr", "RTX HDR off (NVIDIA)", "Turns NVIDIA RTX HDR off in the Base Profile, so SDR games are not converted to HDR by the driver's AI post-processing pass.", "No automatic HDR", "SDR games are no longer shown in HDR by RTX HDR; the GPU time of that pass is freed." + Restore,
            [new NvidiaBaseProfileSetting(0x00DD48FB, "RTX HDR - Enable", 0U, "Off")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-rtx-dynamic-vibrance", "RTX Dynamic Vibrance off (NVIDIA)", "Turns NVIDIA RTX Dynamic Vibrance off in the Base Profile, so the driver's AI color post-processing pass does not run.", "No AI color enhancement", "Games lose the RTX Dynamic Vibrance color boost." + Restore,
            [new NvidiaBaseProfileSetting(0x00980880, "RTX Dynamic Vibrance - Enable", 0U, "Off")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.background-frame-rate-limit-30", "Background frame rate limit 30 FPS (NVIDIA)", "Caps games running in the background at 30 FPS in the NVIDIA Base Profile, so an unfocused game does not keep the GPU at full load and heat.", "Background games capped", "A game you switch away from runs at 30 FPS until it is in the foreground again, also when you watch it on a second display." + Restore,
            [new NvidiaBaseProfileSetting(0x10835005, "Frame Rate Limiter - Background Application", 30U, "30 FPS")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-whisper-mode", "Whisper Mode off (NVIDIA)", "Turns NVIDIA Whisper Mode off in the Base Profile, so laptop games are not frame-capped and clocked down for quieter fans.", "Louder fans", "Without Whisper Mode the laptop GPU runs games at full speed, with more fan noise and heat." + Restore,
            [new NvidiaBaseProfileSetting(0x10115C8A, "Whisper Mode", 0U, "Disabled")])
        { LaptopOnly = true },
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-battery-boost", "Battery Boost off (NVIDIA)", "Turns NVIDIA Battery Boost off in the Base Profile, so games on battery are not frame-capped by the driver to save power.", "Shorter battery gaming", "On battery the GPU runs games uncapped, which shortens battery life considerably." + Restore,
            [new NvidiaBaseProfileSetting(0x10115C89, "Battery Boost", 0U, "Disabled")])
        { LaptopOnly = true },
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.disable-sharpening-filter", "Sharpening filter off (NVIDIA)", "Turns the NVIDIA driver image sharpening filter off in the Base Profile, so no sharpening pass runs over the game image.", "No driver sharpening", "Games where you used driver sharpening look softer; in-game sharpening is unaffected." + Restore,
            [new NvidiaBaseProfileSetting(0x00598928, "Sharpening Filter - Enabled", 0U, "Off")]),
        new NvidiaBaseProfileSettingDefinition("nvidia.drs.opengl-gdi-compatibility-auto", "OpenGL GDI compatibility Auto (NVIDIA)", "Sets NVIDIA OpenGL GDI compatibility to Auto in the Base Profile, letting the driver decide per OpenGL application instead of forcing the GDI-compatible path on or off.", "OpenGL compatibility", "An OpenGL application that relied on a forced GDI-compatible path can show capture or overlay problems." + Restore,
            [new NvidiaBaseProfileSetting(0x2072C5A3, "OpenGL - GDI Compatibility", 2U, "Auto")])
    ];

    /// <summary>The composite MAXIMUM profile target.</summary>
    public static NvidiaCompositeProfileDefinition Maximum { get; } = new(
        MaximumProfileId,
        "NVIDIA MAXIMUM profile",
        "Applies the MOLDS v3 Competitive recipe to the NVIDIA Base Profile for this PC's chassis (38 settings on laptops, 35 on desktops): Prefer maximum performance, Low Latency Ultra, V-Sync and G-SYNC forced off, shader cache, highest refresh, texture filtering High performance and image extras off. Settings the installed NVIDIA driver refuses are skipped and named; every written setting is read back.",
        "Power, heat, tearing and per-game behaviour",
        "The GPU stays at higher clocks under 3D load (more power, heat and fan noise), V-Sync and G-SYNC are forced off so tearing can be visible, Low Latency Ultra can stutter in CPU-limited DirectX 11 games and textures can look slightly blurrier. Games with NVIDIA Reflex use Reflex instead of Low Latency Mode. Unrelated Base Profile settings and per-game profiles are untouched; Restore returns each saved setting exactly and preserves later changes.");

    /// <summary>The v3 recipe for a chassis (laptop or desktop).</summary>
    public static NvidiaV3ProfileDefinition MaximumRecipe(bool laptop) =>
        laptop ? NvidiaV3ProfileDefinitions.LaptopCompetitive : NvidiaV3ProfileDefinitions.DesktopCompetitive;

    /// <summary>The earlier MAXIMUM profile, kept for Restore.</summary>
    public static NvidiaBaseProfileSettingDefinition LegacyMaximumV1 { get; } = new(
        MaximumProfileId,
        "NVIDIA MAXIMUM profile (partB12814)",
        "The earlier MAXIMUM Base Profile set: Prefer maximum performance, CUDA Force P2 off, texture filtering High performance, Low Latency Mode On, Threaded Optimization On and a 100 GB shader cache.",
        "Power, heat and per-game behaviour",
        "Restore only. Unrelated Base Profile settings and per-game profiles are untouched; Restore returns each saved setting exactly and preserves later changes.",
        [
            new NvidiaBaseProfileSetting(0x1057EB71, "Power Management - Mode", 1U, "Prefer maximum performance"),
            new NvidiaBaseProfileSetting(0x50166C5E, "CUDA - Force P2 State", 0U, "Off"),
            new NvidiaBaseProfileSetting(0x00CE2691, "Texture Filtering - Quality", 20U, "High performance"),
            new NvidiaBaseProfileSetting(0x0005F543, "Ultra Low Latency - CPL State", 1U, "On"),
            new NvidiaBaseProfileSetting(0x10835000, "Ultra Low Latency - Enabled", 0U, "Off"),
            new NvidiaBaseProfileSetting(0x007BA09E, "Maximum Pre-Rendered Frames", 1U, "1"),
            new NvidiaBaseProfileSetting(0x20C1221E, "Threaded Optimization", 1U, "On"),
            new NvidiaBaseProfileSetting(ShaderCacheSize, "Shader Cache - Cache Size", 100U * 1024, "100GB")
        ]);

    /// <summary>All recognized raw catalog ids.</summary>
    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(definition => definition.Id), MaximumProfileId];

    /// <summary>Looks up a catalog entry by id.</summary>
    public static NvidiaBaseProfileSettingDefinition? Find(string id)
        => All.SingleOrDefault(definition => String.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));
}
