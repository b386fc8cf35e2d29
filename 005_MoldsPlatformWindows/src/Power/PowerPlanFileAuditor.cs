/*
 * Audits a .pow power-plan file without writing to it. The source is opened read-only and streamed
 * once through a SHA-256 hash into a private temporary copy, and the copy's on-disk hash must
 * match. The copy's hive bytes are parsed by hand to get the root scheme GUID, then the copy is
 * loaded as a process-private registry hive. Its keys are walked recursively, collecting scheme
 * names and AC/DC setting indices into one shared EnumerationState. After the temporary directory
 * is removed, the original is hashed again, and the report says "Succeeded" only when every
 * completeness condition holds.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Text;

namespace Molds.Platform.Windows.Power;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
// Offline inspection of a power-plan file.
public sealed partial class PowerPlanFileAuditor
{
    private const int ErrorSuccess = 0;

    private const int KeyRead = 0x20019;

    private const int RegProcessAppKey = 0x00000001;

    private const int MaximumDepth = 16;

    private const int MaximumKeys = 4096;

    private const int MaximumMetadataLength = 512;

    private const int MaximumRootNameBytes = 512;

    private const int RegistryHiveHeaderSize = 0x1000;

    private const int RootCellOffsetField = 0x24;

    private const int NamedKeyNameLengthOffset = 0x48;

    private const int NamedKeyNameOffset = 0x4C;

    private const ushort NamedKeySignature = 0x6B6E; // nk

    private const ushort CompressedKeyNameFlag = 0x0020;

    private const uint RegistryHiveSignature = 0x66676572; // regf

    private const long MaximumFileSizeBytes = 64L * 1024L * 1024L;

    /// <summary>
    /// Result of reading one setting key: Complete is false when the index values could not be read
    /// or were malformed, while a null Ac or Dc with Complete true just means that value is absent.
    /// </summary>
    internal readonly record struct SettingIndices(
        bool Complete,
        uint? Ac,
        uint? Dc);

    /// <summary>
    /// Mutable accumulator shared by the whole recursive walk; its counters feed the report and
    /// decide whether the status is "Succeeded".
    /// </summary>
    private sealed class EnumerationState
    {
        /// <summary>
        /// Counts keys actually visited; once it reaches MaximumKeys, every further key goes to
        /// SkippedKeyCount instead.
        /// </summary>
        public int EnumeratedKeyCount { get; set; }
        /// <summary>
        /// Any nonzero value here forces the report status to "ReviewRequired".
        /// </summary>
        public int SkippedKeyCount { get; set; }

        /// <summary>
        /// Keyed by the first GUID of a key's path, which for every visited key is the root scheme
        /// GUID passed in by Audit.
        /// </summary>
        public Dictionary<Guid, MutableScheme> Schemes { get; } =
            new();
    }

    private sealed class MutableScheme
    {
        public MutableScheme(Guid schemeGuid)
        {
            SchemeGuid = schemeGuid;
        }

        public Guid SchemeGuid { get; }
        public string? FriendlyName { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// A null subgroup marks a setting found directly under the scheme key (a two-GUID path)
        /// rather than under a subgroup key.
        /// </summary>
        public Dictionary<(Guid? SubgroupGuid, Guid SettingGuid), PowerPlanFileSettingProfile>
            Settings
        { get; } = new();
    }

    // Source files are opened only through this BCL FileShare.Read path.
    private static FileStream OpenReadOnlySource(string path) =>
        new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            FileOptions.SequentialScan);

    // Copy-through hashing the exact same complete stream observed by the audit.
    internal static string HashBoundedStream(
        Stream source,
        Stream? copyTo = null,
        long byteLimit = MaximumFileSizeBytes)
    {
        // Reads source to its end, optionally copying each chunk to copyTo, and returns the
        // lowercase 64-character hex SHA-256 of exactly the bytes read.
        ArgumentNullException.ThrowIfNull(source);

        if (byteLimit <= 0 || byteLimit > MaximumFileSizeBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLimit));
        }

        if (!source.CanRead)
        {
            throw new ArgumentException(
                "The source stream is not readable.",
                nameof(source));
        }

        // Copying a stream onto itself would corrupt the data being hashed, so the same object for
        // both arguments is rejected.
        if (ReferenceEquals(source, copyTo) ||
            (copyTo is not null && !copyTo.CanWrite))
        {
            throw new ArgumentException(
                "The inspection copy must be a separate writable stream.",
                nameof(copyTo));
        }

        byte[] buffer = new byte[65536];
        long total = 0;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        while (true)
        {
            // Asks for at most one byte past the limit, so an oversized source is caught without
            // reading it all; with total already at the limit, requested is 1, and any byte
            // returned pushes total past byteLimit and throws.
            int requested = (int)Math.Min(buffer.Length, byteLimit - total + 1);
            int count = source.Read(buffer, 0, requested);

            if (count == 0)
            {
                break;
            }

            // Also rejects counts a stream should never return; the checked addition turns a long
            // overflow into an OverflowException instead of a wrapped total.
            if (count < 0 || count > requested || checked(total + count) > byteLimit)
            {
                throw new InvalidDataException(
                    "The .pow source exceeds the acquisition byte limit.");
            }

            // The copy is written before hashing and before total is advanced, so copy and hash
            // always see identical chunks in identical order.
            copyTo?.Write(buffer, 0, count);
            hash.AppendData(buffer, 0, count);
            total += count;
        }

        // An empty stream is an error, so ComputeSha256 on an empty file throws as well.
        if (total == 0)
        {
            throw new InvalidDataException("The .pow source is empty.");
        }

        return Convert.ToHexString(hash.GetHashAndReset())
            .ToLowerInvariant();
    }

    // This method intentionally never writes to the original path. Offline
    // export uses only a temporary copy, and the original file is kept read-only
    // with FileShare.Read and verified after the audit.
    
    public PowerPlanFileAuditReport Audit(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Every later check, the temp-copy source and the final rehash all use this one absolute
        // path.
        string fullPath = Path.GetFullPath(path);

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException(
                "The power-plan file was not found.",
                fullPath);
        }

        // The extension test is case-insensitive, so "PLAN.POW" is accepted.
        if (!string.Equals(
            Path.GetExtension(fullPath),
            ".pow",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Only a .pow power-plan file can be audited.");
        }

        using FileStream original = OpenReadOnlySource(fullPath);

        // Length is checked up front, and HashBoundedStream enforces the same limit again while
        // reading, in case the file grows after this check.
        if (original.Length <= 0 ||
            original.Length > MaximumFileSizeBytes)
        {
            throw new InvalidDataException(
                $"The power-plan file size must be between 1 byte and {MaximumFileSizeBytes} bytes.");
        }

        // A fresh GUID in "N" form gives each audit its own directory, so concurrent audits never
        // share a copy.
        string temporaryDirectory = Path.Combine(
            Path.GetTempPath(),
            "MoldsTweaksSuite",
            "PowerPlanAudit",
            Guid.NewGuid().ToString("N"));

        string temporaryCopy = Path.Combine(
            temporaryDirectory,
            "inspection.pow");

        string? copiedHash;

        EnumerationState state = new();

        // Both flags keep their false defaults if the try block throws before setting them.
        bool inspectionCopyChanged = false;
        bool temporaryCopyDeleted = false;

        try
        {
            Directory.CreateDirectory(temporaryDirectory);

            // CreateNew makes the copy fail rather than overwrite anything already at that path;
            // the using block closes the copy before it is reopened for hashing.
            using (FileStream destination = new(
                temporaryCopy,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                65536,
                FileOptions.SequentialScan))
            {
                // This single pass defines the audited content: copiedHash is both the reported
                // Sha256 and the baseline for the final check on the original.
                copiedHash = HashBoundedStream(
                    original,
                    destination,
                    MaximumFileSizeBytes);
            }

            // The audit only changes this private copy's attributes.
            File.SetAttributes(temporaryCopy, FileAttributes.Normal);

            // Rehashing from disk proves the written copy equals the bytes hashed from the source.
            string beforeLoadHash = ComputeSha256(temporaryCopy);

            if (!string.Equals(
                copiedHash,
                beforeLoadHash,
                StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The private .pow inspection copy does not match the source file.");
            }

            // Parsing the header by hand first rejects malformed or non-hive files before Windows
            // is asked to load them.
            Guid rootSchemeGuid = ReadRootSchemeGuid(temporaryCopy);

            using (RegistryKey hive = LoadPrivateHive(temporaryCopy))
            {
                // Starts the walk at depth 0 with a one-GUID path, so the hive's root key is
                // treated as the scheme key itself.
                Enumerate(hive, [rootSchemeGuid], 0, state);
            }

            // Taken after the hive handle is disposed; a difference only sets
            // InspectionCopyChanged and does not affect the status.
            string afterLoadHash = ComputeSha256(temporaryCopy);
            inspectionCopyChanged = !string.Equals(
                beforeLoadHash,
                afterLoadHash,
                StringComparison.Ordinal);
        }
        finally
        {
            // Runs even when parsing or loading throws, so no inspection copy is left behind on
            // failure.
            temporaryCopyDeleted = TryDeleteTemporaryCopy(temporaryDirectory);
        }

        // The original stream is still open here; this opens a second read handle to compare the
        // file as it is now with the audited bytes.
        string finalHash = ComputeSha256(fullPath);
        bool originalUnchanged = string.Equals(
            copiedHash,
            finalHash,
            StringComparison.Ordinal);

        if (!originalUnchanged)
        {
            throw new InvalidDataException(
                "The original .pow file changed while it was being audited.");
        }

        // Sorting schemes by GUID and settings by subgroup then setting GUID makes report order
        // independent of registry enumeration order.
        PowerPlanFileSchemeProfile[] schemes = state.Schemes.Values
            .OrderBy(scheme => scheme.SchemeGuid)
            .Select(scheme => new PowerPlanFileSchemeProfile(
                scheme.SchemeGuid,
                scheme.FriendlyName,
                scheme.Description,
                scheme.Settings.Values
                    .OrderBy(setting => setting.SubgroupGuid)
                    .ThenBy(setting => setting.SettingGuid)
                    .ToArray()))
            .ToArray();

        bool hasAnySettings = schemes.Any(scheme => scheme.Settings.Count > 0);
        // "Succeeded" requires at least one scheme with at least one setting, no skipped keys and
        // a deleted temporary copy.
        bool complete = schemes.Length > 0 &&
            hasAnySettings &&
            state.SkippedKeyCount == 0 &&
            originalUnchanged &&
            temporaryCopyDeleted;

        // FileSizeBytes uses the original stream's position, which after the full hashing pass
        // equals the number of bytes read.
        return new PowerPlanFileAuditReport
        {
            Status = complete ? "Succeeded" : "ReviewRequired",
            FileName = Path.GetFileName(fullPath),
            FileSizeBytes = original.Position,
            Sha256 = copiedHash,
            EnumeratedKeyCount = state.EnumeratedKeyCount,
            SkippedKeyCount = state.SkippedKeyCount,
            Schemes = schemes,
            OriginalFileUnchanged = originalUnchanged,
            InspectionCopyChanged = inspectionCopyChanged,
            TemporaryCopyDeleted = temporaryCopyDeleted,
            WindowsConfigurationChangesMade = false
        };
    }

    /// <summary>
    /// Returns true only when the directory ends up gone; a directory that does not exist counts as
    /// deleted.
    /// </summary>
    private static bool TryDeleteTemporaryCopy(string temporaryDirectory)
    {
        try
        {
            if (!Directory.Exists(temporaryDirectory))
            {
                return true;
            }

            // Attributes are reset first so read-only or similar attributes do not block
            // File.Delete.
            foreach (string file in Directory.EnumerateFiles(
                temporaryDirectory,
                "*",
                SearchOption.TopDirectoryOnly))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            // Only top-level files are deleted, so a leftover subdirectory or any other entry
            // leaves the directory in place and reports false.
            if (Directory.EnumerateFileSystemEntries(temporaryDirectory).Any())
            {
                return false;
            }

            Directory.Delete(temporaryDirectory);
            return true;
        }
        catch (Exception exception)
            when (exception is IOException or
                  UnauthorizedAccessException or
                  System.Security.SecurityException)
        {
            // Cleanup failures become a false result instead of an exception, which Audit reports
            // as TemporaryCopyDeleted = false.
            return false;
        }
    }

    /// <summary>
    /// Depth-first walk that records each key through UpdateSchemeAndSetting before visiting its
    /// children in case-insensitive name order; guidPath holds only the GUID-named keys from the
    /// root down.
    /// </summary>
    private static void Enumerate(
        RegistryKey key,
        IReadOnlyList<Guid> guidPath,
        int depth,
        EnumerationState state)
    {
        // Depths 0 through 16 are visited, so up to 17 levels; keys rejected here are counted as
        // skipped, not silently dropped.
        if (depth > MaximumDepth || state.EnumeratedKeyCount >= MaximumKeys)
        {
            state.SkippedKeyCount++;
            return;
        }

        state.EnumeratedKeyCount++;
        UpdateSchemeAndSetting(key, guidPath, state);

        string[] subKeyNames;

        try
        {
            // A key whose subkeys cannot be listed has already been recorded above, but its
            // subtree is counted as a single skip.
            subKeyNames = key.GetSubKeyNames();
        }
        catch (Exception exception)
            when (exception is System.IO.IOException or
                  UnauthorizedAccessException)
        {
            state.SkippedKeyCount++;
            return;
        }

        // Sorting makes the visit order deterministic, which decides which FriendlyName and
        // duplicate setting are kept first.
        foreach (string name in subKeyNames.OrderBy(
            name => name,
            StringComparer.OrdinalIgnoreCase))
        {
            RegistryKey? child;

            try
            {
                child = key.OpenSubKey(name);
            }
            catch (Exception exception)
                when (exception is System.IO.IOException or
                      UnauthorizedAccessException)
            {
                state.SkippedKeyCount++;
                continue;
            }

            // OpenSubKey can return null for a listed name, for example when the key vanished;
            // that also counts as a skip.
            if (child is null)
            {
                state.SkippedKeyCount++;
                continue;
            }

            using (child)
            {
                IReadOnlyList<Guid> childPath = guidPath;

                // Non-GUID names keep the parent's path, so values under them are read as if they
                // sat on the nearest GUID-named ancestor.
                if (Guid.TryParse(name, out Guid childGuid))
                {
                    childPath = guidPath.Append(childGuid).ToArray();
                }

                Enumerate(child, childPath, depth + 1, state);
            }
        }
    }

    /// <summary>
    /// Turns a key's GUID path into scheme data: one GUID means scheme metadata, two or three mean
    /// a setting, and deeper paths are ignored.
    /// </summary>
    private static void UpdateSchemeAndSetting(
        RegistryKey key,
        IReadOnlyList<Guid> guidPath,
        EnumerationState state)
    {
        if (guidPath.Count == 0)
        {
            return;
        }

        Guid schemeGuid = guidPath[0];

        if (!state.Schemes.TryGetValue(schemeGuid, out MutableScheme? scheme))
        {
            scheme = new MutableScheme(schemeGuid);
            state.Schemes.Add(schemeGuid, scheme);
        }

        // With ??=, the first non-empty name or description found in visit order is kept;
        // FriendlyName falls back to CoFriendlyName.
        if (guidPath.Count == 1)
        {
            scheme.FriendlyName ??= ReadString(key, "FriendlyName") ??
                ReadString(key, "CoFriendlyName");

            scheme.Description ??= ReadString(key, "Description");
            return;
        }

        if (guidPath.Count is not 2 and not 3)
        {
            return;
        }

        // Delegates adapt the key so ReadSettingIndices works on plain functions; values are read
        // without expanding environment variables.
        SettingIndices indices = ReadSettingIndices(
            () => key.GetValueNames(),
            name => key.GetValueKind(name),
            name => key.GetValue(
                name,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames));

        // An unreadable or malformed index marks the audit incomplete.
        if (!indices.Complete)
        {
            state.SkippedKeyCount++;
            return;
        }

        uint? ac = indices.Ac;
        uint? dc = indices.Dc;

        // Real .pow files retain only explicit indices in each setting key and
        // no setting GUID values. Recover the setting GUID from its registry
        // path, then label the safe hex indices conservatively.
        if (!ac.HasValue && !dc.HasValue)
        {
            return;
        }

        // For [scheme, subgroup, setting] the last GUID is the setting and the middle one is the
        // subgroup; for [scheme, setting] the subgroup is null.
        Guid settingGuid = guidPath[^1];
        Guid? subgroupGuid = guidPath.Count == 3 ? guidPath[1] : null;

        PowerPlanSettingMetadata metadata = PowerPlanSettingMetadataCatalog.Resolve(
            subgroupGuid,
            settingGuid);

        PowerPlanFileSettingProfile setting = new(
            subgroupGuid,
            settingGuid,
            metadata.Name,
            metadata.Alias,
            metadata.Unit,
            ac,
            metadata.Describe(ac),
            dc,
            metadata.Describe(dc));

        // Two keys can map to the same (subgroup, setting) pair when non-GUID keys sit between
        // them; the first one visited wins and later ones count as skipped.
        if (!TryAddUniqueSetting(scheme.Settings, setting))
        {
            state.SkippedKeyCount++;
        }
    }

    private static string? ReadString(
        RegistryKey key,
        string valueName)
    {
        // Returns null when the value is missing, is not a string kind, is blank, cleans to
        // nothing, or reading it throws one of the caught exceptions.
        try
        {
            RegistryValueKind kind = key.GetValueKind(valueName);

            if (kind is not RegistryValueKind.String and
                not RegistryValueKind.ExpandString)
            {
                return null;
            }

            string? value = key.GetValue(
                valueName,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Control characters are dropped before truncation, then the result is trimmed; "
            // Balanced\r\n" becomes "Balanced", and at most 512 characters are kept before
            // trimming.
            string cleaned = new string(value
                .Where(character => !char.IsControl(character))
                .Take(MaximumMetadataLength)
                .ToArray()).Trim();

            return cleaned.Length == 0 ? null : cleaned;
        }
        catch (Exception exception)
            when (exception is IOException or
                  UnauthorizedAccessException or
                  System.Security.SecurityException or
                  ArgumentException)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Adds setting under its (subgroup, setting) key only if that key is unused, returning false
    /// instead of throwing on a duplicate.
    /// </summary>
    internal static bool TryAddUniqueSetting(
        IDictionary<
            (Guid? SubgroupGuid, Guid SettingGuid),
            PowerPlanFileSettingProfile> settings,
        PowerPlanFileSettingProfile setting)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(setting);

        (Guid? SubgroupGuid, Guid SettingGuid) key = (
            setting.SubgroupGuid,
            setting.SettingGuid);

        if (settings.ContainsKey(key))
        {
            return false;
        }

        settings.Add(key, setting);
        return true;
    }

    /// <summary>
    /// Reads ACSettingIndex and DCSettingIndex through caller-supplied functions; any listed
    /// failure or malformed value yields Complete = false with both indices null.
    /// </summary>
    internal static SettingIndices ReadSettingIndices(
        Func<string[]> getNames,
        Func<string, RegistryValueKind> getKind,
        Func<string, object?> getValue)
    {
        try
        {
            string[] names = getNames();
            // Local reader: returns null when no value name matches, the value when exactly one
            // DWORD match holds an int, and otherwise throws InvalidDataException, which the outer
            // catch turns into an incomplete result.
            uint? Read(string name)
            {
                // Matching ignores case, so two names differing only in case count as an ambiguous
                // pair and are rejected.
                string[] matches = [.. names.Where(value =>
                    string.Equals(value, name, StringComparison.OrdinalIgnoreCase))];

                if (matches.Length == 0)
                {
                    return null;
                }

                if (matches.Length == 1 &&
                    getKind(matches[0]) == RegistryValueKind.DWord &&
                    getValue(matches[0]) is int value)
                {
                    // DWORDs come back as signed ints; the unchecked cast keeps the bit pattern,
                    // so -1 becomes 4294967295.
                    return unchecked((uint)value);
                }

                throw new InvalidDataException(
                    "Invalid explicit power-setting index.");
            }

            // Although Read is declared above, it is not called until after this check, so a null
            // name list never reaches it.
            if (names is null)
            {
                return new SettingIndices(false, null, null);
            }

            uint? alternatingCurrent = Read("ACSettingIndex");
            uint? directCurrent = Read("DCSettingIndex");
            return new SettingIndices(true, alternatingCurrent, directCurrent);
        }
        catch (Exception exception)
            when (exception is IOException or
                  InvalidDataException or
                  UnauthorizedAccessException or
                  System.Security.SecurityException or
                  ArgumentException or
                  ObjectDisposedException)
        {
            return new SettingIndices(false, null, null);
        }
    }

    /// <summary>
    /// Hashing goes through the same bounded reader, so an empty file or one over 64 MiB throws
    /// here too.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using FileStream stream = OpenReadOnlySource(path);
        return HashBoundedStream(stream, null, MaximumFileSizeBytes);
    }

    /// <summary>
    /// Reads the root key name straight from the hive bytes and returns it as a GUID, throwing
    /// InvalidDataException on any structural mismatch.
    /// </summary>
    private static Guid ReadRootSchemeGuid(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess);
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);

        // The primary signature, the root-cell offset and the root name are
        // verified here before the hive is loaded by Windows.
        if (stream.Length < RegistryHiveHeaderSize + 76)
        {
            throw new InvalidDataException(
                "The .pow Registry hive is truncated.");
        }

        // The first four bytes, read little-endian, must equal the hive signature.
        if (reader.ReadUInt32() != RegistryHiveSignature)
        {
            throw new InvalidDataException(
                "The .pow file does not have a Registry hive header.");
        }

        stream.Position = RootCellOffsetField;

        uint relativeRootOffset = reader.ReadUInt32();
        // The stored root offset counts from the end of the 4096-byte header; a stored 0x20 means
        // absolute offset 0x1020.
        long rootOffset = RegistryHiveHeaderSize + relativeRootOffset;

        if (rootOffset < RegistryHiveHeaderSize ||
            rootOffset > stream.Length - 4)
        {
            throw new InvalidDataException(
                "The .pow Registry hive has an invalid root-cell offset.");
        }

        stream.Position = rootOffset;
        // A cell begins with a 4-byte size stored negative for an allocated cell; the code
        // requires a negative value and uses its magnitude as the cell length.
        int rootSize = reader.ReadInt32();
        long rootLength = -(long)rootSize;

        // A length below 80 bytes cannot hold the size field plus the fixed key fields read below,
        // and the cell must end inside the file.
        if (rootSize >= 0 || rootLength < 4 + 68 + 8 ||
            rootOffset + rootLength > stream.Length)
        {
            throw new InvalidDataException(
                "The .pow Registry hive has an invalid root cell.");
        }

        // Named-key offsets are counted from just past the size field.
        long cellStart = rootOffset + 4;
        stream.Position = cellStart;

        if (reader.ReadUInt16() != NamedKeySignature)
        {
            throw new InvalidDataException(
                "The .pow Registry hive root is not a named-key cell.");
        }

        // The flags word directly follows the two-byte signature; only the compressed-name bit is
        // used, to choose the name encoding.
        ushort keyFlags = reader.ReadUInt16();
        stream.Position = cellStart + NamedKeyNameLengthOffset;
        ushort nameLength = reader.ReadUInt16();

        long nameStart = cellStart + NamedKeyNameOffset;

        // Besides the 512-byte cap, the name must end inside the root cell's own bounds.
        if (nameLength == 0 ||
            nameLength > MaximumRootNameBytes ||
            nameStart + nameLength > rootOffset + rootLength)
        {
            throw new InvalidDataException(
                "The .pow Registry hive root name is invalid.");
        }

        stream.Position = nameStart;
        byte[] nameBytes = reader.ReadBytes(nameLength);

        // A non-compressed name is UTF-16 and needs an even byte count; ReadBytes can also return
        // fewer bytes at end of stream.
        if (nameBytes.Length != nameLength ||
            ((keyFlags & CompressedKeyNameFlag) == 0 && nameLength % 2 != 0))
        {
            throw new InvalidDataException(
                "The .pow Registry hive root name is truncated.");
        }

        // Compressed names store one byte per character; others are UTF-16LE.
        string rawName = (keyFlags & CompressedKeyNameFlag) != 0
            ? Encoding.ASCII.GetString(nameBytes)
            : Encoding.Unicode.GetString(nameBytes);

        string name = rawName.TrimEnd('\0');

        // Only the hyphenated 36-character form without braces is accepted, so "{...}" or a bare
        // 32-digit name is rejected.
        if (!Guid.TryParseExact(name, "D", out Guid rootGuid))
        {
            throw new InvalidDataException(
                "The .pow Registry hive root is not a power-scheme GUID.");
        }

        return rootGuid;
    }

    /// <summary>
    /// Loads the file as an application hive opened for reading and returns a RegistryKey that owns
    /// the native handle, so disposing the key closes the hive.
    /// </summary>
    private static RegistryKey LoadPrivateHive(string path)
    {
        int result = RegLoadAppKey(
            path,
            out nint handle,
            KeyRead,
            RegProcessAppKey,
            0);

        // The nonzero Win32 error code is kept inside the thrown Win32Exception.
        if (result != ErrorSuccess)
        {
            throw new Win32Exception(
                result,
                "The .pow Registry hive could not be opened read-only.");
        }

        // The handle is wrapped immediately so it is released even if creating the RegistryKey
        // fails.
        SafeRegistryHandle safeHandle = new(handle, ownsHandle: true);

        try
        {
            return RegistryKey.FromHandle(
                safeHandle,
                RegistryView.Default);
        }
        catch
        {
            // The handle is disposed only on this failure path; on success, ownership passes to
            // the returned key.
            safeHandle.Dispose();
            throw;
        }
    }

    // This is the native Win32 RegLoadAppKey.
    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16,
        EntryPoint = "RegLoadAppKeyW")]
    private static partial int RegLoadAppKey(
        string file,
        out nint result,
        int desiredAccess,
        int options,
        int reserved);
}
