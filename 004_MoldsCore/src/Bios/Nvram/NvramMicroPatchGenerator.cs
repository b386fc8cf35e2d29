/*
 * Builds an MMTool patch text by moving the selection star in HII script blocks to the option
 * wanted for the chosen direction. Each definition is evaluated against the script, and the first
 * alias found in a block becomes that block's target. Edits are kept in a dictionary keyed by
 * block index, so several tweaks touching one block build on each other. The patch is the script
 * header followed by only the rewritten blocks, in index order.
 */
using System.CodeDom.Compiler;
using System.Text;
using System.Text.RegularExpressions;

namespace Molds.Core.Bios.Nvram;

public static partial class NvramMicroPatchGenerator
{
    /// <summary>
    /// Group 1 keeps the bracketed hex value, so replacing a match with "$1" drops only the star.
    /// </summary>
    [GeneratedRegex(@"\*(\s*\[[0-9A-Fa-f]+\])")]
    private static partial Regex Star();

    /// <summary>
    /// Build MMTool's Current confirmation patch for verified tweaks. The returned full text is the
    /// extracted header/comments plus only changed blocks. Nothing is written until MMTool applies it.
    /// </summary>
    public static NvramMicroPatch? Generate(
        AmiHiiScript script, IReadOnlyList<NvramTweakDefinition> definitions,
        NvramPatchDirection direction, string fileName)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var blocks = new SortedDictionary<int, string>();
        var tweakIds = new List<string>();
        foreach (var definition in definitions)
        {
            var evaluation = NvramTweakEvaluator.Evaluate(script, definition);
            if (evaluation.State == NvramTweakState.UnsupportedGreyedOut) continue;
            var options = direction == NvramPatchDirection.LowLatency
                ? definition.TargetOptionAliases
                : definition.DefaultOptionAliases;
            var changed = false;
            foreach (var block in evaluation.Blocks)
            {
                var selected = options.FirstOrDefault(
                    option => NvramTweakEvaluator.HasOption(block, option));
                // A block with no listed alias, or whose alias is already selected, is left out of
                // the patch.
                if (selected is null || NvramTweakEvaluator.IsSelected(block, selected)) continue;
                // Starts from an earlier tweak's rewrite of this block, if any, so that edit is
                // not lost.
                var text = blocks.TryGetValue(block.Index, out var patched) ? patched : block.Text;
                var optionsStart = NvramTweakEvaluator.OptionsStart(block with { Text = text });
                var head = text[..optionsStart];
                // Clears every star in the options part, then stars only the first entry whose
                // name is the alias followed by whitespace, line end or a comment, e.g. "[1]
                // Enabled" becomes "*[1] Enabled".
                var optionsPart = Star().Replace(text[optionsStart..], "$1");
                var pattern = @"(\[[0-9A-Fa-f]+\]\s*" + Regex.Escape(selected)
                    + @")(?=\s|$|//)";
                optionsPart = new Regex(pattern,
                        RegexOptions.IgnoreCase | RegexOptions.Multiline)
                    .Replace(optionsPart, "*$1", 1);
                blocks[block.Index] = head + optionsPart;
                changed = true;
            }
            if (changed) tweakIds.Add(definition.Id);
        }
        // Null means no block needed a change.
        if (blocks.Count == 0) return null;
        var patchText = new StringBuilder(script.Header);
        // Keeps the first block from joining the header's last line.
        if (patchText.Length > 0 && !script.Header.EndsWith('\n')) patchText.Append(script.NewLine);
        foreach (var block in blocks.Values)
        {
            patchText.Append(block);
            if (!block.EndsWith('\n')) patchText.Append(script.NewLine);
        }
        return new NvramMicroPatch(fileName, patchText.ToString(), tweakIds, blocks.Count);
    }

    public static string FileNameFor(string tweakId)
    {
        return "micro_patch_" + tweakId + ".txt";
    }
}
