using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Desktop.Services;

/// <summary>
/// The single persisted desktop-preferences document — every user preference
/// the shell can REMEMBER between launches lives here, versioned in one JSON
/// file, so a new preference never invents a second storage path.
///
/// It joins the existing {userProfile}/AppData/Local/MOLDS storage family
/// (Account/profile.json follows the same directory/atomic-write shape).
/// Every read is tolerant (missing file, corrupt JSON, wrong schema version →
/// defaults, never an exception) and every write is best-effort: a failed
/// write degrades to session-only behavior instead of throwing into the
/// shell. CI-constructible — no dispatcher, no media engine, no window.
///
/// Today it owns the intro motion pair:
/// <see cref="PlayIntroWithoutWindowsAnimations"/> (the user's own opt-out)
/// and the "Play motion without Windows
/// animations" checkbox — a SEPARATE reduced-motion preference, shipped UNCHECKED
/// because every product motion, including the intro, plays by default; checking
/// it suppresses the decorative MOTION layer while the intro video itself still
/// plays (never silence). It also owns the device-wide
/// "Share BIOS settings" toggle (default ON) and the optional best-effort
/// "Improve MOLDS by sharing usage analytics" toggle (default OFF).
/// </summary>
public sealed class DesktopPreferences
{
    /// <summary>
    /// Load keeps a document only when its version matches exactly. Any other version falls back to
    /// defaults, and the next successful write replaces it.
    /// </summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// These options match the account store: camelCase, case-insensitive reads, indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    /// <summary>
    /// This document is replaced only after a successful write, so a failed write leaves the
    /// previous value in effect, not the requested one.
    /// </summary>
    private PreferencesDocument _document;

    private DesktopPreferences(string path, PreferencesDocument document)
    {
        _path = path;
        _document = document;
    }

    /// <summary>The shipped per-user location: {userProfile}/AppData/Local/MOLDS/Settings/desktop-preferences.json.</summary>
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MOLDS", "Settings", "desktop-preferences.json");

    /// <summary>Reads the persisted document; an absent, corrupt, or
    /// future-version file yields true defaults (intro ON, reduced-motion
    /// preference not applied) and never throws.</summary>
    public static DesktopPreferences Load(string? path = null)
    {
        // With no path, Load uses the per-user file. Tests can pass a temp path because nothing
        // here needs a window or dispatcher.
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
            {
                var document = JsonSerializer.Deserialize<PreferencesDocument>(File.ReadAllText(path), JsonOptions);
                // A null result from a "null" document also fails this pattern and falls through
                // to defaults.
                if (document is { SchemaVersion: SchemaVersion })
                {
                    // The loaded document is kept as is, so nullable preferences that are absent
                    // stay null and resolve through each getter's own default.
                    return new DesktopPreferences(path, document);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        // The default document has every nullable field null, so each getter applies its
        // documented default. It is not written to disk until the first TrySet call.
        return new DesktopPreferences(
            path,
            new PreferencesDocument(
                SchemaVersion,
                PlayIntroWithoutWindowsAnimations: false,
                PlayMotionWithoutWindowsAnimations: null,
                ShowTabProgressBar: null,
                ShowNotAppliedHints: null,
                SmartVendorFiltering: null,
                ShareBiosSettings: null,
                UsageAnalytics: null));
    }

    /// <summary>false = the user turned the intro off — the engine never
    /// decodes it (no memory, no first frame).</summary>
    public bool PlayIntroWithoutWindowsAnimations => _document.PlayIntroWithoutWindowsAnimations;

    /// <summary>false = "Play motion without Windows animations" (a SEPARATE
    /// toggle, default OFF — play motion): every decorative MOTION layer is
    /// suppressed integrally — per-launch
    /// splash-card sweep CADENCE and both overlays stay settled, the backdrop
    /// drift freezes — while the intro VIDEO still decodes and plays
    /// (never silence). Missing → true (motion plays); true mirrors the Windows
    /// motion setting.</summary>
    public bool PlayMotionWithoutWindowsAnimations => _document.PlayMotionWithoutWindowsAnimations ?? true;

    /// <summary>
    /// Missing means true, so the tab progress bar shows until the user turns it off.
    /// </summary>
    public bool ShowTabProgressBar => _document.ShowTabProgressBar ?? true;

    /// <summary>false = suppress the "Not applied" hint and the bottom-left
    /// reboot cue. Missing → true (hints show; the established behavior).</summary>
    public bool ShowNotAppliedHints => _document.ShowNotAppliedHints ?? true;

    /// <summary>true (default) lets the device's BIOS recommended items seed
    /// new Sessions. false yields an all-defaults profile and an
    /// inert control; nothing is auto re-enabled.</summary>
    public bool ShareBiosSettings => _document.ShareBiosSettings ?? true;

    /// <summary>Missing → false: the usage-analytics opt-in stays OFF until
    /// the user turns it on (default OFF; the privacy notice renders
    /// whether on or off). No analytics transport ships — nothing transmits.</summary>
    public bool UsageAnalytics => _document.UsageAnalytics ?? false;

    /// <summary>Smart vendor filtering (default ON, null = ON). OFF = selecting
    /// one motherboard vendor no longer hides the other vendor's items: the
    /// unavailable dimension dims + secures with the existing toast instead.</summary>
    public bool SmartVendorFiltering => _document.SmartVendorFiltering ?? true;

    /// <summary>The persisted selectable language id (<see cref="LanguageCatalog"/>);
    /// null = never chosen. Tolerant like every read here: an id this shell
    /// build doesn't know simply resolves to English downstream.</summary>
    public string? Language => _document.Language;

    /// <summary>The persisted selectable theme id; null = never chosen.
    /// Separate from <see cref="Language"/>.</summary>
    public string? Theme => _document.Theme;

    /// <summary>Atomic best-effort write: a failed write keeps the in-memory
    /// state (this session still honors the toggle) — never an exception.</summary>
    public bool TrySetPlayIntroWithoutWindowsAnimations(bool value) =>
        TryWrite(_document with { PlayIntroWithoutWindowsAnimations = value });

    /// <summary>
    /// Each setter writes the whole document, so every other field, including ones still null, is
    /// persisted exactly as it is held in memory.
    /// </summary>
    public bool TrySetPlayMotionWithoutWindowsAnimations(bool value) =>
        TryWrite(_document with { PlayMotionWithoutWindowsAnimations = value });

    public bool TrySetShowTabProgressBar(bool value) =>
        TryWrite(_document with { ShowTabProgressBar = value });

    public bool TrySetShowNotAppliedHints(bool value) =>
        TryWrite(_document with { ShowNotAppliedHints = value });

    public bool TrySetShareBiosSettings(bool value) =>
        TryWrite(_document with { ShareBiosSettings = value });

    public bool TrySetUsageAnalytics(bool value) =>
        TryWrite(_document with { UsageAnalytics = value });

    public bool TrySetSmartVendorFiltering(bool value) =>
        TryWrite(_document with { SmartVendorFiltering = value });

    /// <summary>
    /// A blank id or "en" is stored as null, matching the never-chosen state, so choosing the
    /// default language removes the key from the file.
    /// </summary>
    public bool TrySetLanguage(string id) =>
        TryWrite(_document with { Language = string.IsNullOrWhiteSpace(id) || id == "en" ? null : id });

    /// <summary>
    /// Like language, a blank id or "ice-cyan" is stored as null, so selecting that theme looks the
    /// same as never having chosen one.
    /// </summary>
    public bool TrySetTheme(string id) =>
        TryWrite(_document with { Theme = string.IsNullOrWhiteSpace(id) || id == "ice-cyan" ? null : id });

    private bool TryWrite(PreferencesDocument document)
    {
        try
        {
            // GetDirectoryName is non-null for the default path, which always has a directory
            // part.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(document, JsonOptions));
            // Replacing the target by a same-directory move means a crash leaves either the
            // previous complete file or the new one.
            File.Move(temp, _path, overwrite: true);
            // Memory is updated only after the move succeeds, so the in-memory state always
            // matches the last successful write.
            _document = document;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Serialization errors are not caught here. Only file-system failures turn into false.
            return false;
        }
    }

    /// <summary>
    /// Declaring every later field nullable with a null default means a document written before
    /// those fields existed still deserializes. Each missing key resolves to its getter's default
    /// without a schema bump.
    /// </summary>
    private sealed record PreferencesDocument(
        int SchemaVersion,
        // A MISSING key tolerantly defaults to false here and Load/JsonOptions
        // was deliberately NOT told to require it (no strict missing-property
        // mode) — so a pre-existing document simply renders the checkbox
        // UNCHECKED, exactly as before the pair was added: never an exception,
        // never a lost preference, no schema bump.
        bool PlayIntroWithoutWindowsAnimations,
        bool? PlayMotionWithoutWindowsAnimations = null,
        bool? ShowTabProgressBar = null,
        bool? ShowNotAppliedHints = null,
        bool? SmartVendorFiltering = null,
        bool? ShareBiosSettings = null,
        bool? UsageAnalytics = null,
        string? Language = null,
        string? Theme = null);
}
