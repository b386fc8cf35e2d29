using System.Text.RegularExpressions;

namespace Molds.Core.Bios.Nvram;

/// <summary>What a HII question currently offers and shows.</summary>
/// <param name="Definition">The catalog entry the evaluation was made for.</param>
/// <param name="State">How the setting presents itself.</param>
/// <param name="Blocks">The HII questions the setting was found in.</param>
/// <param name="CurrentOption">The currently selected option label(s), comma-joined when they differ, otherwise <c>null</c>.</param>
/// <param name="Detail">Single-line, sentence-style explanation (shown in reports).</param>
public sealed record NvramTweakEvaluation(
    NvramTweakDefinition Definition,
    NvramTweakState State,
    IReadOnlyList<AmiHiiBlock> Blocks,
    string? CurrentOption,
    string? Detail);

public static class NvramTweakEvaluator
{
    // "Options =" starts the selectable choices. Each choice is a "[hex]" value
    // followed by its label; the selected one is marked with a leading "*".
    private static readonly Regex OptionsLine = new(@"^Options\s*=", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    /// <summary>
    /// The lazy label match stops before trailing spaces and any "//" comment, so only the first
    /// starred option is reported.
    /// </summary>
    private static readonly Regex SelectedOption = new(@"\*\s*\[[0-9A-Fa-f]+\]\s*(?<option>[^\r\n]*?)\s*(?=//|$)", RegexOptions.Multiline);

    /// <summary>
    /// The option text is escaped and must end at whitespace, end of line or a comment, so "L1"
    /// does not also match "L1.1".
    /// </summary>
    private static Regex OptionPattern(string option, bool selected)
        => new((selected ? @"\*\s*" : string.Empty) + @"\[[0-9A-Fa-f]+\]\s*" + Regex.Escape(option) + @"(?=\s|$|//)",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

    internal static int OptionsStart(AmiHiiBlock block)
    {
        var match = OptionsLine.Match(block.Text);
        return match.Success ? match.Index : -1;
    }

    internal static string OptionsSection(AmiHiiBlock block)
    {
        var start = OptionsStart(block);
        // Options are searched only from the "Options =" line on, so matching labels in help text
        // above it are ignored.
        return start < 0 ? string.Empty : block.Text[start..];
    }

    internal static bool HasOption(AmiHiiBlock block, string option)
        => OptionPattern(option, selected: false).IsMatch(OptionsSection(block));

    internal static bool IsSelected(AmiHiiBlock block, string option)
        => OptionPattern(option, selected: true).IsMatch(OptionsSection(block));

    /// <summary>The selected option label of a question block, or null when unreadable.</summary>
    public static string? CurrentOption(AmiHiiBlock block)
    {
        var match = SelectedOption.Match(OptionsSection(block));
        return match.Success ? match.Groups["option"].Value.Trim() : null;
    }

    /// <summary>Evaluates a definition against a parsed script.</summary>
    public static NvramTweakEvaluation Evaluate(AmiHiiScript script, NvramTweakDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(definition);

        // Different aliases can resolve to the same block; deduplicating by index and sorting
        // keeps each block once in file order.
        var blocks = definition.SetupQuestionAliases
            .SelectMany(script.Find)
            .DistinctBy(block => block.Index)
            .OrderBy(block => block.Index)
            .ToArray();

        if (blocks.Length == 0)
        {
            return new NvramTweakEvaluation(definition, NvramTweakState.UnsupportedGreyedOut, Array.Empty<AmiHiiBlock>(),
                null, "This firmware does not expose the setting.");
        }

        // Only questions that offer a target option are evaluated further; others with the same
        // name are left out of the result.
        var targets = blocks.Where(block => definition.TargetOptionAliases.Any(option => HasOption(block, option))).ToArray();

        if (targets.Length == 0)
        {
            // The setting itself is there, but the low-latency option is not offered
            return new NvramTweakEvaluation(definition, NvramTweakState.UnsupportedGreyedOut, blocks,
                CurrentOption(blocks[0]), "The setting exists but does not offer the low-latency option.");
        }

        // The setting counts as active only when every offering question has a target option
        // selected; one unselected port makes it inactive.
        var active = targets.All(block => definition.TargetOptionAliases.Any(option => IsSelected(block, option)));
        // Differing selected labels across ports are joined, and duplicates are collapsed ignoring
        // case; unreadable ones are skipped.
        var currents = string.Join(", ", targets.Select(CurrentOption).Where(option => option is not null).Distinct(StringComparer.OrdinalIgnoreCase));
        var detail = targets.Length == 1
            ? "1 setup question found."
            : $"{targets.Length} setup questions found (for example one per PCIe port).";

        return new NvramTweakEvaluation(definition, active ? NvramTweakState.Enabled : NvramTweakState.Disabled,
            targets, currents.Length == 0 ? null : currents, detail);
    }
}
