/*
 * Creates a temporary current-user Run value whose name is a fixed prefix plus a run GUID and
 * whose data launches the system cmd.exe with arguments that exit at once, and wraps it in a seed
 * tweak that writes it. Reads compare that one value under the current-user Run key in every
 * available registry view: both 64-bit and 32-bit on a 64-bit OS, and only 32-bit otherwise. The
 * checks test whether the value is absent in every view, equals an expected string in every view,
 * or reads the same in every view, and deletion clears each view and then re-reads to confirm.
 * Every public method that takes a value name checks the prefix before touching the registry.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Startup;

/// <summary>
/// ValueData is the exact text that callers would pass to MatchesAcrossViews after the seed tweak
/// runs.
/// </summary>
public sealed record WindowsStartupViewCanaryDefinition
{
    public required string ValueName { get; init; }
    public required string ValueData { get; init; }
    public required ITweak SeedTweak { get; init; }
}

/// <summary>
/// Kind and StringValue are null when the value is absent, and StringValue is also null when the
/// stored data is not a string.
/// </summary>
public sealed record WindowsStartupViewObservation(
    string View,
    bool Exists,
    RegistryValueKind? Kind,
    string? StringValue);

/// <summary>
/// Verifies that WOW64 same-value mutations operate on the same logical value.
/// All writes use current-user scope and one canary-generated value name.
/// </summary>
public static class WindowsStartupViewCanary
{
    public const string SeedTweakId = "dev.startup-view-canary.seed";
    public const string ValueNamePrefix = "MOLDS Startup View Canary ";
    public const string HarmlessArguments = "/d /c exit 0";

    /// <summary>
    /// Rejecting Guid.Empty keeps each run's name distinct; the N format appends 32 hex digits
    /// without hyphens to the prefix.
    /// </summary>
    public static WindowsStartupViewCanaryDefinition Create(Guid runId)
    {
        if (runId == Guid.Empty)
            throw new ArgumentException("The startup-view canary run ID cannot be empty.", nameof(runId));

        var valueName = $"{ValueNamePrefix}{runId:N}";
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (string.IsNullOrWhiteSpace(systemDirectory))
            throw new InvalidOperationException("The Windows system directory is unavailable.");
        var executable = Path.Combine(systemDirectory, "cmd.exe");
        // The executable path is quoted so that a system directory containing spaces still parses
        // as one program.
        var valueData = "\"" + executable + "\" " + HarmlessArguments;

        return new WindowsStartupViewCanaryDefinition
        {
            ValueName = valueName,
            ValueData = valueData,
            SeedTweak = new CurrentUserRegistryStringPreferenceTweak(
                new TweakMetadata
                {
                    Id = SeedTweakId,
                    Name = "Create startup-view canary entry",
                    Description = "Temporarily creates one harmless app-owned current-user Run value so WOW64 identity, transactional disable, and exact restore can be verified.",
                    Classification = TweakClassification.SafeAndDocumented,
                    Decision = ProductDecision.Core,
                    Reversibility = Reversibility.Simple,
                    RequiresRestart = false,
                    Evidence =
                    [
                        "https://learn.microsoft.com/windows/win32/winprog64/shared-registry-keys",
                        "Internal Windows integration canary using one unique MOLDS-owned HKCU Run value.",
                        "The command exits immediately if a sign-in occurs before emergency cleanup."
                    ]
                },
                [
                    new CurrentUserRegistryStringPreferenceTarget(
                        WindowsStartupEntryCatalog.CurrentUserRunPath,
                        valueName,
                        valueData)
                ],
                "The unique startup-view canary entry already exists.",
                "The unique startup-view canary entry is ready to be created temporarily.",
                "The unique startup-view canary entry was created temporarily.")
        };
    }

    /// <summary>
    /// Validation happens first, so a non-canary name throws before any key is opened.
    /// </summary>
    public static IReadOnlyList<WindowsStartupViewObservation> Capture(string valueName)
    {
        EnsureCanaryValueName(valueName);
        return EnumerateViews()
            .Select(view => Capture(view, valueName))
            .ToArray();
    }

    public static bool IsAbsentAcrossViews(string valueName)
        => Capture(valueName).All(observation => !observation.Exists);

    public static bool MatchesAcrossViews(string valueName, string expectedValue)
    {
        ArgumentNullException.ThrowIfNull(expectedValue);
        var observations = Capture(valueName);
        // The count check keeps an empty result from passing, since All returns true on an empty
        // sequence. The check also requires the String kind, so the same text stored as
        // ExpandString does not match.
        return observations.Count > 0
            && observations.All(observation =>
                observation.Exists
                && observation.Kind == RegistryValueKind.String
                && string.Equals(observation.StringValue, expectedValue, StringComparison.Ordinal));
    }

    /// <summary>
    /// Compares every later view with the first one, which is the 64-bit view when present; two
    /// absent readings count as agreement.
    /// </summary>
    public static bool ViewsAgree(string valueName)
    {
        var observations = Capture(valueName);
        if (observations.Count <= 1) return true;
        var first = observations[0];
        return observations.Skip(1).All(observation =>
            observation.Exists == first.Exists
            && observation.Kind == first.Kind
            && string.Equals(observation.StringValue, first.StringValue, StringComparison.Ordinal));
    }

    /// <summary>
    /// The name check is outside the try, so an invalid name still throws instead of returning
    /// false.
    /// </summary>
    public static bool TryDeleteValue(string valueName)
    {
        EnsureCanaryValueName(valueName);
        try
        {
            foreach (var view in EnumerateViews())
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                using var key = baseKey.OpenSubKey(WindowsStartupEntryCatalog.CurrentUserRunPath, writable: true);
                // A missing Run key in a view is skipped, and a missing value is not an error.
                key?.DeleteValue(valueName, throwOnMissingValue: false);
                key?.Flush();
            }

            // The result comes from a fresh read of every view rather than from the delete calls
            // themselves.
            return IsAbsentAcrossViews(valueName);
        }
        catch
        {
            return false;
        }
    }

    private static WindowsStartupViewObservation Capture(RegistryView view, string valueName)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
        using var key = baseKey.OpenSubKey(WindowsStartupEntryCatalog.CurrentUserRunPath, writable: false);
        // The name lookup ignores case, and a missing Run key is reported as absent.
        if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            return new WindowsStartupViewObservation(ViewName(view), false, null, null);

        var kind = key.GetValueKind(valueName);
        // DoNotExpandEnvironmentNames returns the stored text unexpanded, so it compares with the
        // written data exactly.
        var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new WindowsStartupViewObservation(ViewName(view), true, kind, value as string);
    }

    /// <summary>
    /// The order of this list sets which view ViewsAgree treats as the reference.
    /// </summary>
    private static IReadOnlyList<RegistryView> EnumerateViews()
        => Environment.Is64BitOperatingSystem
            ? [RegistryView.Registry64, RegistryView.Registry32]
            : [RegistryView.Registry32];

    private static string ViewName(RegistryView view)
        => view == RegistryView.Registry64 ? nameof(RegistryView.Registry64) : nameof(RegistryView.Registry32);

    private static void EnsureCanaryValueName(string valueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);
        // The prefix comparison is case-sensitive, so a name that differs only in the case of its
        // prefix is refused.
        if (!valueName.StartsWith(ValueNamePrefix, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The startup-view canary may only target a unique MOLDS-owned value name.");
        }
    }
}
