/*
 * Loads a bundled JSON map of historical firmware setup-variable fields, checks it, and uses it to
 * classify how stored NVRAM bytes line up with a tweak's target options. The map is loaded lazily
 * on first access of Gu605Cx311. Load rejects it if its bytes hash differently from a fixed value,
 * or if any field falls outside its variable or option domain. Evaluate proceeds only when the map
 * is bundled and the board and firmware strings match it. It then reads each mapped field from the
 * caller's snapshots and returns Unmapped, Unreadable or a Stored state.
 */
using System.Text.Json;
namespace Molds.Core.Bios.Nvram;

public sealed record NvramReadOption(string Hex, string Label);
public sealed record NvramReadField(string TweakId,string Question,string Token,string VariableName,Guid VendorGuid,int VariableLength,int Offset,int Width,bool Callback,int ConditionCount,NvramReadOption[] Options);
public sealed record NvramReadMap(int SchemaVersion,string BoardProduct,string BiosVersion,string SourceSha256,string SourcePath,string Limitation,NvramReadField[] Fields);
public static class NvramHistoricalReadMap
{
    /// <summary>
    /// Lazy defers the load and caches its result; with the default thread-safety mode an exception
    /// thrown by Load is cached too, so every later access rethrows it.
    /// </summary>
    private static readonly Lazy<NvramReadMap> Map=new(Load);
    public static NvramReadMap Gu605Cx311=>Map.Value;
    private const string ResourceName="Molds.Core.Bios.Nvram.gu605cx311-read-map.json";
    /// <summary>
    /// Whether this build carries the reviewed map; without it no firmware identity has a map.
    /// Read once, as the build's resources do not change.
    /// </summary>
    public static bool IsBundled{get;}=typeof(NvramHistoricalReadMap).Assembly.GetManifestResourceInfo(ResourceName) is not null;
    private static NvramReadMap Load()
    {
        using var stream=typeof(NvramHistoricalReadMap).Assembly.GetManifestResourceStream(ResourceName) ?? throw new InvalidDataException("Missing historical read map.");
        using var memory=new MemoryStream();stream.CopyTo(memory);var bytes=memory.ToArray();
        // The hash covers the raw resource bytes before parsing, so any byte change, even in
        // whitespace, fails the load.
        if(NvramVariableSnapshot.Hash(bytes)!="4656F101210C084B5E736D4D76F87A7EFFBFD834DA5D1FE9A6E381031EC7039E") throw new InvalidDataException("The reviewed historical read-map resource changed.");
        var map=JsonSerializer.Deserialize<NvramReadMap>(bytes) ?? throw new InvalidDataException("Invalid historical read map.");
        // With VariableLength 8 and Width 4, the largest accepted Offset is 4, which keeps the
        // slice taken in Evaluate inside the variable. Each option's Hex must hold two hex digits
        // per byte of Width.
        if(map.SchemaVersion!=1||map.Fields.Any(f=>!NvramSetupVariables.All.Contains(new(f.VariableName,f.VendorGuid))||NvramTweakCatalog.Find(f.TweakId)==null||f.Offset<0||f.Width is not (1 or 2 or 4)||f.Offset>f.VariableLength-f.Width||f.Options.Length==0||f.Options.Any(o=>o.Hex.Length!=f.Width*2||!o.Hex.All(Uri.IsHexDigit)))) throw new InvalidDataException("Invalid read-only field identity or bounds.");
        return map;
    }
    public static NvramLiveEvaluation Evaluate(NvramTweakDefinition definition,string board,string firmware,IReadOnlyList<NvramVariableSnapshot> snapshots)
    {
        var map=IsBundled?Gu605Cx311:null;
        // Trimming and case-insensitive comparison let padded or differently cased board and
        // firmware strings still match.
        if(map is null||!string.Equals(board.Trim(),map.BoardProduct,StringComparison.OrdinalIgnoreCase)||!string.Equals(firmware.Trim(),map.BiosVersion,StringComparison.OrdinalIgnoreCase)) return new("Unmapped","Offset not matched on this board; no historical schema matches this firmware identity.",null);
        var fields=map.Fields.Where(f=>f.TweakId==definition.Id).ToArray();if(fields.Length==0) return new("Unmapped","No matching question in the preserved IFR schema; current board availability is not established.",null);
        List<string> labels=[];int target=0,known=0;
        // Fields that share variable, offset, width and token are read only once, so duplicates do
        // not inflate the counts.
        foreach(var field in fields.DistinctBy(f=>(f.VariableName,f.VendorGuid,f.Offset,f.Width,f.Token)))
        {
            // SingleOrDefault throws if the caller supplies two snapshots for the same variable.
            var snapshot=snapshots.SingleOrDefault(v=>v.Variable==new NvramVariableId(field.VariableName,field.VendorGuid));
            if(snapshot is not {IsComplete:true}) return new("Unreadable",field.VariableName+" was not read completely; no stored field state is inferred.",null);
            // The snapshot length must equal the mapped length exactly; merely covering the offset
            // is not enough.
            if(snapshot.Bytes.Length!=field.VariableLength) return new("Unmapped",field.VariableName+" length differs from the historical IFR schema; offset interpretation refused.",null);
            var hex=Convert.ToHexString(snapshot.Bytes.AsSpan(field.Offset,field.Width));
            // Matching is ordinal against the uppercase text that ToHexString produces.
            var option=field.Options.FirstOrDefault(o=>o.Hex==hex);if(option==null)return new("Unmapped","Stored scalar outside the historical option domain; no mutation is enabled.",hex);
            known++;labels.Add(option.Label);if(definition.TargetOptionAliases.Contains(option.Label,StringComparer.OrdinalIgnoreCase))target++;
        }
        // Labels Enabled and Disabled, with only Enabled as a target alias, give target 1 and
        // known 2, so the result is StoredMixed. Any field miss returns early, so known always
        // equals the number of distinct fields read.
        return new(target==known?"StoredTarget":target==0?"StoredOther":"StoredMixed","Live stored: "+string.Join(", ",labels.Distinct(StringComparer.OrdinalIgnoreCase))+$" · {known} historical IFR field(s). Conditions/callbacks and running-image binding not qualified; writes remain unavailable.",null);
    }
}
