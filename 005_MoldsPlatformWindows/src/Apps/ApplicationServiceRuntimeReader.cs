/*
 * Reads a Windows service's runtime state as an integer through an injected native reader. If that
 * reader throws one of the listed platform or access errors, it uses an injected command reader
 * instead and parses its exit code and text. Both routes reject a missing service rather than
 * treating it as stopped, and both reject states outside ServiceStopped to 7. ReadStableRunning
 * and WaitForState build on ReadState, and WaitForState pauses through the injected delay.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Apps;

[ExcludeFromCodeCoverage(Justification = "OS service enumeration adapter with fixed SERVICE_STATUS_PROCESS state mapping.")]
internal sealed class ApplicationServiceRuntimeReader
{
    /// <summary>
    /// Returns null for an absent service, and ReadState turns that null into the missing-service
    /// error.
    /// </summary>
    private readonly Func<string, int?> nativeStateReader;
    private readonly Func<string, (int ExitCode, string Output)> fallbackReader;
    private readonly Action<TimeSpan> delayAction;
    public ApplicationServiceRuntimeReader(
        Func<string, int?> readNative,
        Func<string, (int, string)> readFallback,
        Action<TimeSpan> delay)
    {
        nativeStateReader = readNative;
        fallbackReader = readFallback;
        delayAction = delay;
    }
    public int ReadState(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        int? state;
        // Only the listed exception types divert to the fallback; any other exception reaches the
        // caller, as does anything the fallback itself throws.
        try { state = nativeStateReader(serviceName); }
        catch (Exception exception) when (exception is Win32Exception or IOException or
            UnauthorizedAccessException or SecurityException or NotSupportedException or
            DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        { return ReadFallbackState(serviceName); }
        if (state is not { } value) { throw MissingService(serviceName); }
        return RequireKnownState(serviceName, value);
    }
    /// <summary>
    /// Any state other than ServiceStopped or ServiceRunning throws instead of being rounded to a
    /// bool.
    /// </summary>
    public bool ReadStableRunning(string serviceName)
        => ReadState(serviceName) switch
        {
            WindowsNativeApi.ServiceStopped => false,
            WindowsNativeApi.ServiceRunning => true,
            _ => throw new InvalidOperationException(
                $"Service '{serviceName}' is not in a stable Running or Stopped state.")
        };
    public bool WaitForState(string serviceName, bool shouldBeRunning)
    {
        var expected = shouldBeRunning
            ? WindowsNativeApi.ServiceRunning
            : WindowsNativeApi.ServiceStopped;
        // Up to 20 reads with a 250 ms pause after each miss, then one final read: 21 reads and
        // 5000 ms of delay at most. Any read that throws ends the wait.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (ReadState(serviceName) == expected) { return true; }
            delayAction(TimeSpan.FromMilliseconds(250));
        }
        return ReadState(serviceName) == expected;
    }
    private int ReadFallbackState(string serviceName)
        => ParseFallbackState(serviceName, fallbackReader(serviceName));
    internal static int ParseFallbackState(
        string serviceName, (int ExitCode, string Output) result)
    {
        // Exit code 1060 gets the same missing-service error as a null native result; any other
        // non-zero code is a generic failure naming the code.
        if (result.ExitCode == 1060) { throw MissingService(serviceName); }
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Service '{serviceName}' runtime could not be read (exit {result.ExitCode}).");
        }

        // Accept English and Portuguese `sc.exe queryex` labels.
        var outputRecordCount = Regex.Matches(result.Item2,
            @"^[ \t]*(?:SERVICE_NAME|NOME_DO_SERVIÇO|NOME_DO_SERVICO)[ \t]*:",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline).Count;
        // Records are counted by label alone, while full matches need a non-empty value. A label
        // line without a value still counts as a record, and a second record makes a count exceed
        // one, so the output is rejected.
        var nameMatches = Regex.Matches(result.Item2,
            @"^[ \t]*(?:SERVICE_NAME|NOME_DO_SERVIÇO|NOME_DO_SERVICO)[ \t]*:[ \t]*(?<name>[^\r\n]+)\r?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var stateRecordCount = Regex.Matches(result.Item2,
            @"^[ \t]*(?:STATE|ESTADO)[ \t]*:",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline).Count;
        var stateMatches = Regex.Matches(result.Item2,
            @"^[ \t]*(?:STATE|ESTADO)[ \t]*:[ \t]*(?<state>\d+)[ \t]+[^\s\r\n][^\r\n]*\r?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // For example, output whose name line is for another service throws rather than reporting
        // that service's state, and a digit run too large for an int fails TryParse.
        if (outputRecordCount != 1 || nameMatches.Count != 1 || stateRecordCount != 1 || stateMatches.Count != 1 ||
            !string.Equals(nameMatches[0].Groups["name"].Value.Trim(), serviceName, StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(stateMatches[0].Groups["state"].Value, out var state))
        {
            throw new InvalidOperationException(
                $"Service '{serviceName}' runtime output was incomplete, ambiguous or for another service.");
        }
        return RequireKnownState(serviceName, state);
    }
    private static int RequireKnownState(string serviceName, int state)
    {
        // Accepts ServiceStopped through 7 inclusive, and both the native and fallback routes pass
        // through this check.
        if (state is < WindowsNativeApi.ServiceStopped or > 7)
        {
            throw new InvalidOperationException(
                $"Service '{serviceName}' returned an unknown runtime state.");
        }
        return state;
    }
    private static InvalidOperationException MissingService(string serviceName)
        => new($"Service '{serviceName}' does not exist; absence is not a Stopped runtime state.");
}
