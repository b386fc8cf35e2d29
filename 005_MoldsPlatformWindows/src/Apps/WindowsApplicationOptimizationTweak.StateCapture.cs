/*
 * Captures and rechecks the machine state that an application optimization tweak changes: registry
 * values, services, scheduled tasks, quarantine paths, INI preference files and running processes.
 * Selection methods keep the definition's declarations whose MinimumLevel is at or below the
 * requested level and resolve them against the live system. Capture methods then record the prior
 * values as snapshots. Validation methods compare a stored backup with fresh observations and
 * throw InvalidDataException or IOException on any mismatch. Registry targets that depend on a
 * policy support boundary read the shared join state through PolicyJoinState.Value, except for
 * Edge's Active Directory targets, which take a freshly read value.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Returns at once for any definition other than Edge; for Edge it rereads the installed
    /// browser versions and throws unless they are the same selection stored in the backup.
    /// </summary>
    private void ValidateEdgeBrowserVersion(ApplicationOptimizationBackup backup, CancellationToken cancellationToken)
    {
        if (_definition.Id != "apps.optimize-edge")
        {
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();
        var current = _readEdgeBrowserVersions(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!EdgeBrowserPolicyQualification.SameSelection(backup.EdgeBrowserVersions, current))
        {
            throw new InvalidDataException("The selected Edge browser version changed or was not captured.");
        }
        // At Maximum the selected registry targets depend on the domain-join state,
        // so it must be read again and match the backup exactly; an unreadable state (null) is
        // rejected.
        if (backup.Level >= ApplicationOptimizationLevel.Maximum)
        {
            var currentAdDomainJoined = _readEdgeAdDomainJoined();
            cancellationToken.ThrowIfCancellationRequested();
            if (!currentAdDomainJoined.HasValue ||
                backup.EdgeAdDomainJoined != currentAdDomainJoined)
            {
                throw new InvalidDataException("Current Edge updater management support changed or was not captured.");
            }
        }
    }
    /// <summary>
    /// Runs dsregcmd /status and returns the domain-join flag only when ParseComplete yields a
    /// result. Both an incomplete parse and an expected tool failure give null, which callers at
    /// Maximum treat as an error rather than as "not joined".
    /// </summary>
    internal static bool? ReadFreshEdgeAdDomainJoined()
    {
        try
        {
            var result = RunWindowsTool("dsregcmd.exe", ["/status"]);
            return ApplicationPolicyJoinStateParser.ParseComplete(
                result.ExitCode,
                result.StandardOutput)?.IsDomainJoined;
        }
        catch (Exception exception) when (IsExpectedMutationException(exception))
        {
            return null;
        }
    }
    /// <summary>
    /// For OBS only evidence paths ending in obs64.exe count, and one of them must currently expand
    /// to an existing file; if no such path is declared the result is false. Other applications
    /// count as installed when any evidence path expands to at least one entry, whatever its type.
    /// </summary>
    private bool IsInstalled(CancellationToken cancellationToken)
    {
        if (_definition.Id == "apps.optimize-obs")
        {
            foreach (var path in _paths.ExpandAll(
                         _definition.InstallEvidencePaths
                             .Where(path => string.Equals(
                                 Path.GetFileName(path),
                                 "obs64.exe",
                                 StringComparison.OrdinalIgnoreCase)),
                         cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var isFile = _paths.IsFile(path);
                cancellationToken.ThrowIfCancellationRequested();
                if (isFile)
                {
                    return true;
                }
            }

            return false;
        }

        return _paths.ExpandAll(_definition.InstallEvidencePaths, cancellationToken).Count > 0;
    }

    /// <summary>
    /// Filters targets by level and support boundary, then keeps one target per hive, key and value
    /// name, compared without case. For Edge, Active Directory targets use the supplied join flag;
    /// below Maximum a null flag reads as false, so those targets are dropped rather than rejected.
    /// </summary>
    private IReadOnlyList<ApplicationRegistryTarget> GetEffectiveRegistryTargets(
        ApplicationOptimizationLevel level,
        bool? edgeAdDomainJoined = null)
    {
        var edge = _definition.Id == "apps.optimize-edge";
        // At Maximum, Edge targets gated on Active Directory join need the freshly
        // observed join state, so a missing value is an error rather than a guess.
        if (edge && level >= ApplicationOptimizationLevel.Maximum &&
            !edgeAdDomainJoined.HasValue)
        {
            throw new InvalidDataException(
                "The Edge updater selection requires a fresh complete management observation.");
        }
        // Because && binds tighter than ?:, only Edge targets with the Active Directory boundary
        // use the passed flag; every other target goes through IsPolicySupportBoundarySatisfied.
        return _definition.RegistryTargets
            .Where(target => target.MinimumLevel <= level &&
                (edge &&
                 target.SupportBoundary ==
                     ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined
                    ? edgeAdDomainJoined!.GetValueOrDefault()
                    : IsPolicySupportBoundarySatisfied(target.SupportBoundary)))
            .GroupBy(
                target => $"{target.Hive}|{target.KeyPath}|{target.ValueName}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(target => target.MinimumLevel).First())
            .ToArray();
    }

    /// <summary>
    /// ManagedWindows is met by any of domain join, Azure AD join or Chrome enterprise enrollment.
    /// Any boundary value not listed counts as unsatisfied.
    /// </summary>
    private static bool IsPolicySupportBoundarySatisfied(
        ApplicationPolicySupportBoundary boundary) => boundary switch
        {
            ApplicationPolicySupportBoundary.AnyWindows => true,
            ApplicationPolicySupportBoundary.ManagedWindows =>
                PolicyJoinState.Value.DomainJoined ||
                PolicyJoinState.Value.AzureAdJoined ||
                PolicyJoinState.Value.ChromeEnterpriseEnrolled,
            ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined =>
                PolicyJoinState.Value.DomainJoined,
            _ => false,
        };

    /// <summary>
    /// Uses the lenient Parse rather than ParseComplete, so partial dsregcmd output still gives
    /// flags. Chrome enrollment is inferred only from whether the HKLM Chrome Enrollment key
    /// exists.
    /// </summary>
    private static ApplicationPolicyJoinState DetectPolicyJoinState()
    {
        try
        {
            var result = RunWindowsTool("dsregcmd.exe", ["/status"]);
            var joined = ApplicationPolicyJoinStateParser.Parse(
                result.ExitCode,
                result.StandardOutput);
            using var chrome = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Google\Chrome\Enrollment");
            return new ApplicationPolicyJoinState(
                joined.IsDomainJoined,
                joined.IsAzureAdJoined,
                chrome is not null);
        }
        catch (Exception exception) when (IsExpectedMutationException(exception))
        {
            // An expected failure reports every join kind as false, which leaves ManagedWindows
            // and Active Directory targets unselected.
            return new ApplicationPolicyJoinState(false, false, false);
        }
    }

    /// <summary>
    /// Matches the selected patterns against every subkey name under the Services key. The result
    /// is deduplicated and sorted without case, and it is empty when there are no patterns or the
    /// key cannot be opened.
    /// </summary>
    private IReadOnlyList<string> GetServiceNames(ApplicationOptimizationLevel level)
    {
        var patterns = SelectServicePatternsForFreshCapture(
            _definition.Id,
            _rollbackServiceDeclarations,
            level);
        if (patterns.Length == 0)
        {
            return [];
        }

        using var services = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services");
        return services?.GetSubKeyNames()
            .Where(name => patterns.Any(pattern => Matches(pattern, name)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
    }
    /// <summary>
    /// Keeps the name patterns of declarations at or below the level. For Chrome the
    /// GoogleChromeElevationService pattern is left out of fresh capture. Duplicate patterns remain
    /// here; duplicate names are removed later in GetServiceNames.
    /// </summary>
    internal static string[] SelectServicePatternsForFreshCapture(
        string applicationId,
        IReadOnlyList<ApplicationServiceTarget> declarations,
        ApplicationOptimizationLevel level) =>
        declarations
            .Where(target => target.MinimumLevel <= level &&
                (!string.Equals(applicationId, "apps.optimize-chrome", StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(target.NamePattern, "GoogleChromeElevationService", StringComparison.OrdinalIgnoreCase)))
            .Select(target => target.NamePattern)
            .ToArray();

    private IReadOnlyList<string> GetTaskPaths(ApplicationOptimizationLevel level)
    {
        // Declarations are validated before any pattern is used to match live task paths.
        ValidateTaskDeclarations(_rollbackTaskDeclarations);
        var patterns = _rollbackTaskDeclarations
            .Where(target => target.MinimumLevel <= level)
            .Select(target => target.PathPattern)
            .ToArray();
        if (patterns.Length == 0)
        {
            return [];
        }
        // Each enumerated task path is kept once if any pattern matches it, compared and ordered
        // without case so the capture order is stable.
        return EnumerateTaskPaths()
            .Where(path => patterns.Any(pattern => MatchesTaskPath(pattern, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Expands every quarantine pattern up to the level into full paths. Paths are sorted shortest
    /// first so that a parent is seen before its descendants. A path is dropped when an already
    /// kept path is an existing directory that contains it. For example, C:\App and C:\App\x.dll
    /// reduce to C:\App when that is a directory.
    /// </summary>
    private IReadOnlyList<string> GetQuarantinePaths(ApplicationOptimizationLevel level)
    {
        var matches = new List<string>();
        foreach (var target in _definition.QuarantineTargets.Where(target => target.MinimumLevel <= level))
        {
            foreach (var path in ExpandPathPattern(target.PathPattern))
            {
                // Targets flagged to preserve the English locale skip any expanded path that
                // IsPreservedLocale accepts.
                if (target.PreserveEnglishLocale && IsPreservedLocale(path))
                {
                    continue;
                }

                matches.Add(Path.GetFullPath(path));
            }
        }

        var targets = new List<string>();
        foreach (var path in matches
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(path => path.Length))
        {
            // The parent must be a directory at capture time; a kept file path never absorbs other
            // paths.
            if (!targets.Any(parent => _paths.IsDirectory(parent) && IsDescendant(path, parent)))
            {
                targets.Add(path);
            }
        }

        return targets;
    }

    /// <summary>
    /// Groups INI targets by each existing file they expand to, keyed by full path without case.
    /// For each file it reads the current bytes and applies the desired values in order to build
    /// the wanted content. The original and desired bytes are stored as base64 beside a readable
    /// preference list.
    /// </summary>
    private IReadOnlyList<ApplicationIniFileSnapshot> CaptureIniFiles(ApplicationOptimizationLevel level)
    {
        ValidateIniDeclarations();
        var targetsByPath = new Dictionary<string, List<ApplicationIniPreferenceTarget>>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in _rollbackIniDeclarations.Where(target => target.MinimumLevel <= level))
        {
            foreach (var path in ExpandPathPattern(target.PathPattern).Where(_paths.IsFile))
            {
                var fullPath = Path.GetFullPath(path);
                if (!targetsByPath.TryGetValue(fullPath, out var targets))
                {
                    targets = [];
                    targetsByPath.Add(fullPath, targets);
                }

                targets.Add(target);
            }
        }

        var snapshots = new List<ApplicationIniFileSnapshot>();
        foreach (var entry in targetsByPath.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            var original = File.ReadAllBytes(entry.Key);
            var desired = original;
            // Targets that share a section and key collapse to the one with the highest
            // MinimumLevel. The rest are ordered by section and then key, so the desired bytes do
            // not depend on declaration order.
            var orderedTargets = entry.Value
                .GroupBy(
                    target => $"{target.Section}|{target.Key}",
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(target => target.MinimumLevel).First())
                .OrderBy(target => target.Section, StringComparer.OrdinalIgnoreCase)
                .ThenBy(target => target.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (var target in orderedTargets)
            {
                desired = SetIniValue(
                    desired,
                    target.Section,
                    target.Key,
                    target.DesiredValue);
            }

            snapshots.Add(new ApplicationIniFileSnapshot
            {
                FilePath = entry.Key,
                Preferences = orderedTargets
                    .Select(target => $"{target.Section}/{target.Key}={target.DesiredValue}")
                    .ToArray(),
                OriginalBase64 = Convert.ToBase64String(original),
                DesiredBase64 = Convert.ToBase64String(desired),
            });
        }

        return snapshots;
    }

    /// <summary>
    /// Rewrites or adds one key in raw INI bytes. The detected byte-order mark is kept, the file's
    /// own line separator is reused, and lines outside the edited one stay untouched.
    /// </summary>
    internal static byte[] SetIniValue(byte[] original, string section, string key, string desiredValue)
    {
        var (encoding, preambleLength) = DetectTextEncoding(original);
        var content = encoding.GetString(original, preambleLength, original.Length - preambleLength);
        // The first separator found wins in this order: CRLF, then LF, then CR. Text with no line
        // break gets CRLF, so "a=1\nb=2" keeps "\n".
        var lineSeparator = content.Contains("\r\n", StringComparison.Ordinal)
            ? "\r\n"
            : content.Contains('\n')
                ? "\n"
                : content.Contains('\r')
                    ? "\r"
                    : "\r\n";
        var lines = Regex.Split(content, "\r\n|\n|\r").ToList();
        // An empty file splits into a single empty string, which is cleared so that adding a
        // section does not start with a blank line.
        if (lines.Count == 1 && lines[0].Length == 0)
        {
            lines.Clear();
        }

        var sectionHeader = "[" + section + "]";
        // Headers are matched after trimming and without case, and only the first matching section
        // is edited.
        var sectionIndex = lines.FindIndex(line => line.Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase));

        if (sectionIndex < 0)
        {
            // A blank line separates the new section from earlier content. When the text ended
            // with a newline its last element is already empty, so no second blank line is added.
            if (lines.Count > 0 && lines[^1].Length > 0)
            {
                lines.Add(string.Empty);
            }
            lines.Add(sectionHeader);
            lines.Add(key + "=" + desiredValue);
        }
        else
        {
            // The section ends at the next trimmed line that starts with "[" and ends with "]", or
            // at the end of the file.
            var nextSectionIndex = lines.FindIndex(sectionIndex + 1, line =>
            {
                var trimmed = line.Trim();
                return trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']';
            });
            var sectionEnd = nextSectionIndex < 0 ? lines.Count : nextSectionIndex;
            // A key such as "a.b" becomes the pattern ^\s*a\.b\s*=, which matches "  A.B = x" but
            // not "a.bc=x". Only lines inside the section's range are searched.
            var keyPattern = "^\\s*" + Regex.Escape(key) + "\\s*=";
            var keyIndex = lines.FindIndex(
                sectionIndex + 1,
                sectionEnd - sectionIndex - 1,
                line => Regex.IsMatch(line, keyPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

            if (keyIndex >= 0)
            {
                var indentation = Regex.Match(lines[keyIndex], "^\\s*").Value;
                // The whole matched line is replaced: leading whitespace is kept, while spacing
                // around "=" and anything after the old value are not.
                lines[keyIndex] = indentation + key + "=" + desiredValue;
            }
            else
            {
                // A new key goes before the section's trailing blank lines. For example, with
                // lines "[S]", "a=1", "", "[T]" the section ends at index 3, and the insert lands
                // at index 2 right after "a=1".
                var insertionIndex = sectionEnd;
                while (insertionIndex > sectionIndex + 1 &&
                       string.IsNullOrWhiteSpace(lines[insertionIndex - 1]))
                {
                    insertionIndex--;
                }
                lines.Insert(insertionIndex, key + "=" + desiredValue);
            }
        }

        // Joining keeps a trailing empty element, so a file that ended with a line break still
        // ends with one.
        var updated = encoding.GetBytes(string.Join(lineSeparator, lines));
        if (preambleLength == 0)
        {
            return updated;
        }

        // The original preamble bytes are copied back in front, because the encoded text never
        // includes them.
        var result = new byte[preambleLength + updated.Length];
        Buffer.BlockCopy(original, 0, result, 0, preambleLength);
        Buffer.BlockCopy(updated, 0, result, preambleLength, updated.Length);
        return result;
    }

    /// <summary>
    /// Checks that the stored original and desired bytes of each backed-up INI file decode strictly
    /// under the encoding chosen by their byte-order mark.
    /// </summary>
    private static void ValidateFreshIniEncoding(
        ApplicationOptimizationBackup backup,
        CancellationToken cancellationToken)
    {
        foreach (var file in backup.IniFiles)
        {
            foreach (var base64 in new[] { file.OriginalBase64, file.DesiredBase64 })
            {
                cancellationToken.ThrowIfCancellationRequested();
                var bytes = DecodeCanonicalIniBytes(base64);
                var (encoding, preambleLength) = DetectTextEncoding(bytes);
                // The shared encoding instances are read-only, so a clone is needed before
                // DecoderFallback can be set to throw on malformed bytes.
                var validating = (Encoding)encoding.Clone();
                validating.DecoderFallback = DecoderFallback.ExceptionFallback;
                try
                {
                    validating.GetCharCount(bytes, preambleLength, bytes.Length - preambleLength);
                }
                catch (DecoderFallbackException exception)
                {
                    throw new InvalidDataException(
                        "An application preference file has malformed bytes for the supported text encoding.",
                        exception);
                }
            }
        }
    }

    /// <summary>
    /// Checks byte-order marks in order: UTF-8 (3 bytes), UTF-16 little endian (2) and UTF-16 big
    /// endian (2). Anything else is treated as UTF-8 with no preamble, and the returned length
    /// tells callers how many leading bytes to skip and keep.
    /// </summary>
    private static (Encoding Encoding, int PreambleLength) DetectTextEncoding(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.GetPreamble()))
        {
            return (new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 3);
        }
        if (bytes.AsSpan().StartsWith(Encoding.Unicode.GetPreamble()))
        {
            return (Encoding.Unicode, 2);
        }
        if (bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.GetPreamble()))
        {
            return (Encoding.BigEndianUnicode, 2);
        }

        return (new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 0);
    }

    /// <summary>
    /// In synthetic INI transport mode the backup may carry only INI content. Any file binding, any
    /// missing or non-empty registry, service, task, quarantine or unreadable-task collection, or
    /// any declared process name is rejected.
    /// </summary>
    private void ValidateIniTransportScope(ApplicationOptimizationBackup backup)
    {
        if (_syntheticIniTransport &&
            backup.IniFiles.Any(file => file.FileBinding is not null))
        {
            throw new InvalidDataException(
                "Content-only synthetic INI transport cannot assert native file identity or context.");
        }

        if (_syntheticIniTransport &&
            (backup.Registry is null || backup.Services is null || backup.Tasks is null ||
             backup.Quarantine is null || backup.UnreadableTaskPaths is null ||
             _definition.ProcessNames.Count != 0 ||
             backup.Registry.Count != 0 || backup.Services.Count != 0 ||
             backup.Tasks.Count != 0 || backup.Quarantine.Count != 0 ||
             backup.UnreadableTaskPaths.Count != 0))
        {
            throw new InvalidDataException(
                "Synthetic INI transport cannot acquire native resource routes.");
        }
    }

    /// <summary>
    /// Reads at most the expected length through the injected reader. The content matches only when
    /// bytes come back, their length is equal, and a fixed-time comparison finds them identical.
    /// </summary>
    private bool IniMatchesBase64(string path, string expectedBase64)
    {
        var expected = DecodeCanonicalIniBytes(expectedBase64);
        var current = _readIniBytes(path, expected.Length);
        return current is not null &&
               current.Length == expected.Length &&
               CryptographicOperations.FixedTimeEquals(expected, current);
    }

    /// <summary>
    /// Returns false when the path expands to nothing. It throws when the path has wildcards,
    /// expands to more than one entry, resolves to a different full path, or is not a file.
    /// </summary>
    private bool IsExactSelectedIniFile(string path)
    {
        if (path.IndexOfAny(['*', '?']) >= 0)
        {
            throw new InvalidDataException(
                "An application preference comparison requires an exact path.");
        }
        var observed = _paths.Expand(path);
        if (observed.Count == 0)
        {
            return false;
        }
        if (observed.Count != 1 ||
            !Path.GetFullPath(observed[0]).Equals(
                Path.GetFullPath(path),
                StringComparison.OrdinalIgnoreCase) ||
            !_paths.IsFile(observed[0]))
        {
            throw new IOException(
                "The selected application preference path changed type or identity.");
        }
        return true;
    }

    /// <summary>
    /// Returns null when the file is absent or its length differs from the expected one; otherwise
    /// it returns exactly the expected bytes.
    /// </summary>
    private byte[]? ReadExistingIniBytes(string path, int expectedLength)
    {
        try
        {
            if (!IsExactSelectedIniFile(path))
            {
                return null;
            }
            // Other processes may still write to or delete the file while it is open. The
            // end-of-stream, length and path checks after the read turn such a change into an
            // IOException.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length != expectedLength)
            {
                return null;
            }
            var current = new byte[expectedLength];
            stream.ReadExactly(current);
            if (stream.ReadByte() != -1 || stream.Length != expectedLength)
            {
                throw new IOException(
                    "The application preference file changed during comparison.");
            }
            if (!IsExactSelectedIniFile(path))
            {
                throw new IOException(
                    "The application preference path disappeared during comparison.");
            }
            return current;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike IniMatchesBase64, this reads the whole file with no exact-path check and decodes the
    /// base64 directly.
    /// </summary>
    private static bool FileMatchesBase64(string path, string expectedBase64)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        var expected = Convert.FromBase64String(expectedBase64);
        var current = File.ReadAllBytes(path);
        return expected.Length == current.Length &&
               CryptographicOperations.FixedTimeEquals(expected, current);
    }

    /// <summary>
    /// Reads one value from the 64-bit registry view without writing. A missing key or value is
    /// recorded with Existed set to false.
    /// </summary>
    private ApplicationRegistrySnapshot CaptureRegistry(ApplicationRegistryTarget target)
    {
        using var root = RegistryKey.OpenBaseKey(target.Hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(target.KeyPath, writable: false);
        var valueNames = key?.GetValueNames() ?? [];
        // When the key is missing, valueNames is empty, so Contains already fails before key is
        // tested.
        if (!valueNames.Contains(target.ValueName, StringComparer.OrdinalIgnoreCase) || key is null)
        {
            return new ApplicationRegistrySnapshot
            {
                Hive = target.Hive,
                KeyPath = target.KeyPath,
                ValueName = target.ValueName,
                DesiredValue = target.DesiredValue,
                Existed = false,
            };
        }

        var kind = key.GetValueKind(target.ValueName);
        // Environment references are not expanded, so expandable strings are stored as written.
        var value = key.GetValue(
            target.ValueName,
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Only one typed field is filled, matching the runtime type of the value: string, string
        // array, int or long in IntegerValue, or bytes as base64.
        return new ApplicationRegistrySnapshot
        {
            Hive = target.Hive,
            KeyPath = target.KeyPath,
            ValueName = target.ValueName,
            DesiredValue = target.DesiredValue,
            Existed = true,
            Kind = kind,
            StringValue = value as string,
            StringArrayValue = value as string[],
            IntegerValue = value switch
            {
                int integer => integer,
                long integer => integer,
                _ => null,
            },
            BinaryBase64 = value is byte[] binary ? Convert.ToBase64String(binary) : null,
        };
    }

    /// <summary>
    /// A missing Start value is recorded with StartValueExisted false and StartValue 3. The running
    /// state is read separately, after the Start value.
    /// </summary>
    private static ApplicationServiceSnapshot CaptureService(string serviceName)
    {
        var start = ReadServiceStart(serviceName);
        return new ApplicationServiceSnapshot
        {
            ServiceName = serviceName,
            StartValueExisted = start.HasValue,
            StartValue = start ?? 3,
            WasRunning = IsServiceRunning(serviceName),
        };
    }

    /// <summary>
    /// Returns null when ReadTaskEnabled gives no state, so such a task yields no snapshot.
    /// </summary>
    private static ApplicationTaskSnapshot? CaptureTask(string taskPath)
    {
        var enabled = ReadTaskEnabled(taskPath);
        return enabled is null ? null : new ApplicationTaskSnapshot
        {
            TaskPath = taskPath,
            WasEnabled = enabled.Value,
        };
    }

    /// <summary>
    /// Each distinct process name is looked up once without case, and every matching process is
    /// disposed after it is handled. Only processes for which CloseSelectedProcess returns normally
    /// are counted, and cancellation is checked before each one.
    /// </summary>
    private int StopProcesses(CancellationToken cancellationToken)
    {
        var stopped = 0;
        foreach (var processName in _definition.ProcessNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        CloseSelectedProcess(
                            processName,
                            process.Kill,
                            process.WaitForExit);
                        stopped++;
                    }
                    catch (InvalidOperationException)
                    {
                        // The process has already exited.
                    }
                }
            }
        }
        return stopped;
    }
}
