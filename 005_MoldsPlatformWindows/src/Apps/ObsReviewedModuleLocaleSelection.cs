/*
 * Maps a module's locale directory to one entry in a fixed table of expected plugin binaries, then
 * checks that binary's digest and turns the result into an observation. Observe first runs Select
 * to find the package root and profile, then reads the binary's digest between two timestamps and
 * checks it against the profile's size and hash. It then hashes a JSON record of the context,
 * fixed package constants, paths, profile and file identity into one artifact digest. Check runs
 * between these steps, so the machine/account context read through the injected delegate must
 * equal _roots.Context throughout, or the call fails with InvalidDataException.
 */
using System.Text.Json;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// One row of the expected-binary table. ExpectedBytes and Sha256 are the values passed to
/// ValidateDigest, and DefaultLocale is returned in the observation. The two source fields are not
/// read on their own here; they reach the artifact digest only because the whole profile is
/// serialized into it.
/// </summary>
internal sealed record ObsReviewedModuleLocaleDefinition(
    string ModuleName,
    string BinaryName,
    string DefaultLocale,
    long ExpectedBytes,
    string Sha256,
    string LocaleSourceUrl,
    string BuildSourceUrl);

/// <summary>
/// Holds no mutable state beyond its three injected dependencies, so one instance can serve
/// repeated Observe calls; each call re-derives the context and re-reads the binary.
/// </summary>
internal sealed class ObsReviewedModuleLocaleSelection
{
    /// <summary>
    /// Supplies the program-folder roots used by Select, plus the context and scope digest that
    /// every observation is tied to.
    /// </summary>
    private readonly ApplicationFileRecipeRoots _roots;
    /// <summary>
    /// Called on every Check to get the current context, which is compared with _roots.Context; it
    /// takes the token so the lookup can itself be cancelled.
    /// </summary>
    private readonly Func<CancellationToken, ApplicationIniFileContext> _context;
    /// <summary>
    /// Reads a file's digest for a given path; Native wires in the platform reader, while the
    /// constructor accepts any reader with this shape.
    /// </summary>
    private readonly Func<string, CancellationToken, WindowsTrustFileDigestRead> _readDigest;

    internal ObsReviewedModuleLocaleSelection(
        ApplicationFileRecipeRoots roots,
        Func<CancellationToken, ApplicationIniFileContext> context,
        Func<string, CancellationToken, WindowsTrustFileDigestRead> readDigest)
    {
        // Each dependency is required; a null one throws ArgumentNullException at construction
        // instead of failing later inside Observe.
        _roots = roots ?? throw new ArgumentNullException(nameof(roots));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _readDigest = readDigest ?? throw new ArgumentNullException(nameof(readDigest));
    }

    /// <summary>
    /// These five flags each return false unconditionally, whatever Observe has checked, so a
    /// caller reading them always gets a fixed negative answer from this type.
    /// </summary>
    internal bool LoadedModuleVerified => false;
    internal bool RuntimeLaunchModeVerified => false;
    internal bool NativeQualified => false;
    internal bool MutationAuthorized => false;
    internal bool Atomic => false;

    /// <summary>
    /// Builds the instance with ObsReviewedConsumerSelection.ReadNativeDigest as the digest reader,
    /// the same reader the consumer selection uses.
    /// </summary>
    internal static ObsReviewedModuleLocaleSelection Native(
        ApplicationFileRecipeRoots roots,
        Func<CancellationToken, ApplicationIniFileContext> context) => new(
            roots,
            context,
            ObsReviewedConsumerSelection.ReadNativeDigest);

    /// <summary>
    /// Confirms the context twice around the lookup: cancellation is checked before calling the
    /// delegate and again after comparing, so a cancel that arrives during the lookup is still seen
    /// before the caller goes on.
    /// </summary>
    private void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var current = _context(token);
        // ValidateContext runs before the equality test, so a context it rejects fails there even
        // if it would have matched _roots.Context.
        ApplicationIniFileBinding.ValidateContext(current);
        // A context that differs from the one the roots were built for means the machine or
        // account changed mid-operation, so no result from this call is returned.
        if (current != _roots.Context)
        {
            throw new InvalidDataException(
                "OBS module locale correspondence changed machine/account context.");
        }
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns the package root and profile for a locale directory, or throws; there is no null or
    /// default result.
    /// </summary>
    private (string PackageDirectory, ObsReviewedModuleLocaleDefinition Profile) Select(
        string directory)
    {
        // The directory has to come back from TryReadFilePath unchanged under ordinal,
        // case-sensitive comparison, so any input that method would rewrite (another casing or
        // form of the same path) is rejected rather than matched.
        if (!WindowsTrustVerifier.TryReadFilePath(directory, out var exact) ||
            !string.Equals(directory, exact, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "OBS module locale selection requires an exact local directory.");
        }

        // The two program-folder roots are tried in this order, and the first root and profile
        // that match win.
        foreach (var programEnvironment in new[] { "PROGRAMFILES", "PROGRAMFILES(X86)" })
        {
            string programRoot;
            try
            {
                // A root that Root cannot supply raises InvalidDataException; that root is skipped
                // so a machine lacking one of the two folders can still match under the other.
                programRoot = _roots.Root(programEnvironment);
            }
            catch (InvalidDataException)
            {
                continue;
            }
            var packageDirectory = Path.Combine(programRoot, "obs-studio");
            // Every profile is tried under each root. Module names in the table are distinct, so
            // at most one profile can match a given root. Example: with a root R, the directory
            // R\obs-studio\data\obs-plugins\image-source\locale matches the image-source profile
            // and yields the package directory R\obs-studio.
            foreach (var profile in Profiles)
            {
                var expected = Path.Combine(
                    packageDirectory, "data", "obs-plugins", profile.ModuleName, "locale");
                // Matching is ordinal equality against the whole built path, so a trailing
                // separator, a subfolder or a different casing does not match.
                if (string.Equals(directory, expected, StringComparison.Ordinal))
                {
                    return (packageDirectory, profile);
                }
            }
        }

        // Reached when neither root is available or no profile's locale path equals the directory.
        throw new InvalidDataException(
            "OBS module locale consumer is outside the reviewed package selection.");
    }

    /// <summary>
    /// Select runs before any context check, so an unknown directory fails without calling the
    /// context delegate; the observation window starts at contextTime, taken just before the first
    /// Check.
    /// </summary>
    internal ObsModuleLocaleObservation Observe(string directory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var selected = Select(directory);
        var contextTime = System.Diagnostics.Stopwatch.GetTimestamp();
        Check(token);
        // The binary sits under the package root, not under the data folder. Continuing the
        // example, R\obs-studio plus obs-plugins\64bit gives
        // R\obs-studio\obs-plugins\64bit\image-source.dll.
        var binaryPath = Path.Combine(
            selected.PackageDirectory,
            "obs-plugins",
            "64bit",
            selected.Profile.BinaryName);

        // firstTime and secondTime bracket only the digest read and are passed to ValidateDigest
        // along with the expected size and hash.
        var firstTime = System.Diagnostics.Stopwatch.GetTimestamp();
        // The raw read goes through FreezeDigest first, and only that frozen value is validated,
        // attached to failures and hashed into the artifact digest.
        var read = ObsReviewedConsumerSelection.FreezeDigest(
            _readDigest(binaryPath, token));
        var secondTime = System.Diagnostics.Stopwatch.GetTimestamp();
        // Checking again after the read means a context change while the file was being read fails
        // the call before the read is accepted.
        Check(token);
        try
        {
            ObsReviewedConsumerSelection.ValidateDigest(
                read,
                selected.Profile.ExpectedBytes,
                selected.Profile.Sha256,
                firstTime,
                secondTime);
        }
        catch (InvalidDataException error)
        {
            // The frozen read is attached to the exception under the DigestRead key so handlers
            // can inspect what was actually read; the bare throw keeps the original stack trace.
            error.Data["DigestRead"] = read;
            throw;
        }

        // The identity captured before the read supplies the file state and creation time that are
        // folded into the digest.
        var identity = read.Before;
        // The digest covers the schema name, context, scope digest, fixed package constants, both
        // paths, the full profile and the read's identity, hash and byte count, so a change to any
        // of them gives a different artifact digest. System.Text.Json writes the anonymous
        // object's properties in declaration order, so reordering or renaming them also changes
        // the digest.
        var artifactDigest = ApplicationIniFileBinding.Digest(JsonSerializer.Serialize(
            new
            {
                Schema = "obs-reviewed-module-locale-correspondence-v1",
                Context = _roots.Context,
                _roots.ScopeDigest,
                PackageVersion = "OBS32.0.1-Windows-x64",
                RuntimeCommit = "0b1229632063a13dfd26cf1cd9dd43431d8c68f6",
                PackageArchiveUrl =
                    "https://github.com/obsproject/obs-studio/releases/download/32.0.1/OBS-Studio-32.0.1-Windows-x64.zip",
                PackageArchiveSha256 =
                    "BAA795D2DB56E54DECE38F20F8A00BA16A4B6192A0F35970AD844B6BD299A806",
                LocaleDirectory = directory,
                BinaryPath = binaryPath,
                selected.Profile,
                identity.State,
                identity.Basic.Value.CreationTime,
                read.Sha256,
                read.AcquiredBytes
            }));
        // A final context check after hashing ensures the returned observation was built entirely
        // under the original context.
        Check(token);
        // The observation records the window from contextTime to a timestamp taken after the last
        // Check, and returns the profile's default locale rather than anything read from the
        // directory.
        return new ObsModuleLocaleObservation(
            _roots.Context,
            contextTime,
            System.Diagnostics.Stopwatch.GetTimestamp(),
            directory,
            selected.Profile.DefaultLocale,
            artifactDigest);
    }

    /// <summary>
    /// The table is wrapped by Array.AsReadOnly so callers cannot change entries through this
    /// property. In every row BinaryName is ModuleName plus .dll and DefaultLocale is en-US; a
    /// module with no row here is rejected by Select.
    /// </summary>
    internal static IReadOnlyList<ObsReviewedModuleLocaleDefinition> Profiles { get; } =
        Array.AsReadOnly([
            new ObsReviewedModuleLocaleDefinition(
                "aja",
                "aja.dll",
                "en-US",
                2367872,
                "0CE0433146593E263F0D141431DD6A5B261E358FA66F7891242BEA34A1E32243",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/aja/main.cpp#L6-L6",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/aja/CMakeLists.txt#L12-L54"),
            new ObsReviewedModuleLocaleDefinition(
                "aja-output-ui",
                "aja-output-ui.dll",
                "en-US",
                2155904,
                "A42DD24DF4D0B99FCE0C9095594AEEA0DA88771602D1242E5454CD5A81387E34",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/frontend/plugins/aja-output-ui/aja-ui-main.cpp#L19-L19",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/frontend/plugins/aja-output-ui/CMakeLists.txt#L26-L29"),
            new ObsReviewedModuleLocaleDefinition(
                "coreaudio-encoder",
                "coreaudio-encoder.dll",
                "en-US",
                65920,
                "981A4A28E37616F089ECA21D5AE94F27E1391D47A88F4554448952436692C3E9",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/coreaudio-encoder/encoder.cpp#L1248-L1248",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/coreaudio-encoder/CMakeLists.txt#L11-L14"),
            new ObsReviewedModuleLocaleDefinition(
                "decklink",
                "decklink.dll",
                "en-US",
                80256,
                "4DF8A9968745234707E79BF55FFF67312081088399182B8636EC3150EBE432DE",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/decklink/plugin-main.cpp#L5-L5",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/decklink/CMakeLists.txt#L9-L70"),
            new ObsReviewedModuleLocaleDefinition(
                "frontend-tools",
                "frontend-tools.dll",
                "en-US",
                369536,
                "D8709FB492CEDB7F3946CFDA1A2647E48A1917D7D19F7B233F62CEA21AE2255E",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/frontend/plugins/frontend-tools/frontend-tools.c#L4-L4",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/frontend/plugins/frontend-tools/CMakeLists.txt#L10-L41"),
            new ObsReviewedModuleLocaleDefinition(
                "image-source",
                "image-source.dll",
                "en-US",
                59776,
                "6A1D648FD4C58B3FCB0F68354B9545263C36CD3361EB5250CDCAFD54551AE5BA",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/image-source/image-source.c#L386-L386",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/image-source/CMakeLists.txt#L3-L6"),
            new ObsReviewedModuleLocaleDefinition(
                "nv-filters",
                "nv-filters.dll",
                "en-US",
                70016,
                "5984015AE96CAA0175793B64F42C59AD25B7AABD352545445F0A06DCC9D3A547",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/nv-filters/nv-filters.c#L4-L4",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/nv-filters/CMakeLists.txt#L3-L25"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-browser",
                "obs-browser.dll",
                "en-US",
                804224,
                "3533DC73D12C1D1CA6744B8C07C43BD864899D9429596D2396674FF82B04C569",
                "https://github.com/obsproject/obs-browser/blob/4056a311780ef0129ca099f1fb6e113ac3ed0032/obs-browser-plugin.cpp#L63-L63",
                "https://github.com/obsproject/obs-browser/blob/4056a311780ef0129ca099f1fb6e113ac3ed0032/CMakeLists.txt#L15-L38"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-ffmpeg",
                "obs-ffmpeg.dll",
                "en-US",
                273792,
                "4B949E6E2EB1E8F8F1E858F61D19D1E6103FE69030F164A6CFAE8BF115B474AC",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-ffmpeg/obs-ffmpeg.c#L19-L19",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-ffmpeg/CMakeLists.txt#L12-L41"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-filters",
                "obs-filters.dll",
                "en-US",
                302464,
                "D8AF9A585AF048E4DA11D1C9E29F317991B97274B7E7E5FAFC618E6B7F13CCEC",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-filters/obs-filters.c#L4-L4",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-filters/CMakeLists.txt#L3-L42"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-nvenc",
                "obs-nvenc.dll",
                "en-US",
                76160,
                "6A491625F0317953FE64603C5CBED2EC4A098AF9761FA1235EF3276123B1EC68",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-nvenc/obs-nvenc.c#L6-L6",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-nvenc/CMakeLists.txt#L23-L43"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-outputs",
                "obs-outputs.dll",
                "en-US",
                912256,
                "A406E7CE51B6102141AEE4A72D64053B5D41AF156E5BD19E4092268565B0563F",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-outputs/obs-outputs.c#L9-L9",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-outputs/CMakeLists.txt#L20-L55"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-qsv11",
                "obs-qsv11.dll",
                "en-US",
                341888,
                "DE052AA6CB7E550F58B2A6569FA84F7B0C2C9AEFAC69B0CBA04EC4090EC837AC",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-qsv11/obs-qsv11-plugin-main.c#L61-L61",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-qsv11/CMakeLists.txt#L10-L28"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-text",
                "obs-text.dll",
                "en-US",
                53120,
                "06279FE54C99EE1110311486DA2C19B5BD9F303445C67CC490BF936A6C312587",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-text/gdiplus/obs-text.cpp#L886-L886",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-text/CMakeLists.txt#L3-L8"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-transitions",
                "obs-transitions.dll",
                "en-US",
                48000,
                "F578A5A23E050DE3D08F3BD6C9B5AE6834C5512A1CFA43489392531FB574CECB",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-transitions/obs-transitions.c#L4-L4",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-transitions/CMakeLists.txt#L3-L9"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-vst",
                "obs-vst.dll",
                "en-US",
                66432,
                "C1319003FCF49F6DB77CEAA52BDDE9F98E9F9FC4FD5160F7C6A843AF0FDB81C2",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-vst/obs-vst.cpp#L32-L32",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-vst/CMakeLists.txt#L10-L28"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-webrtc",
                "obs-webrtc.dll",
                "en-US",
                104832,
                "913B3C64F87E964F8549BE3924B167557235BE6BCD4DD64B85821019EC1350DA",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-webrtc/obs-webrtc.cpp#L7-L7",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-webrtc/CMakeLists.txt#L12-L17"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-websocket",
                "obs-websocket.dll",
                "en-US",
                1230208,
                "CBEA0442BB8CACC6D1C5017320A6A794A69B48C866969477A6DED9462E556DD3",
                "https://github.com/obsproject/obs-websocket/blob/1c9306b1e200704ebe192e06c893dfc06b097c43/src/obs-websocket.cpp#L33-L33",
                "https://github.com/obsproject/obs-websocket/blob/1c9306b1e200704ebe192e06c893dfc06b097c43/CMakeLists.txt#L31-L44"),
            new ObsReviewedModuleLocaleDefinition(
                "obs-x264",
                "obs-x264.dll",
                "en-US",
                36224,
                "79C3227582C5988981FD259BD3B010804DFC5E385E152B93B95CAE69C6F913BF",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-x264/obs-x264-plugin-main.c#L4-L4",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/obs-x264/CMakeLists.txt#L9-L12"),
            new ObsReviewedModuleLocaleDefinition(
                "rtmp-services",
                "rtmp-services.dll",
                "en-US",
                90496,
                "D0F1FA35F468D1423830AACEAA71C2F606671939BAD39428B1FFCE18E61A88D1",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/rtmp-services/rtmp-services-main.c#L14-L14",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/rtmp-services/CMakeLists.txt#L20-L29"),
            new ObsReviewedModuleLocaleDefinition(
                "text-freetype2",
                "text-freetype2.dll",
                "en-US",
                655232,
                "0A64D926E9B915793AC36755A45D892B78117636648EC6CB1B635C3804D6C81E",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/text-freetype2/text-freetype2.c#L30-L30",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/text-freetype2/CMakeLists.txt#L18-L32"),
            new ObsReviewedModuleLocaleDefinition(
                "vlc-video",
                "vlc-video.dll",
                "en-US",
                45952,
                "628AA9C66BA8490C4464A6943E676F80A6151B1A9A9376183F19A1735A8B3FD2",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/vlc-video/vlc-video-plugin.c#L9-L9",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/vlc-video/CMakeLists.txt#L30-L33"),
            new ObsReviewedModuleLocaleDefinition(
                "win-capture",
                "win-capture.dll",
                "en-US",
                141184,
                "0E1E0C3E191C33774F333ADDE5C0867C4469982711B82709DE7BE84CC24BAF90",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/win-capture/plugin-main.c#L19-L19",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/win-capture/CMakeLists.txt#L26-L79"),
            new ObsReviewedModuleLocaleDefinition(
                "win-dshow",
                "win-dshow.dll",
                "en-US",
                208768,
                "EF994FDF91AAF77338BF8D42A42553AE731183A9555F79A4570370B69D7BC9E2",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/win-dshow/dshow-plugin.cpp#L9-L9",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/win-dshow/CMakeLists.txt#L5-L26"),
            new ObsReviewedModuleLocaleDefinition(
                "win-wasapi",
                "win-wasapi.dll",
                "en-US",
                78208,
                "6B13E22ACDBD17683FC00847436D4E497E9C9538C9A223E48938AA7232419871",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/win-wasapi/plugin-main.cpp#L8-L8",
                "https://github.com/obsproject/obs-studio/blob/0b1229632063a13dfd26cf1cd9dd43431d8c68f6/plugins/win-wasapi/CMakeLists.txt#L3-L16"),
        ]);
}
