/*
 * Loads embedded JSON of firmware setup question fields, checks its hash and identity, groups the
 * fields by tweak id into recipe definitions and validates each field before exposing the list.
 * Loading runs on first access to All or Find, and any failed check throws InvalidDataException
 * there. A recipe's target value comes from matching its tweak's alias labels against a field's
 * options. Its off value comes from the field default or from an enabled/disabled option pair.
 */
using System.Text.Json;

namespace Molds.Core.Bios.Nvram;

/// <summary>A firmware setup question field that belongs to a recipe.</summary>
public sealed record NvramRecipeField(string TweakId, string Question, string Token, string VariableName,
	Guid VendorGuid, int VariableLength, int Offset, int Width, bool Callback, int ConditionCount,
	NvramReadOption[] Options, string? DefaultHex, int IfrOffset)
{
	public NvramVariableId Variable => new(VariableName, VendorGuid);
}

/// <summary>A single reviewed NVRAM tweak accepted by the current firmware.</summary>
public sealed record NvramRecipeDefinition(NvramTweakDefinition Definition,
	IReadOnlyList<NvramRecipeField> Fields, string EvidenceSha256)
{
	public string Id => "bios.nvram." + Definition.Id;
	public bool HasCompleteDefault => Fields.All(f => f.DefaultHex is not null);

	/// <summary>
	/// Returns the field's default when it differs from the target. Otherwise it needs exactly two
	/// distinct option values, one labelled enabled and one disabled, and returns the non-target
	/// one, else null. E.g. options 00 Disabled and 01 Enabled, with target 01 and default 01, give
	/// 00.
	/// </summary>
	public string? DocumentedOff(NvramRecipeField field)
	{
		string target = Target(field);
		if (field.DefaultHex is { } defaultHex && defaultHex != target)
			return defaultHex;
		var options = field.Options.DistinctBy(o => o.Hex).ToArray();
		if (options.Length != 2 || !options.Any(o => IsEnabled(o.Label)) ||
			!options.Any(o => IsDisabled(o.Label)))
			return null;
		return options.Single(o => o.Hex != target).Hex;
	}
	public bool HasDocumentedOff => Fields.All(f => DocumentedOff(f) is not null);

	/// <summary>
	/// Aliases are tried in order, so the first alias matching a label case-insensitively wins even
	/// if later aliases match too. The method throws when no alias matches.
	/// </summary>
	public string Target(NvramRecipeField field) =>
		Definition.TargetOptionAliases.Select(label => field.Options.FirstOrDefault(
			o => string.Equals(o.Label, label, StringComparison.OrdinalIgnoreCase)))
			.FirstOrDefault(o => o is not null)?.Hex ??
		throw new InvalidDataException("The exact question lacks the recipe's target option.");

	internal static bool IsEnabled(string label) => label.Equals("Enabled", StringComparison.OrdinalIgnoreCase) ||
		label.Equals("Enable", StringComparison.OrdinalIgnoreCase);
	internal static bool IsDisabled(string label) => label.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ||
		label.Equals("Disable", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Immutable individually reviewed firmware recipes.</summary>
public static class NvramRecipeDefinitions
{
	/// <summary>
	/// Lazy with its default thread-safety runs Load once and caches any exception, rethrowing it
	/// on every later access.
	/// </summary>
	private static readonly Lazy<IReadOnlyList<NvramRecipeDefinition>> Recipes = new(Load);
	public static IReadOnlyList<NvramRecipeDefinition> All => Recipes.Value;
	/// <summary>
	/// Returns null when no recipe has the id, and throws if two recipes share one.
	/// </summary>
	public static NvramRecipeDefinition? Find(string id) =>
		All.SingleOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));

	private const string ResourceName = "Molds.Core.Bios.Nvram.gu605cx311-recipes.json";

	/// <summary>
	/// Whether this build carries the reviewed recipes; without them no setting has a recipe.
	/// Read once, as the build's resources do not change.
	/// </summary>
	public static bool IsBundled { get; } =
		typeof(NvramRecipeDefinitions).Assembly.GetManifestResourceInfo(ResourceName) is not null;

	private static IReadOnlyList<NvramRecipeDefinition> Load()
	{
		Document document;
		using (var evidence = typeof(NvramRecipeDefinitions).Assembly.GetManifestResourceStream(ResourceName) ??
			throw new InvalidDataException("Missing experimental firmware recipes."))
		using (var memory = new MemoryStream())
		{
			evidence.CopyTo(memory);
			var bytes = memory.ToArray();
			// The raw bytes are hashed before parsing, so any change to the resource stops
			// loading.
			if (NvramVariableSnapshot.Hash(bytes) !=
				"89441D8A306B52F1E53D638DE2073552A53C6C7AC6275F6C90913F901247187F")
				throw new InvalidDataException("Firmware recipe evidence changed.");
			document = JsonSerializer.Deserialize<Document>(bytes) ??
				throw new InvalidDataException("Invalid firmware recipes.");
			if (document.SchemaVersion != 1 || document.BoardProduct != "GU605CX" ||
				document.BiosVersion != "GU605CX.311")
				throw new InvalidDataException("Wrong firmware recipe identity.");
		}
		// Fields with the same TweakId (ordinal) form one recipe tagged with the document's source
		// hash. A tweak id unknown to the catalog throws.
		var recipes = document.Fields.GroupBy(f => f.TweakId, StringComparer.Ordinal).Select(group =>
			new NvramRecipeDefinition(NvramTweakCatalog.Find(group.Key) ??
				throw new InvalidDataException("Unknown recipe."), Array.AsReadOnly(group.ToArray()),
				document.SourceSha256)).ToArray();
		if (recipes.Length != 28)
			throw new InvalidDataException("The reviewed cohort changed.");
		foreach (var recipe in recipes)
		{
			foreach (var field in recipe.Fields)
			{
				// Offset must not exceed VariableLength minus Width: with length 8 and width 4,
				// offsets 0 to 4 pass. Each option needs two hex digits per byte, and a default
				// must equal some option's hex.
				if (!NvramSetupVariables.All.Contains(field.Variable) || field.Width is not (1 or 2 or 4) ||
					field.Offset < 0 || field.VariableLength is < 1 or > 1048576 ||
					field.Offset > field.VariableLength - field.Width || field.Options.Length < 1 ||
					field.Options.Any(o => o.Hex.Length != field.Width * 2 ||
						!o.Hex.All(Uri.IsHexDigit)) ||
					field.DefaultHex is {} defaultHex && field.Options.All(o => o.Hex != defaultHex))
					throw new InvalidDataException("Invalid question bounds or option domain.");
				// Resolving the target here makes a missing alias fail at load instead of at first
				// use.
				_ = recipe.Target(field);
			}
			// Fields at the same variable, offset and width share one location, so they must agree
			// on target and default.
			var locations = recipe.Fields.GroupBy(f => (f.Variable, f.Offset, f.Width));
			foreach (var location in locations)
				if (location.Select(recipe.Target).Distinct().Count() != 1 ||
					location.Select(f => f.DefaultHex).Distinct().Count() != 1)
					throw new InvalidDataException("Conflicting aliases of a firmware field.");
		}
		return Array.AsReadOnly(recipes);
	}

	private sealed record Document(int SchemaVersion, string BoardProduct, string BiosVersion,
		string SourceSha256, NvramRecipeField[] Fields);
}
