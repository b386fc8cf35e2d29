/*
 * Reads two yes/no join flags from process output with pipe-framed section headers followed by
 * "Name : value" lines. Parse turns any failure into (false, false), while ParseComplete returns
 * null, so callers can tell "unknown" apart from "not joined".
 */
using System.Text.RegularExpressions;

namespace Molds.Platform.Windows.Apps;

internal static class ApplicationPolicyJoinStateParser
{
    internal static (bool IsDomainJoined, bool IsAzureAdJoined) Parse(int exitCode, string? standardOutput) =>
        ParseComplete(exitCode, standardOutput) ?? (false, false);

    internal static (bool IsDomainJoined, bool IsAzureAdJoined)? ParseComplete(
        int exitCode,
        string? standardOutput)
    {
        if (exitCode != 0 || string.IsNullOrWhiteSpace(standardOutput))
        {
            return null;
        }

        // Header lines look like "| Device State |", with optional spaces or tabs and a trailing
        // carriage return.
        var matches = Regex.Matches(
            standardOutput,
            @"(?im)^[\t ]*\|[\t ]*(?<name>[^|\r\n]+?)[\t ]*\|[\t ]*\r?$",
            RegexOptions.CultureInvariant);
        var deviceStates = matches
            .Cast<Match>()
            .Where(match => string.Equals(
                match.Groups["name"].Value.Trim(),
                "Device State",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Zero or several Device State headers make the section ambiguous, so the result is
        // unknown.
        if (deviceStates.Length != 1)
        {
            return null;
        }

        var section = deviceStates[0];
        var start = section.Index + section.Length;
        // The body runs up to the next header, or to the end of the output if none follows.
        var end = matches.Cast<Match>()
            .FirstOrDefault(match => match.Index >= start)?.Index
            ?? standardOutput.Length;
        var body = standardOutput[start..end];

        var isDomainJoined = ReadFlag(body, "DomainJoined");
        var isAzureAdJoined = ReadFlag(body, "AzureAdJoined");
        if (isDomainJoined is null || isAzureAdJoined is null)
        {
            return null;
        }

        return (isDomainJoined.Value, isAzureAdJoined.Value);
    }

    private static bool? ReadFlag(string body, string name)
    {
        var matches = Regex.Matches(
            body,
            @"(?im)^[\t ]*" + Regex.Escape(name) + @"[\t ]*:[\t ]*(?<value>[^\r\n]*)\r?$",
            RegexOptions.CultureInvariant);
        // A missing or repeated key gives null, and so does any value other than YES or NO in any
        // letter case.
        if (matches.Count != 1)
        {
            return null;
        }

        return matches[0].Groups["value"].Value.Trim().ToUpperInvariant() switch
        {
            "YES" => true,
            "NO" => false,
            _ => null
        };
    }
}
