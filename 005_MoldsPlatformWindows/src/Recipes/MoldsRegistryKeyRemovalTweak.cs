/*
 * Deletes a fixed list of HKLM key trees and can rebuild them exactly from a JSON snapshot. The
 * constructor fixes the path list. For three known candidate ids it also rewrites the metadata and
 * insists on an exact path set; for those ids every operation returns Blocked or throws, and
 * rollback only validates the backup. For other ids, CaptureBackupAsync walks each tree
 * recursively into node records, ApplyAsync deletes the trees, and RollbackAsync checks the
 * payload against the declared paths, deletes what is present, rebuilds each saved tree and
 * recaptures it to compare. Comparison ignores order and the case of names, but is exact on value
 * kinds and data.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Security;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Removes machine Registry key trees with an exact subtree backup and rollback.
/// The named context-menu candidates whose authoritative tree views are not
/// qualified keep their backup and rollback contracts, but detection and
/// execution are unavailable for them.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsRegistryKeyRemovalTweak : ITweak
{
    /// <summary>
    /// The three ids below switch the instance into a blocked mode. Any TweakMetadata carrying one
    /// of them is rewritten by the constructor, and every operation below checks Metadata.Id
    /// against them before doing any Registry work.
    /// </summary>
    internal const string HidePinStartId = "molds.appearance.hide-pin-start";
    internal const string HidePinStartDescription =
        "Pin to Start context-menu customization. Current Windows behavior and exact recovery are unverified; changes are unavailable.";
    /// <summary>
    /// Returned as the Blocked reason and the exception message for the Pin to Start id, in
    /// detection, backup, apply, verify and rollback alike.
    /// </summary>
    internal const string HidePinStartLimitation =
        "The current Windows consumers of these handler registrations and exact contextual tree recovery are not qualified. " +
        "This option remains available for research, but no mutation is admitted.";
    internal const string HideShareId = "molds.appearance.hide-share";
    internal const string HideShareDescription =
        "Share context-menu customization. Current menu behavior and exact recovery are unverified; changes are unavailable.";
    internal const string HideShareLimitation =
        "The current Windows consumers of the two historical sharing-handler registrations and exact contextual tree recovery are not qualified. " +
        "This option remains available for research, but no mutation is admitted.";
    internal const string HideLibraryId = "molds.appearance.hide-library";
    internal const string HideLibraryDescription =
        "Include in Library context-menu customization. Current menu behavior and exact recovery are unverified; changes are unavailable.";
    internal const string HideLibraryLimitation =
        "The current Windows consumer of the historical Library Location registration and exact contextual tree recovery are not qualified. " +
        "This option remains available for research, but no mutation is admitted.";

    /// <summary>
    /// The HKLM-relative key paths, in caller order. They are copied to an array, so later changes
    /// to the caller's collection do not reach this instance.
    /// </summary>
    private readonly IReadOnlyList<string> _paths;
    /// <summary>
    /// Used only by the rollback pre-check. The public constructor supplies PathExists; the
    /// internal one lets a caller substitute its own presence check. DetectAsync and VerifyAsync
    /// always call PathExists directly.
    /// </summary>
    private readonly Func<string, bool> _readPresenceForRestore;

    public MoldsRegistryKeyRemovalTweak(
        TweakMetadata metadata,
        IReadOnlyCollection<string> paths) : this(metadata, paths, PathExists)
    {
    }

    /// <summary>
    /// Throws ArgumentNullException for a null delegate, metadata or path collection, and
    /// ArgumentException for an empty path list or a wrong path set for one of the three blocked
    /// ids.
    /// </summary>
    internal MoldsRegistryKeyRemovalTweak(
        TweakMetadata metadata,
        IReadOnlyCollection<string> paths,
        Func<string, bool> readPresenceForRestore)
    {
        ArgumentNullException.ThrowIfNull(readPresenceForRestore);
        _readPresenceForRestore = readPresenceForRestore;
        ArgumentNullException.ThrowIfNull(metadata);
        // The Restrict helpers keep Id, so the Metadata.Id checks in every later method still find
        // the blocked ids after the rewrite.
        Metadata = metadata.Id == HidePinStartId ? RestrictPinStartMetadata(metadata)
            : metadata.Id == HideShareId ? RestrictShareMetadata(metadata)
            : metadata.Id == HideLibraryId ? RestrictLibraryMetadata(metadata)
            : metadata;
        ArgumentNullException.ThrowIfNull(paths);

        // An empty list would make DetectAsync report compliant and VerifyAsync report success
        // without looking at the Registry, so it is rejected here.
        if (paths.Count == 0)
        {
            throw new ArgumentException("At least one Registry key is required.", nameof(paths));
        }
        _paths = paths.ToArray();

        if (Metadata.Id == HideLibraryId)
        {
            // Path comparison is ordinal and ignores case, so a different casing of the one
            // historical path is accepted.
            if (_paths.Count != 1 ||
                !string.Equals(
                    _paths[0],
                    @"SOFTWARE\Classes\Folder\shellex\ContextMenuHandlers\Library Location",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "The unavailable Library candidate requires the single historical handler path.",
                    nameof(paths));
            }
        }

        if (Metadata.Id == HideShareId)
        {
            HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase)
            {
                @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\ModernSharing",
                @"SOFTWARE\Classes\AllFilesystemObjects\shellex\ContextMenuHandlers\ModernSharing"
            };
            // Three checks together force the exact set: equal count, every entry known, and no
            // case-insensitive duplicates. For example, the two ModernSharing paths given twice
            // each would pass the first two checks but fail the distinct count, which would be 2
            // against a count of 4.
            if (_paths.Count != expected.Count
                || _paths.Any(path => !expected.Contains(path))
                || _paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Count)
            {
                throw new ArgumentException(
                    "The unavailable Share candidate requires the two historical handler paths.",
                    nameof(paths));
            }
        }

        if (Metadata.Id == HidePinStartId)
        {
            HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase)
            {
                @"SOFTWARE\Classes\exefile\shellex\ContextMenuHandlers\PintoStartScreen",
                @"SOFTWARE\Classes\Folder\shellex\ContextMenuHandlers\PintoStartScreen",
                @"SOFTWARE\Classes\Microsoft.Website\shellex\ContextMenuHandlers\PintoStartScreen",
                @"SOFTWARE\Classes\mscfile\shellex\ContextMenuHandlers\PintoStartScreen"
            };
            // The same three-way check as for Share, here over four paths; a list holding three of
            // them plus one repeat fails the distinct count (3 against 4).
            if (_paths.Count != expected.Count
                || _paths.Any(path => !expected.Contains(path))
                || _paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Count)
            {
                throw new ArgumentException(
                    "The unavailable Pin to Start candidate requires the four historical handler paths.",
                    nameof(paths));
            }
        }
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// For an ordinary id, reports Applicable when at least one key exists and AlreadyCompliant
    /// only when every key is absent. Blocked ids return before the cancellation check.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (Metadata.Id == HidePinStartId)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(HidePinStartLimitation));
        }
        if (Metadata.Id == HideShareId)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(HideShareLimitation));
        }
        if (Metadata.Id == HideLibraryId)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(HideLibraryLimitation));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Each existence test opens the key read-only under HKLM. An empty key still counts as
        // present, because only the key itself is tested.
        return ValueTask.FromResult(_paths.Any(PathExists)
            ? TweakDetection.Applicable(Metadata.Name + " is available.")
            : TweakDetection.AlreadyCompliant(Metadata.Name + " is already enabled."));
    }

    /// <summary>
    /// Throws InvalidOperationException for the blocked ids, so no artifact for those ids can come
    /// from this method. For other ids the whole capture runs synchronously before the completed
    /// ValueTask is returned.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (Metadata.Id == HidePinStartId)
        {
            throw new InvalidOperationException(HidePinStartLimitation);
        }
        if (Metadata.Id == HideShareId)
        {
            throw new InvalidOperationException(HideShareLimitation);
        }
        if (Metadata.Id == HideLibraryId)
        {
            throw new InvalidOperationException(HideLibraryLimitation);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A target whose key is missing is stored with a null tree. Rollback reads that null as
        // meaning the key should end up deleted.
        MoldsRegistryTreeTargetSnapshot[] targets = _paths.Select(path =>
        {
            using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, writable: false);
            // The root node is named after the last path component, which ReadTreeBackup later
            // requires to match the declared leaf.
            return new MoldsRegistryTreeTargetSnapshot(
                path,
                key is null ? null : CaptureNode(key, GetLeaf(path)));
        }).ToArray();
        // The payload holds the snapshots in _paths order. ReadTreeBackup does not depend on that
        // order, but it does require one entry per declared path.
        string payload = JsonSerializer.Serialize(new MoldsRegistryTreeBackup(targets));
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = payload,
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["restore"] = "exact-registry-subtree"
            }
        });
    }

    /// <summary>
    /// Deletes each declared tree in order. Paths are not checked against the detection that is
    /// passed in.
    /// </summary>
    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (Metadata.Id == HidePinStartId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(HidePinStartLimitation));
        }
        if (Metadata.Id == HideShareId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(HideShareLimitation));
        }
        if (Metadata.Id == HideLibraryId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(HideLibraryLimitation));
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // When a later path throws, the trees deleted before it stay deleted and the result is
            // Fail. The artifact from CaptureBackupAsync still describes all paths, so rollback
            // can rebuild them.
            foreach (string path in _paths)
            {
                // With throwOnMissingSubKey set to false, a key that is already absent is a no-op
                // rather than an error, so a repeated apply succeeds.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
            }
            return ValueTask.FromResult(OperationResult.Ok(Metadata.Name + " was applied."));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Registry key removal failed: " + exception.Message));
        }
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (Metadata.Id == HidePinStartId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(HidePinStartLimitation));
        }
        if (Metadata.Id == HideShareId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(HideShareLimitation));
        }
        if (Metadata.Id == HideLibraryId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(HideLibraryLimitation));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Succeeds only when no declared key can be opened. The message names context-menu handler
        // keys whatever the tweak's id.
        return ValueTask.FromResult(_paths.All(path => !PathExists(path))
            ? OperationResult.Ok("The requested context-menu handler keys are absent.")
            : OperationResult.Fail("At least one requested context-menu handler key is still present."));
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // Blocked ids still parse and validate the backup, so a malformed or foreign artifact
        // throws InvalidDataException instead of yielding Blocked.
        if (Metadata.Id == HidePinStartId)
        {
            _ = ReadTreeBackup(backup);
            return ValueTask.FromResult(OperationResult.Blocked(HidePinStartLimitation));
        }
        if (Metadata.Id == HideShareId)
        {
            _ = ReadTreeBackup(backup);
            return ValueTask.FromResult(OperationResult.Blocked(HideShareLimitation));
        }
        if (Metadata.Id == HideLibraryId)
        {
            _ = ReadTreeBackup(backup);
            return ValueTask.FromResult(OperationResult.Blocked(HideLibraryLimitation));
        }

        // Parsing happens before the policy check and before any write, so a bad artifact never
        // causes a partial restore.
        MoldsRegistryTreeBackup captured = ReadTreeBackup(backup);
        // When the context asks for comparison and any declared key exists now, the method stops
        // before deleting anything, which keeps a key that was created after the apply.
        if (GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context) && _paths.Any(_readPresenceForRestore))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Restore remains incomplete because a removed context-menu key was recreated. " +
                "The current key was preserved; the saved trees were not restored."));
        }

        try
        {
            // Each target is fully replaced. The current tree is deleted first, so keys or values
            // added since the capture do not survive into the restored tree.
            foreach (MoldsRegistryTreeTargetSnapshot target in captured.Targets)
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(target.Path, throwOnMissingSubKey: false);
                // A null tree means the key was absent at capture time, so deleting it is the
                // whole restore for that target.
                if (target.Tree is not null)
                {
                    // For the path "A\B\C" the parent is "A\B". CreateSubKey opens that parent or
                    // creates it if it is missing, and RestoreNode then creates "C" beneath it.
                    string parentPath = GetParent(target.Path);
                    using RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(parentPath, writable: true)
                        ?? throw new InvalidOperationException($"Registry parent '{parentPath}' could not be opened.");
                    RestoreNode(parent, target.Tree);
                }
            }
            // Each tree is captured again from the Registry and compared with the snapshot, so Ok
            // means the live state was read back and matched, not only that the writes were
            // issued.
            bool verified = captured.Targets.All(target => TreeMatches(target.Path, target.Tree));
            return ValueTask.FromResult(verified
                ? OperationResult.Ok("The exact previous Registry handler trees were restored and verified.")
                : OperationResult.Fail("The Registry handler trees did not match the exact backup after restore."));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Exact Registry subtree restore failed: " + exception.Message));
        }
    }

    /// <summary>
    /// The with expression copies the incoming record and replaces only these members. The
    /// Obsolete, Diagnostic and NonReversible settings replace whatever the caller declared for
    /// Share.
    /// </summary>
    private static TweakMetadata RestrictShareMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Obsolete,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.NonReversible,
        Description = HideShareDescription,
        Evidence = new[]
        {
            "The selected machine sharing-handler registrations were characterized historically; current menu consumers and effective reach are unverified.",
            "Merged user/machine registration context, fresh tree ownership and exact contextual subtree recovery are not qualified."
        }
    };

    /// <summary>
    /// Same replacement as the Share helper, with the Pin to Start description and evidence.
    /// </summary>
    private static TweakMetadata RestrictPinStartMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Obsolete,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.NonReversible,
        Description = HidePinStartDescription,
        Evidence = new[]
        {
            "The selected handler registrations were characterized historically; their current Windows consumers and effective menu reach are unverified.",
            "Fresh tree ownership, authoritative view and exact contextual subtree recovery are not qualified."
        }
    };

    /// <summary>
    /// Same replacement as the other two helpers, with the Library description and evidence.
    /// </summary>
    private static TweakMetadata RestrictLibraryMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Obsolete,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.NonReversible,
        Description = HideLibraryDescription,
        Evidence = new[]
        {
            "The selected Library Location registration was characterized historically; its current Windows consumer and effective menu reach are unverified.",
            "Fresh tree ownership, authoritative merged-view scope and exact contextual subtree recovery are not qualified."
        }
    };

    /// <summary>
    /// Returns only a backup that covers exactly the declared paths, and throws
    /// InvalidDataException for anything else, including JSON that cannot be parsed.
    /// </summary>
    internal MoldsRegistryTreeBackup ReadTreeBackup(BackupArtifact backup)
    {
        // The artifact must carry this instance's id, so a backup taken for another tweak cannot
        // be replayed here, even when its paths overlap.
        if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The Registry subtree backup identity or schema is unsupported.");
        }
        HashSet<string> declared = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in _paths)
        {
            // Each declared path must be non-empty, free of NUL, have no empty segment (for
            // example "A\\B" or a trailing backslash), contain a backslash after the first
            // character so that GetParent succeeds, and be unique ignoring case.
            if (string.IsNullOrEmpty(path) || path.Contains('\0') ||
                path.Split('\\').Any(string.IsNullOrEmpty) || path.LastIndexOf('\\') <= 0 ||
                !declared.Add(path))
            {
                throw new InvalidDataException("The declared Registry subtree scope is ambiguous.");
            }
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(backup.PayloadJson);
            JsonElement root = document.RootElement;
            // The field list is passed to RequireFields for the root before "Targets" is read.
            MoldsRegistryBundleTweak.RequireFields(root, new[] { "Targets" });
            JsonElement targets = root.GetProperty("Targets");
            // The length must equal the declared count. Every entry must also be a declared path
            // seen once, so N distinct declared entries out of N declared paths means each path
            // appears exactly once.
            if (targets.ValueKind != JsonValueKind.Array || targets.GetArrayLength() != declared.Count)
            {
                throw new InvalidDataException("The Registry subtree backup must contain the complete declared scope.");
            }
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            List<MoldsRegistryTreeTargetSnapshot> snapshots = new();
            foreach (JsonElement element in targets.EnumerateArray())
            {
                MoldsRegistryBundleTweak.RequireFields(element, new[] { "Path", "Tree" });
                string path = ReadName(element.GetProperty("Path"), allowEmpty: false);
                if (!declared.Contains(path) || !seen.Add(path))
                {
                    throw new InvalidDataException("The Registry subtree backup contains an undeclared or duplicate target.");
                }
                JsonElement rawTree = element.GetProperty("Tree");
                // A JSON null is kept as a null tree, meaning the key was absent when captured.
                // Any other value is parsed recursively by ReadNode.
                MoldsRegistryTreeNode? tree = rawTree.ValueKind == JsonValueKind.Null ? null : ReadNode(rawTree);
                // For "A\B\C" the root node must be named "C" in any case. Otherwise the restore
                // would create a key under a different name inside the parent.
                if (tree is not null && !string.Equals(tree.Name, GetLeaf(path), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The Registry subtree root does not match the declared leaf.");
                }
                snapshots.Add(new MoldsRegistryTreeTargetSnapshot(path, tree));
            }
            return new MoldsRegistryTreeBackup(snapshots.ToArray());
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The Registry subtree backup material could not be read.", exception);
        }
    }

    /// <summary>
    /// Parses one node and its children recursively. Names of values and of children must be unique
    /// ignoring case, matching the way the Registry treats names.
    /// </summary>
    private static MoldsRegistryTreeNode ReadNode(JsonElement raw)
    {
        MoldsRegistryBundleTweak.RequireFields(raw, new[] { "Name", "Values", "Children" });
        string name = ReadName(raw.GetProperty("Name"), allowEmpty: false);
        // A backslash in a name would make CreateSubKey in RestoreNode create nested keys, so each
        // node name must be a single component.
        if (name.Contains('\\'))
        {
            throw new InvalidDataException("A Registry subtree node must be a single key component.");
        }
        JsonElement values = raw.GetProperty("Values");
        JsonElement children = raw.GetProperty("Children");
        if (values.ValueKind != JsonValueKind.Array || children.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Registry subtree values and children must be complete arrays.");
        }
        HashSet<string> valueOrdinals = new(StringComparer.OrdinalIgnoreCase);
        List<MoldsRegistryTreeValue> capturedValues = new();
        foreach (JsonElement element in values.EnumerateArray())
        {
            MoldsRegistryBundleTweak.RequireFields(element, new[] { "Name", "Kind", "Value" });
            // An empty value name is allowed because it denotes the key's default value. Key names
            // passed to ReadName do not allow it.
            string valueName = ReadName(element.GetProperty("Name"), allowEmpty: true);
            if (!valueOrdinals.Add(valueName))
            {
                throw new InvalidDataException("A Registry subtree contains duplicate value names.");
            }
            JsonElement rawKind = element.GetProperty("Kind");
            // The kind must be a JSON number that fits in an int. It is then cast to
            // RegistryValueKind without a range check here, and the value is passed to
            // ValidateMaterial.
            if (rawKind.ValueKind != JsonValueKind.Number || !rawKind.TryGetInt32(out int kindNumber))
            {
                throw new InvalidDataException("The acquired Registry value kind must be an integer.");
            }
            JsonElement rawValue = element.GetProperty("Value");
            // All five value slots are named in the field list, including those that are null for
            // the value's kind.
            MoldsRegistryBundleTweak.RequireFields(rawValue, new[]
            {
                nameof(RegistryCapturedValue.StringValue),
                nameof(RegistryCapturedValue.DWordValue),
                nameof(RegistryCapturedValue.QWordValue),
                nameof(RegistryCapturedValue.MultiStringValue),
                nameof(RegistryCapturedValue.BinaryBase64)
            });
            RegistryCapturedValue captured = JsonSerializer.Deserialize<RegistryCapturedValue>(rawValue)
                ?? throw new InvalidDataException("The acquired Registry value material is missing.");
            MoldsRegistryBundleTweak.ValidateMaterial(new RegistryValueSnapshot(
                true,
                (RegistryValueKind)kindNumber,
                captured));
            // The value is added only after ValidateMaterial has returned without throwing for its
            // kind and data.
            capturedValues.Add(new MoldsRegistryTreeValue(valueName, (RegistryValueKind)kindNumber, captured));
        }
        HashSet<string> childOrdinals = new(StringComparer.OrdinalIgnoreCase);
        List<MoldsRegistryTreeNode> capturedChildren = new();
        foreach (JsonElement element in children.EnumerateArray())
        {
            MoldsRegistryTreeNode child = ReadNode(element);
            if (!childOrdinals.Add(child.Name))
            {
                throw new InvalidDataException("A Registry subtree contains duplicate child names.");
            }
            capturedChildren.Add(child);
        }
        return new MoldsRegistryTreeNode(name, capturedValues.ToArray(), capturedChildren.ToArray());
    }

    private static string ReadName(JsonElement raw, bool allowEmpty)
    {
        if (raw.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("An acquired Registry name must be a string.");
        }
        string value = raw.GetString()!;
        // The && binds before ||, so an empty name is rejected only when allowEmpty is false, and
        // a name containing NUL is always rejected.
        if (!allowEmpty && value.Length == 0 || value.Contains('\0'))
        {
            throw new InvalidDataException("An acquired Registry name is empty or ambiguous.");
        }
        return value;
    }

    private static bool PathExists(string path)
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, writable: false);
        return key is not null;
    }

    /// <summary>
    /// Records values in the order the Registry lists them, then recurses into each child under its
    /// own name. Comparisons later ignore this order.
    /// </summary>
    private static MoldsRegistryTreeNode CaptureNode(RegistryKey key, string name)
    {
        MoldsRegistryTreeValue[] values = key.GetValueNames().Select(valueName =>
        {
            RegistryValueKind kind = key.GetValueKind(valueName);
            // DoNotExpandEnvironmentNames returns ExpandString data with its %variables%
            // unexpanded, so the stored text is what restore writes back.
            object? raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return new MoldsRegistryTreeValue(valueName, kind, CaptureValue(kind, raw));
        }).ToArray();
        MoldsRegistryTreeNode[] children = key.GetSubKeyNames().Select(childName =>
        {
            using RegistryKey child = key.OpenSubKey(childName, writable: false)
                ?? throw new InvalidOperationException($"Registry child '{childName}' disappeared during backup.");
            return CaptureNode(child, childName);
        }).ToArray();
        return new MoldsRegistryTreeNode(name, values, children);
    }

    /// <summary>
    /// CreateSubKey opens an existing key or creates a new one. Rollback deletes the target first,
    /// so this normally builds from empty.
    /// </summary>
    private static void RestoreNode(RegistryKey parent, MoldsRegistryTreeNode node)
    {
        using RegistryKey key = parent.CreateSubKey(node.Name, writable: true)
            ?? throw new InvalidOperationException($"Registry key '{node.Name}' could not be restored.");
        foreach (MoldsRegistryTreeValue value in node.Values)
        {
            // The stored kind is passed explicitly, so ExpandString and None are written back as
            // those kinds and not inferred from the .NET type.
            key.SetValue(value.Name, RestoreValue(value.Kind, value.Value), value.Kind);
        }
        foreach (MoldsRegistryTreeNode child in node.Children)
        {
            RestoreNode(key, child);
        }
        key.Flush();
    }

    /// <summary>
    /// A null expectation succeeds only when the key is absent. Otherwise the live key is captured
    /// again under the path's leaf name and compared structurally.
    /// </summary>
    private static bool TreeMatches(string path, MoldsRegistryTreeNode? expected)
    {
        using RegistryKey? actual = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, writable: false);
        if (expected is null)
        {
            return actual is null;
        }
        return actual is not null && LogicalTreeEquals(CaptureNode(actual, GetLeaf(path)), expected);
    }

    /// <summary>
    /// Two null nodes are equal and one null node is not. Names compare ignoring case, and each
    /// value and child name must match exactly one counterpart.
    /// </summary>
    internal static bool LogicalTreeEquals(MoldsRegistryTreeNode? actual, MoldsRegistryTreeNode? expected)
    {
        if (actual is null || expected is null)
        {
            return actual is null && expected is null;
        }
        if (!IsTreeComponent(actual.Name) || !IsTreeComponent(expected.Name) ||
            !string.Equals(actual.Name, expected.Name, StringComparison.OrdinalIgnoreCase) ||
            actual.Values is null || expected.Values is null || actual.Children is null || expected.Children is null ||
            actual.Values.Count != expected.Values.Count || actual.Children.Count != expected.Children.Count)
        {
            return false;
        }
        try
        {
            Dictionary<string, MoldsRegistryTreeValue> expectedValues = new(StringComparer.OrdinalIgnoreCase);
            foreach (MoldsRegistryTreeValue value in expected.Values)
            {
                // A case-insensitive duplicate in the expected values makes TryAdd fail, so such a
                // tree is never equal to anything.
                if (value is null || value.Name is null || value.Name.Contains('\0') || !expectedValues.TryAdd(value.Name, value))
                {
                    return false;
                }
                MoldsRegistryBundleTweak.ValidateMaterial(new RegistryValueSnapshot(
                    true,
                    value.Kind,
                    value.Value));
            }
            foreach (MoldsRegistryTreeValue value in actual.Values)
            {
                // Remove both looks up the value and takes it out, so an actual list holding one
                // name twice cannot match it twice.
                if (value is null || value.Name is null || value.Name.Contains('\0') || !expectedValues.Remove(value.Name, out MoldsRegistryTreeValue? expectedValue))
                {
                    return false;
                }
                MoldsRegistryBundleTweak.ValidateMaterial(new RegistryValueSnapshot(
                    true,
                    value.Kind,
                    value.Value));
                // Kinds must be identical: a String and an ExpandString with the same text are not
                // equal.
                if (value.Kind != expectedValue.Kind || !LogicalTreeValueEquals(value.Kind, value.Value, expectedValue.Value))
                {
                    return false;
                }
            }
            Dictionary<string, MoldsRegistryTreeNode> expectedChildren = new(StringComparer.OrdinalIgnoreCase);
            foreach (MoldsRegistryTreeNode child in expected.Children)
            {
                if (child is null || !IsTreeComponent(child.Name) || !expectedChildren.TryAdd(child.Name, child))
                {
                    return false;
                }
            }
            foreach (MoldsRegistryTreeNode child in actual.Children)
            {
                if (child is null || !IsTreeComponent(child.Name) ||
                    !expectedChildren.Remove(child.Name, out MoldsRegistryTreeNode? expectedChild) ||
                    !LogicalTreeEquals(child, expectedChild))
                {
                    return false;
                }
            }
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static bool IsTreeComponent(string? name) =>
        !string.IsNullOrEmpty(name) && !name.Contains('\0') && !name.Contains('\\');

    /// <summary>
    /// Strings compare ordinally, so case differences in data count. For example, "On" and "on"
    /// differ, while the names of values and keys do not. Any kind not listed is never equal.
    /// </summary>
    private static bool LogicalTreeValueEquals(
        RegistryValueKind kind,
        RegistryCapturedValue actual,
        RegistryCapturedValue expected) => kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString =>
                string.Equals(actual.StringValue, expected.StringValue, StringComparison.Ordinal),
            RegistryValueKind.DWord => actual.DWordValue == expected.DWordValue,
            RegistryValueKind.QWord => actual.QWordValue == expected.QWordValue,
            RegistryValueKind.MultiString => actual.MultiStringValue.AsSpan().SequenceEqual(expected.MultiStringValue, StringComparer.Ordinal),
            RegistryValueKind.Binary or RegistryValueKind.None =>
                Convert.FromBase64String(actual.BinaryBase64).AsSpan().SequenceEqual(Convert.FromBase64String(expected.BinaryBase64)),
            _ => false
        };

    /// <summary>
    /// The when guards require the .NET type that Registry.GetValue returns for each kind: int for
    /// DWord, long for QWord, string[] for MultiString, byte[] for Binary and None. Anything else,
    /// including other kinds, throws NotSupportedException and stops the backup.
    /// </summary>
    private static RegistryCapturedValue CaptureValue(RegistryValueKind kind, object? value) => kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString when value is string s =>
            new RegistryCapturedValue(s, null, null, null, null),
        RegistryValueKind.DWord when value is int d => new RegistryCapturedValue(null, d, null, null, null),
        RegistryValueKind.QWord when value is long q => new RegistryCapturedValue(null, null, q, null, null),
        RegistryValueKind.MultiString when value is string[] items => new RegistryCapturedValue(null, null, null, items, null),
        RegistryValueKind.None or RegistryValueKind.Binary when value is byte[] bytes =>
            new RegistryCapturedValue(null, null, null, null, Convert.ToBase64String(bytes)),
        _ => throw new NotSupportedException($"Registry value kind '{kind}' is not supported by exact subtree backup.")
    };

    /// <summary>
    /// A missing slot falls back to an empty or zero value of the right kind instead of failing the
    /// restore.
    /// </summary>
    private static object RestoreValue(RegistryValueKind kind, RegistryCapturedValue value) => kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => value.StringValue ?? string.Empty,
        RegistryValueKind.DWord => value.DWordValue ?? 0,
        RegistryValueKind.QWord => value.QWordValue ?? 0L,
        RegistryValueKind.MultiString => value.MultiStringValue ?? Array.Empty<string>(),
        RegistryValueKind.None or RegistryValueKind.Binary => Convert.FromBase64String(value.BinaryBase64 ?? string.Empty),
        _ => throw new NotSupportedException($"Registry value kind '{kind}' is not supported by exact subtree restore.")
    };

    /// <summary>
    /// "A\B\C" gives "C"; a path without a backslash is returned whole.
    /// </summary>
    private static string GetLeaf(string path)
    {
        int separator = path.LastIndexOf('\\');
        return separator < 0 ? path : path[(separator + 1)..];
    }

    /// <summary>
    /// "A\B\C" gives "A\B". A path with no backslash, or one only at index 0, throws, which
    /// ReadTreeBackup rules out in advance for declared paths.
    /// </summary>
    private static string GetParent(string path)
    {
        int separator = path.LastIndexOf('\\');
        if (separator <= 0)
        {
            throw new InvalidOperationException($"Registry path '{path}' has no parent.");
        }
        return path[..separator];
    }
}
