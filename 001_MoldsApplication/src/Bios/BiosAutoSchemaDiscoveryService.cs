/*
 * Picks a schema reference for a firmware identity by trying, in order, the cache, an exactly
 * matching bundled read map, then the optional export source; if none gives one, it reports that a
 * schema is required. The identity is normalized first, and every later comparison uses that
 * normalized form. Cache read failures and bad cache data do not throw; they add text to a note
 * that goes into each result. References acquired fresh are saved through SaveAsync, so a failed
 * save still leaves the schema usable. RememberImportedReferenceAsync builds entries with the same
 * Reference and WithQuestionSource helpers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Bios.Nvram;

namespace Molds.Application.Bios;

public sealed class BiosAutoSchemaDiscoveryService
{ private readonly IBiosSchemaCacheStore _cache;
    private readonly IBiosQualifiedSchemaExportSource? _exportSource;
    /// <summary>
    /// A null export source means DiscoverAsync skips the export step and goes straight to the
    /// RequiresSchema result.
    /// </summary>
    public BiosAutoSchemaDiscoveryService(IBiosSchemaCacheStore cache, IBiosQualifiedSchemaExportSource? exportSource = null) { _cache = cache; _exportSource = exportSource; }
    /// <summary>
    /// Returns the single bundled map only when the manufacturer and vendor contain fixed
    /// substrings (case ignored) and the product and version equal the map's own values; any other
    /// identity gets null.
    /// </summary>
    private static NvramReadMap? Bundled(BiosFirmwareIdentity identity)
    { var bundled = NvramHistoricalReadMap.Gu605Cx311; return identity.BoardManufacturer.Contains("ASUSTEK", StringComparison.OrdinalIgnoreCase) && identity.BiosVendor.Contains("MEGATRENDS", StringComparison.OrdinalIgnoreCase) && identity.BoardProduct.Equals(bundled.BoardProduct, StringComparison.OrdinalIgnoreCase) && identity.BiosVersion.Equals(bundled.BiosVersion, StringComparison.OrdinalIgnoreCase) ? bundled : null; }
    public async Task<BiosSchemaDiscoveryResult> DiscoverAsync(BiosFirmwareIdentity identity, CancellationToken cancellationToken)
    { identity = BiosFirmwareFingerprint.Normalize(identity); var total = System.Diagnostics.Stopwatch.StartNew(); var lookup = System.Diagnostics.Stopwatch.StartNew(); string note = "";
      // A cached entry whose normalized identity differs from the request is thrown as invalid
      // data, so the catch below discards it like a corrupt file.
      BiosSchemaCacheEntry? entry = null; try { entry = await _cache.LoadAsync(identity, cancellationToken).ConfigureAwait(false); if (entry is not null) { BiosSchemaReferences.Validate(entry); if (BiosFirmwareFingerprint.Normalize(entry.Identity) != identity) throw new System.IO.InvalidDataException("Cached identity differs."); } }
      catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { entry = null; note = "Cache unavailable or invalid; live state and write admission were not taken from it. "; }
      lookup.Stop(); var bundled = Bundled(identity);
      // The entry is reused if it has no bundled hash, or if its hash equals the current bundled
      // map's hash. The map is returned only when the entry has a hash. If the entry holds a hash
      // but this identity no longer matches a bundled map, the note is extended and the later
      // sources are tried.
      if (entry is not null) { BiosSchemaReferences.Validate(entry); if (entry.BundledSourceSha256 is null || (bundled is not null && entry.BundledSourceSha256 == bundled.SourceSha256)) return new(entry, entry.BundledSourceSha256 is null ? null : bundled, "Cache", "Schema reference reused; fresh variable reads remain authoritative. Cached script options are not offsets or original values.", lookup.Elapsed.TotalMilliseconds, total.Elapsed.TotalMilliseconds); note += "Cached bundled reference is not trusted for this firmware. "; }
      if (bundled is not null) { entry = new(1, identity, bundled.SourceSha256, Array.Empty<BiosSchemaQuestionReference>(), "Bundled", DateTimeOffset.UtcNow, null); note += await SaveAsync(entry, cancellationToken).ConfigureAwait(false); return new(entry, bundled, "Bundled", note + "Pinned bundled read map selected automatically; native writes are not qualified.", lookup.Elapsed.TotalMilliseconds, total.Elapsed.TotalMilliseconds); }
      // The linked token fires after 15 seconds or on caller cancellation. WaitAsync stops the
      // wait even if the source ignores the token, and the resulting cancellation is not caught. A
      // null export falls through to RequiresSchema.
      if (_exportSource is not null)
      { using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); deadline.CancelAfter(TimeSpan.FromSeconds(15)); var exported = await _exportSource.ExportReadOnlyAsync(identity, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false); if (exported is not null) { entry = WithQuestionSource(Reference(identity, exported, "QualifiedExportReference"), exported); note += await SaveAsync(entry, cancellationToken).ConfigureAwait(false); return new(entry, null, "QualifiedExportReference", note + "Question/options reference acquired; an exact binary field map and native write qualification remain separate.", lookup.Elapsed.TotalMilliseconds, total.Elapsed.TotalMilliseconds); } }
      return new(null, null, "RequiresSchema", note + "No exact bundled map or qualified OEM extraction transport is available; firmware access refusals are not bypassed.", lookup.Elapsed.TotalMilliseconds, total.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// The bundled hash is stamped whenever the identity matches the bundled map, so a later
    /// DiscoverAsync returns this entry together with that map. Save errors propagate here, unlike
    /// in SaveAsync.
    /// </summary>
    public async Task RememberImportedReferenceAsync(BiosFirmwareIdentity identity, byte[] bytes, CancellationToken cancellationToken, bool preserveQuestionSource = false)
    { identity = BiosFirmwareFingerprint.Normalize(identity); var reference = Reference(identity, bytes, "ManualReference"); var bundled = Bundled(identity); if (preserveQuestionSource) reference = WithQuestionSource(reference, bytes); if (bundled is not null) reference = reference with { BundledSourceSha256 = bundled.SourceSha256 }; await _cache.SaveAsync(reference, cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Keeps only script blocks whose question name matches a catalog tweak alias, with case
    /// ignored. If none match, the entry is returned unchanged. A newline is added after the header
    /// only when the header lacks one.
    /// </summary>
    private static BiosSchemaCacheEntry WithQuestionSource(BiosSchemaCacheEntry entry, byte[] bytes)
    { var script = AmiHiiScriptParser.Parse(bytes); ScewinQuestionPolicy.HeaderCrc(script); var blocks = script.Blocks.Where(b => NvramTweakCatalog.All.Any(d => d.SetupQuestionAliases.Contains(b.QuestionName, StringComparer.OrdinalIgnoreCase))).ToArray(); if (blocks.Length == 0) return entry; var encoded = script.Encode(script.Header + (script.Header.EndsWith('\n') ? "" : script.NewLine) + string.Concat(blocks.Select(b => b.Text))); return entry with { QuestionSource = Convert.ToBase64String(encoded) }; }
    /// <summary>
    /// Accepts 1 to MaximumScriptBytes bytes inclusive, so an empty script throws before parsing.
    /// </summary>
    private static BiosSchemaCacheEntry Reference(BiosFirmwareIdentity identity, byte[] bytes, string provenance)
    { if (bytes.Length is < 1 or > BiosSchemaReferences.MaximumScriptBytes) throw new System.IO.InvalidDataException("Script exceeds the bounded reference input."); var entry = new BiosSchemaCacheEntry(1, identity, null, BiosSchemaReferences.FromScript(AmiHiiScriptParser.Parse(bytes)), provenance, DateTimeOffset.UtcNow, null); BiosSchemaReferences.Validate(entry); return entry; }
    /// <summary>
    /// JSON errors are not caught here, although the cache load does catch them.
    /// </summary>
    private async Task<string> SaveAsync(BiosSchemaCacheEntry entry, CancellationToken cancellationToken) { try { await _cache.SaveAsync(entry, cancellationToken).ConfigureAwait(false); return ""; } catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException) { return "Schema is usable for this session but could not be cached. "; } }
}
