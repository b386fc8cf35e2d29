/*
 * Captures, checks and round-trips the identity and platform facts for preference work in the
 * current user's registry hive. AcquireNative reads them from the running process, and Parse reads
 * them from JSON. Both routes end in Validate, and Serialize also validates before writing, so no
 * instance leaves either path unchecked. The validation insists that the interactive session's SID
 * and the process SID are identical, and that the registry view matches the process bitness.
 * MatchesBuild lets later operations confirm they run on the same Windows build. The trailing
 * records describe desired DWORD targets and captured key and value snapshots.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Registry;

internal sealed record CurrentUserRegistryPreferenceContext(
    string Transport,
    string Machine,
    string WindowsVersion,
    string Architecture,
    RegistryView View,
    int SessionId,
    string InteractiveSid,
    string ExecutionSid)
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    internal static CurrentUserRegistryPreferenceContext AcquireNative()
    {
        var session = WindowsInteractiveUserRegistry.ResolveCurrentSessionUserIdentity();
        using var execution = WindowsIdentity.GetCurrent();
        // WindowsIdentity.GetCurrent returns the thread token when impersonating, so rejecting
        // impersonation keeps ExecutionSid as the process account.
        if (execution.ImpersonationLevel != TokenImpersonationLevel.None)
        {
            throw new InvalidOperationException("Impersonated current-user preference transport is unsupported.");
        }
        // The tuple's first item becomes SessionId and the second becomes InteractiveSid.
        var value = new CurrentUserRegistryPreferenceContext(
            "Native",
            Environment.MachineName,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32,
            session.Item1,
            session.Item2,
            execution.User?.Value ?? throw new InvalidDataException("The execution identity is unavailable."));
        // Validation here throws when the process account differs from the signed-in session's
        // account.
        value.Validate();
        return value;
    }

    internal void Validate()
    {
        if (Transport is not ("Native" or "Synthetic") || SessionId < 0 ||
            View is not (RegistryView.Registry64 or RegistryView.Registry32) || !Version.TryParse(WindowsVersion, out _) ||
            string.IsNullOrWhiteSpace(Machine) || Machine.Any(char.IsControl) || Architecture is not ("X64" or "Arm64" or "X86" or "Arm") ||
            (Architecture is "X64" or "Arm64") != (View == RegistryView.Registry64) || !ValidSid(InteractiveSid) ||
            !ValidSid(ExecutionSid) || !string.Equals(InteractiveSid, ExecutionSid, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The preference account/session/view is missing, incompatible or not the signed-in account.");
        }
    }

    private static bool ValidSid(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var parts = text.Split('-');
        // For "S-1-5-21-1-2-1001" there are 7 parts, the authority 5 fits in 48 bits, and 21, 1, 2
        // and 1001 each parse as uint. The 4 to 18 part range allows 1 to 15 subauthorities.
        return parts.Length is >= 4 and <= 18 && parts[0] == "S" && parts[1] == "1" &&
            ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var authority) &&
            authority <= 0x0000FFFFFFFFFFFFUL &&
            parts.Skip(3).All(part => uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    /// <summary>
    /// Revision is ignored, so 10.0.19045.1 matches an operation version of 10.0.19045.4000. An
    /// unparsable captured version returns false.
    /// </summary>
    internal bool MatchesBuild(Version operation)
    {
        return Version.TryParse(WindowsVersion, out var captured) &&
            captured.Major == operation.Major && captured.Minor == operation.Minor &&
            captured.Build == operation.Build;
    }

    internal string Serialize()
    {
        Validate();
        return System.Text.Json.JsonSerializer.Serialize(this);
    }

    internal static CurrentUserRegistryPreferenceContext Parse(string payload)
    {
        using var document = System.Text.Json.JsonDocument.Parse(payload);
        string[] names = ["Transport", "Machine", "WindowsVersion", "Architecture", "View", "SessionId", "InteractiveSid", "ExecutionSid"];
        var root = document.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new InvalidDataException("The preference context is incomplete.");
        }
        // JsonDocument keeps repeated property names, so this set is what detects duplicates.
        var observed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !observed.Add(property.Name))
            {
                throw new InvalidDataException("The preference context has additional or duplicate fields.");
            }
        }
        // Unknown and repeated names have already thrown, so a count below eight means at least
        // one field is missing.
        if (observed.Count != names.Length)
        {
            throw new InvalidDataException("The preference context is incomplete.");
        }
        // The payload is parsed a second time, now into the record, and the result then goes
        // through the same Validate.
        var value = System.Text.Json.JsonSerializer.Deserialize<CurrentUserRegistryPreferenceContext>(payload) ??
            throw new InvalidDataException("The preference context is unavailable.");
        value.Validate();
        return value;
    }
}

internal sealed record CurrentUserRegistryPreferenceTarget(string KeyPath, string ValueName, int DesiredDword);
internal sealed record CurrentUserRegistryValueState(string ValueName, RegistryValueSnapshot Snapshot);
internal sealed record CurrentUserRegistryKeyState(string KeyPath, bool KeyExisted, IReadOnlyList<CurrentUserRegistryValueState> Values);
internal sealed record CurrentUserRegistryPreferenceState(IReadOnlyList<CurrentUserRegistryKeyState> Keys);
