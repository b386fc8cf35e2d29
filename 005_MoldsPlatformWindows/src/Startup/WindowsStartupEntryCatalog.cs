/*
 * Collects startup entries from the current-user Run and RunOnce keys, from the local-machine Run
 * key in each view the view policy selects, and from the per-user and all-users startup folders,
 * and turns them into audit entries that carry a recommendation. Only current-user Run values
 * become disable tweaks, which are read again through a separate pass over that one key.
 * Recommended tweaks come from joining the two passes on id, which works because audit entries for
 * actionable current-user Run values reuse the same transactional id as the definitions. Each
 * public call reads the registry afresh and keeps no state, and a failure in one location does not
 * stop the others.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Startup;
using Molds.Platform.Windows.Tweaks;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Text;

namespace Molds.Platform.Windows.Startup;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsStartupEntryCatalog
{
    /// <summary>
    /// The path is relative to a hive, so the audit pass also uses it for the local-machine Run
    /// key.
    /// </summary>
    public const string CurrentUserRunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOncePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

    public IReadOnlyList<StartupAuditEntry> CaptureAuditEntries()
    {
        var entries = new List<StartupAuditEntry>();
        // The current-user Run and RunOnce keys are both read through this single view.
        var currentUserView = MapView(StartupRegistryViewPolicy.SelectCurrentUserView(Environment.Is64BitOperatingSystem));
        var currentUserSource = SourceFor(currentUserView, "RegistryRun");
        CaptureRegistry(entries, RegistryHive.CurrentUser, currentUserView, "CurrentUser", CurrentUserRunPath, currentUserSource, actionable: true);
        // RunOnce values are not actionable, so they get audit ids rather than transactional ids.
        CaptureRegistry(entries, RegistryHive.CurrentUser, currentUserView, "CurrentUser", RunOncePath, SourceFor(currentUserView, "RegistryRunOnce"), actionable: false);

        // Each view gets its own source suffix, and the source is part of the audit id, so the
        // same value name seen in both views stays as two entries.
        foreach (var logicalView in StartupRegistryViewPolicy.SelectLocalMachineViews(Environment.Is64BitOperatingSystem))
        {
            var view = MapView(logicalView);
            CaptureRegistry(entries, RegistryHive.LocalMachine, view, "LocalMachine", CurrentUserRunPath, SourceFor(view, "RegistryRun"), actionable: false);
        }

        CaptureStartupFolder(entries, Environment.SpecialFolder.Startup, "CurrentUser");
        CaptureStartupFolder(entries, Environment.SpecialFolder.CommonStartup, "AllUsers");
        // DistinctBy keeps the first entry for each id, so capture order decides which duplicate
        // survives; the survivors are then sorted by scope, then by name.
        return entries
            .DistinctBy(static entry => entry.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(static entry => entry.Scope, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Every call rereads the current-user Run key, so the tweaks reflect the values present at
    /// that moment.
    /// </summary>
    public IReadOnlyList<DisableStartupRegistryEntryTweak> CreateActionableTweaks()
        => CaptureDefinitions()
            .Select(static definition => new DisableStartupRegistryEntryTweak(definition))
            .ToArray();

    /// <summary>
    /// Searches a freshly built list, so this returns null when the value has been removed since
    /// its id was handed out.
    /// </summary>
    public DisableStartupRegistryEntryTweak? FindActionable(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return CreateActionableTweaks()
            .FirstOrDefault(tweak => string.Equals(tweak.Metadata.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<DisableStartupRegistryEntryTweak> CreateRecommendedTweaks()
    {
        // The entries selected here have transactional ids, so they can match tweak ids below; a
        // value added or removed between the two reads simply fails to match.
        var recommendedIds = CaptureAuditEntries()
            .Where(static entry => entry.Actionable && entry.IncludedInRecommendedSelection)
            .Select(static entry => entry.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return CreateActionableTweaks()
            .Where(tweak => recommendedIds.Contains(tweak.Metadata.Id))
            .ToArray();
    }

    /// <summary>
    /// Only the current-user view is read, which matches the one place where audit entries are
    /// marked actionable.
    /// </summary>
    private static IReadOnlyList<StartupRegistryEntryDefinition> CaptureDefinitions()
    {
        var definitions = new List<StartupRegistryEntryDefinition>();
        var view = MapView(StartupRegistryViewPolicy.SelectCurrentUserView(Environment.Is64BitOperatingSystem));
        CaptureDefinitions(definitions, view, SourceFor(view, "RegistryRun"));

        return definitions
            .DistinctBy(static definition => definition.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(static definition => definition.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static void CaptureDefinitions(
        ICollection<StartupRegistryEntryDefinition> definitions,
        RegistryView view,
        string source)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var runKey = baseKey.OpenSubKey(CurrentUserRunPath, writable: false);
            if (runKey is null)
            {
                return;
            }

            // MapDefinitions drops blank names, which excludes the key's unnamed default value.
            foreach (var definition in MapDefinitions(runKey.GetValueNames(), view, source))
            {
                definitions.Add(definition);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A locked hive must not hide readable startup locations elsewhere.
        }
    }

    private static void CaptureRegistry(
        ICollection<StartupAuditEntry> entries,
        RegistryHive hive,
        RegistryView view,
        string scope,
        string keyPath,
        string source,
        bool actionable)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(keyPath, writable: false);
            if (key is null)
            {
                return;
            }

            foreach (var name in key.GetValueNames())
            {
                var entry = CreateRegistryAuditEntry(name, hive, view, scope, keyPath, source, actionable);
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Preserve fail-closed behavior for one location without hiding the others.
        }
    }

    internal static IReadOnlyList<StartupRegistryEntryDefinition> MapDefinitions(
        IEnumerable<string> names,
        RegistryView view,
        string source)
        => names
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(name => CreateDefinition(view, source, name))
            .ToArray();

    /// <summary>
    /// Returns null for blank names so callers can skip them. Otherwise it picks the kind of id:
    /// only actionable entries under the current-user Run path get the transactional id, and all
    /// other entries get an audit id.
    /// </summary>
    internal static StartupAuditEntry? CreateRegistryAuditEntry(
        string rawName,
        RegistryHive hive,
        RegistryView view,
        string scope,
        string keyPath,
        string source,
        bool actionable)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return null;
        }

        var name = rawName;
        var id = actionable
            && hive == RegistryHive.CurrentUser
            && keyPath.Equals(CurrentUserRunPath, StringComparison.OrdinalIgnoreCase)
                ? CreateDefinition(view, source, name).Id
                : BuildAuditId(scope, source, name);
        // The engine's include flag is passed through unchanged here, while startup-folder entries
        // override it to false.
        var recommendation = StartupRecommendationEngine.Evaluate(name, scope, source, actionable);

        return new StartupAuditEntry
        {
            Id = id,
            Name = name,
            Scope = scope,
            Source = source,
            Recommendation = recommendation.Recommendation,
            Assessment = recommendation.Assessment,
            Actionable = actionable,
            IncludedInRecommendedSelection = recommendation.IncludeInRecommendedSelection
        };
    }

    private static void CaptureStartupFolder(
        ICollection<StartupAuditEntry> entries,
        Environment.SpecialFolder folder,
        string scope)
    {
        try
        {
            var path = Environment.GetFolderPath(folder);
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(path))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Skips nameless files and any file whose base name is desktop, such as a
                // desktop.ini file.
                if (string.IsNullOrWhiteSpace(name) || name.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var recommendation = StartupRecommendationEngine.Evaluate(name, scope, "StartupFolder", false);
                entries.Add(new StartupAuditEntry
                {
                    Id = BuildAuditId(scope, "StartupFolder", name),
                    Name = name,
                    Scope = scope,
                    Source = "StartupFolder",
                    Recommendation = recommendation.Recommendation,
                    Assessment = recommendation.Assessment,
                    Actionable = false,
                    IncludedInRecommendedSelection = false
                });
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }

    /// <summary>
    /// Always targets the current-user Run key, whatever the source passed in; only the view and
    /// the value name vary.
    /// </summary>
    private static StartupRegistryEntryDefinition CreateDefinition(RegistryView view, string source, string valueName)
        => new()
        {
            Id = BuildTransactionalId(view, valueName),
            DisplayName = valueName,
            Hive = RegistryHive.CurrentUser,
            View = view,
            KeyPath = CurrentUserRunPath,
            ValueName = valueName,
            Scope = "CurrentUser",
            Source = source
        };

    private static RegistryView MapView(StartupRegistryLogicalView view)
        => view == StartupRegistryLogicalView.Registry64
            ? RegistryView.Registry64
            : RegistryView.Registry32;

    /// <summary>
    /// For example, Registry64 with the prefix RegistryRun gives RegistryRun64, and any other view
    /// gives the suffix 32.
    /// </summary>
    private static string SourceFor(RegistryView view, string prefix)
        => prefix + (view == RegistryView.Registry64 ? "64" : "32");

    /// <summary>
    /// The id combines a view token, a readable slug and a hash. For the value name My App!,
    /// lowercasing and replacing non-ASCII-alphanumerics gives my-app-, and trimming gives my-app.
    /// The slug is cut to 18 characters, and the 12-hex fingerprint is taken over the exact,
    /// case-preserved name, so names that collapse to the same slug still get different ids.
    /// </summary>
    internal static string BuildTransactionalId(RegistryView view, string valueName)
    {
        var viewToken = StartupRegistryIdentityPolicy.SelectRunIdentityToken(
            "CurrentUser",
            view == RegistryView.Registry64
                ? StartupRegistryLogicalView.Registry64
                : StartupRegistryLogicalView.Registry32);
        var safeName = new string(valueName.ToLowerInvariant().Select(static character => char.IsAsciiLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        // A name with no ASCII letters or digits trims to empty and falls back to entry.
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "entry";
        safeName = safeName.Length > 18 ? safeName[..18] : safeName;

        // The canonical string uses the untransformed valueName, so the fingerprint depends on
        // case and punctuation that the slug discards.
        var canonical = $@"HKCU|{viewToken}|{CurrentUserRunPath}|{valueName}";
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant()[..12];
        return $"startup.disable.{viewToken}.{safeName}.{fingerprint}";
    }

    /// <summary>
    /// Hashes scope, source and name into a 16-hex-character, lowercase id, so the same name in a
    /// different scope or source yields a different id.
    /// </summary>
    private static string BuildAuditId(string scope, string source, string name)
    {
        var canonical = $"{scope}|{source}|{name}";
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant()[..16];
        return "startup.audit." + fingerprint;
    }
}
