/*
 * Turns a compiled NVIDIA profile plan into canonical .nip bytes in fixed stages, stopping at the
 * first that fails. First it validates the plan, then checks each setting against
 * NvidiaDrsSettingCatalog. Next it builds the document through NvidiaNipProfileParser and writes
 * it with XmlWriter, then checks the byte contract. Last it decodes and parses the text back.
 * Failures return a Failure result carrying a serialization status and a message. Success returns
 * the plan, the bytes and their SHA-256 hex.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Serialize maps each failing stage to one of these. CanonicalVerificationFailed covers both a
/// parsed mismatch and a decode or parse exception.
/// </summary>
internal enum NvidiaNipProfileSerializationStatus
{
    Serialized,
    InvalidCompiledPlan,
    CatalogMismatch,
    CanonicalGenerationFailed,
    CanonicalByteContractMismatch,
    CanonicalVerificationFailed
}

/// <summary>
/// Serialize returns none of these. Its round-trip failures use the serialization status
/// CanonicalVerificationFailed.
/// </summary>
internal enum NvidiaNipProfileVerificationStatus
{
    Verified,
    InvalidCompiledPlan,
    CatalogMismatch,
    EmptyCandidate,
    InvalidUtf8,
    CanonicalGenerationFailed,
    CanonicalByteContractMismatch,
    NipSha256Mismatch,
    CanonicalBytesMismatch,
    SnapshotValidationFailed,
    PackagedProfileValidationFailed,
    RoundTripMismatch
}

/// <summary>
/// Serialize parses back under Snapshot and PackagedProfile only; LiveExport is not among them.
/// </summary>
internal enum NvidiaNipProfileValidationMode
{
    PackagedProfile,
    LiveExport,
    Snapshot
}

/// <summary>
/// Serializes a compiled Base Profile plan into its canonical .nip bytes: the strict snapshot
/// document with each setting's known name, written as UTF-8 without a byte order mark, without
/// indentation or line breaks, and proven by parsing the bytes back in both authoritative modes.
/// </summary>
internal static class NvidiaNipProfileSerializer
{
    /// <summary>
    /// Serves as the writer's encoding, so no UTF-8 preamble is emitted. In verification its
    /// throwOnInvalidBytes setting makes GetString raise DecoderFallbackException instead of
    /// substituting characters, and that exception maps to a failure status.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// A null plan throws ArgumentNullException. The later stages report through Failure results.
    /// </summary>
    public static NvidiaNipProfileSerializationResult Serialize(NvidiaProfileCompiledPlan compiledPlan)
    {
        ArgumentNullException.ThrowIfNull(compiledPlan);
        // Rejects zero settings, any non-DWORD setting, or a distinct id count that differs from
        // SettingCount. For example, ids 1, 2, 2 with SettingCount 3 give a distinct count of 2,
        // so the plan fails.
        if (compiledPlan.SettingCount == 0 ||
            compiledPlan.Settings.Any(static setting => setting.ValueType != NvidiaDrsSettingValueType.Dword) ||
            compiledPlan.Settings.Select(static setting => setting.SettingId).Distinct().Count() != compiledPlan.SettingCount)
        {
            return NvidiaNipProfileSerializationResult.Failure(
                NvidiaNipProfileSerializationStatus.InvalidCompiledPlan,
                "The compiled NVIDIA plan has no unique typed DWORD settings.");
        }

        // Each setting needs a catalog entry with an ordinally equal known name and the same value
        // type. One mismatch fails the whole plan.
        if (compiledPlan.Settings.Any(static setting =>
                !NvidiaDrsSettingCatalog.TryGet(setting.SettingId, out var entry) ||
                !setting.KnownName.Equals(entry.KnownName, StringComparison.Ordinal) ||
                entry.ValueType != setting.ValueType))
        {
            return NvidiaNipProfileSerializationResult.Failure(
                NvidiaNipProfileSerializationStatus.CatalogMismatch,
                "The compiled NVIDIA plan no longer matches the typed setting catalog.");
        }

        // Formats each DWORD with invariant culture, so 1000 becomes "1000" with no group
        // separator under any current culture. These strings are the values the round-trip
        // compares against.
        var settings = compiledPlan.Settings.ToDictionary(
            static setting => setting.SettingId,
            static setting => new NvidiaNipProfileSetting(
                setting.SettingId,
                setting.ValueType,
                setting.DwordValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                setting.KnownName));
        byte[] bytes;
        try
        {
            var document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(settings);
            using var buffer = new MemoryStream();
            // Indent = false keeps the output free of line breaks, and OmitXmlDeclaration = false
            // puts the XML declaration first.
            using (var writer = System.Xml.XmlWriter.Create(buffer, new System.Xml.XmlWriterSettings
            {
                Encoding = StrictUtf8,
                Indent = false,
                OmitXmlDeclaration = false,
            }))
            {
                document.Save(writer);
            }

            // Read after the writer's using block has disposed it, so everything the writer
            // flushed is in the buffer.
            bytes = buffer.ToArray();
        }
        catch (Exception exception) when (exception is System.Xml.XmlException or InvalidOperationException or ArgumentException)
        {
            // Only XmlException, InvalidOperationException and ArgumentException map here. Other
            // exception types pass through.
            return NvidiaNipProfileSerializationResult.Failure(
                NvidiaNipProfileSerializationStatus.CanonicalGenerationFailed,
                "The canonical NVIDIA .nip document could not be generated.");
        }

        // The byte contract: no byte order mark and no line breaks.
        if (bytes.Length == 0 || bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ||
            bytes.Contains((byte)'\r') || bytes.Contains((byte)'\n'))
        {
            // Empty output also fails here, as does a single CR or LF byte anywhere in the output.
            return NvidiaNipProfileSerializationResult.Failure(
                NvidiaNipProfileSerializationStatus.CanonicalByteContractMismatch,
                "The canonical NVIDIA .nip bytes break the UTF-8 single-line byte contract.");
        }

        // A separate try, so decode and parse failures report a verification status rather than a
        // generation status.
        try
        {
            // Malformed UTF-8 throws here and is caught below.
            var text = StrictUtf8.GetString(bytes);
            // Both modes must reproduce the settings, so passing Snapshot alone is not enough.
            foreach (var mode in new[] { NvidiaNipProfileValidationMode.Snapshot, NvidiaNipProfileValidationMode.PackagedProfile })
            {
                // Each mode gets a fresh XDocument parsed from the same decoded string, with
                // whitespace preserved.
                var parsed = NvidiaNipProfileParser.ParseBaseProfile(
                    System.Xml.Linq.XDocument.Parse(text, System.Xml.Linq.LoadOptions.PreserveWhitespace),
                    mode);
                // Needs an equal count and, for every original id, a parsed entry with the same
                // value type and an ordinally equal value string. A parsed "1000" matches "1000",
                // while "01000" would not.
                if (parsed.Settings.Count != settings.Count ||
                    settings.Any(pair => !parsed.Settings.TryGetValue(pair.Key, out var read) ||
                        read.ValueType != pair.Value.ValueType ||
                        !read.Value.Equals(pair.Value.Value, StringComparison.Ordinal)))
                {
                    return NvidiaNipProfileSerializationResult.Failure(
                        NvidiaNipProfileSerializationStatus.CanonicalVerificationFailed,
                        "The canonical NVIDIA .nip bytes did not parse back to the compiled plan.");
                }
            }
        }
        catch (Exception exception) when (exception is System.Xml.XmlException or InvalidDataException or System.Text.DecoderFallbackException)
        {
            // XmlException, InvalidDataException and DecoderFallbackException raised during
            // decoding or either parse end here.
            return NvidiaNipProfileSerializationResult.Failure(
                NvidiaNipProfileSerializationStatus.CanonicalVerificationFailed,
                "The canonical NVIDIA .nip bytes failed strict validation.");
        }

        // The hash covers exactly the returned bytes. Convert.ToHexString gives uppercase hex, 64
        // characters for a SHA-256 digest.
        return NvidiaNipProfileSerializationResult.Success(
            compiledPlan,
            bytes,
            Convert.ToHexString(SHA256.HashData(bytes)));
    }
}
