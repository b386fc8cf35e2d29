/*
 * Plans edits to a semicolon-delimited string of name=value tokens, centred on the
 * SwapEffectUpgradeEnable token. CreatePlan parses the string and refuses any value other than a
 * single 0 or 1, and also refuses a duplicated token; otherwise it flips 0 to 1 in place or
 * appends the token. CreateWindowsDefaultPlan runs CreatePlan only as a validity check and then
 * removes the token. Each plan says whether it may be applied, whether the value already complies,
 * and what the desired string is.
 */
namespace Molds.Core.Gaming;

public sealed record WindowedGameOptimizationsValuePlan(
    bool CanApply,
    bool IsCompliant,
    string? DesiredValue,
    string Explanation);

public static class WindowedGameOptimizationsValuePolicy
{
    public const string TokenName = "SwapEffectUpgradeEnable";

    public static WindowedGameOptimizationsValuePlan CreatePlan(string currentValue)
    {
        ArgumentNullException.ThrowIfNull(currentValue);
        var matches = new List<(int DigitIndex, char Value)>();
        var start = 0;
        // Using <= visits the empty segment after a trailing ';' or in an empty string; the loop
        // ends through the break once no delimiter is left.
        while (start <= currentValue.Length)
        {
            var delimiter = currentValue.IndexOf(';', start);
            var end = delimiter >= 0 ? delimiter : currentValue.Length;
            var segment = currentValue.AsSpan(start, end - start);
            var separator = segment.IndexOf('=');
            if (separator >= 0 && segment[..separator].Trim().Equals(TokenName.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                var rawValue = segment[(separator + 1)..];
                // Counts leading spaces so the recorded index lands on the digit itself. For
                // "SwapEffectUpgradeEnable= 0" the separator is at 23 and one space is skipped, so
                // the digit index is 25.
                var leading = rawValue.Length - rawValue.TrimStart().Length;
                var value = rawValue.Trim();
                // One bad value rejects the whole string at once, even when every other token is
                // well formed.
                if (value.Length != 1 || (value[0] != '0' && value[0] != '1'))
                {
                    return new WindowedGameOptimizationsValuePlan(
                        false,
                        false,
                        null,
                        "The SwapEffectUpgradeEnable token contains an unsupported value. No Registry value may be overwritten safely.");
                }

                matches.Add((start + separator + 1 + leading, value[0]));
            }

            if (delimiter < 0)
            {
                break;
            }

            start = delimiter + 1;
        }

        // A duplicated token is rejected even when both copies hold the same digit.
        if (matches.Count > 1)
        {
            return new WindowedGameOptimizationsValuePlan(
                false,
                false,
                null,
                "The SwapEffectUpgradeEnable token is duplicated. No ambiguous Registry value will be changed.");
        }

        if (matches.Count == 1)
        {
            var match = matches[0];
            if (match.Value == '1')
            {
                return new WindowedGameOptimizationsValuePlan(
                    true,
                    true,
                    currentValue,
                    "The windowed-game optimization preference token is already set to on.");
            }

            // Only the single digit changes. For example, "A=1;SwapEffectUpgradeEnable=0;" becomes
            // "A=1;SwapEffectUpgradeEnable=1;".
            var desired = currentValue[..match.DigitIndex] + '1' + currentValue[(match.DigitIndex + 1)..];
            return new WindowedGameOptimizationsValuePlan(
                true,
                false,
                desired,
                "Only the existing optimizations-for-windowed-games token will be enabled; every sibling token and delimiter is preserved exactly.");
        }

        // A separator is added only before a non-empty value that lacks a trailing ';'. So "A=1"
        // becomes "A=1;SwapEffectUpgradeEnable=1;", and "" becomes "SwapEffectUpgradeEnable=1;".
        var suffix = currentValue.Length == 0 || currentValue.EndsWith(';') ? string.Empty : ";";
        var desiredValue = currentValue + suffix + TokenName + "=1;";
        return new WindowedGameOptimizationsValuePlan(
            true,
            false,
            desiredValue,
            "The optimizations-for-windowed-games token will be appended without replacing any existing DirectX preference token.");
    }

    public static WindowedGameOptimizationsValuePlan CreateWindowsDefaultPlan(string currentValue)
    {
        ArgumentNullException.ThrowIfNull(currentValue);
        // Having passed CreatePlan, the string holds at most one matching token, so the filter
        // below removes no more than one segment.
        var plan = CreatePlan(currentValue);
        if (!plan.CanApply)
        {
            return plan;
        }

        var segments = currentValue.Split(';');
        var remaining = segments.Where(segment =>
        {
            var separator = segment.IndexOf('=');
            return separator < 0 || !segment[..separator].Trim().Equals(TokenName, StringComparison.OrdinalIgnoreCase);
        }).ToArray();
        // If no segment was dropped, the token is absent, which already matches the default.
        if (remaining.Length == segments.Length)
        {
            return new WindowedGameOptimizationsValuePlan(
                true,
                true,
                currentValue,
                "The windowed-game optimization token is not set, the Windows default.");
        }

        // Join keeps empty segments, so a trailing ';' survives: "SwapEffectUpgradeEnable=1;X=2;"
        // becomes "X=2;". A result of just ";" (from ";SwapEffectUpgradeEnable=1;") or "" is
        // returned as an empty string.
        var desired = string.Join(';', remaining);
        return new WindowedGameOptimizationsValuePlan(
            true,
            false,
            desired.Length == 0 || desired == ";" ? string.Empty : desired,
            "Only the windowed-game optimization token will be removed; every other DirectX preference token is kept.");
    }
}
