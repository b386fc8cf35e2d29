/*
 * Turns hibernation off by running powercfg "/hibernate off" and then applying a child registry
 * bundle that sets three DWORD values to 0. Detection and verification both require hibernation to
 * read as off and the bundle to report AlreadyCompliant. The backup stores the hibernation Boolean
 * and the bundle's state together in one JSON payload. Rollback parses that payload strictly,
 * restores the registry first, and only after that issues powercfg on or off; it then re-reads
 * both to confirm the result. Hibernation is read from the HibernateEnabled value, falling back to
 * whether hiberfil.sys exists on the Windows volume.
 */
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Serialized as the parent PayloadJson, and its two property names are the only ones ReadBackup
/// accepts. The Boolean is the hibernation reading taken at capture time.
/// </summary>
internal sealed record MoldsHibernationBackup(bool HibernationWasEnabled, MoldsRegistryBundleState RegistryState);

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsHibernationTweak : ITweak
{
    /// <summary>
    /// Shared by two of the registry targets and by IsHibernationEnabled, so both read the same
    /// key.
    /// </summary>
    private const string PowerKey = @"SYSTEM\CurrentControlSet\Control\Power";
    private readonly MoldsRegistryBundleTweak _registry;
    private readonly WindowsCommandRunner _runner = new();
    /// <summary>
    /// Only RollbackAsync calls these two delegates. Detect, Capture, Apply and Verify use
    /// IsHibernationEnabled and _runner directly, even when the internal constructor supplies
    /// substitutes.
    /// </summary>
    private readonly Func<bool> _rollbackReadHibernation;
    private readonly Func<IReadOnlyList<string>, CancellationToken, ValueTask<WindowsCommandResult>> _rollbackCommand;

    public MoldsHibernationTweak(TweakMetadata metadata)
    {
        Metadata = metadata;
        // The child id ends in ".registry", and ReadBackup labels the nested registry artifact
        // with this same id.
        _registry = new MoldsRegistryBundleTweak(ChildMetadata(metadata), RegistryTargets());
        _rollbackReadHibernation = IsHibernationEnabled;
        // Resolves powercfg.exe from the System folder rather than relying on the search path.
        _rollbackCommand = (arguments, token) => _runner.RunAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe"), arguments, token);
    }

    /// <summary>
    /// Accepts substitute hibernation-read and command delegates, and passes the capture and
    /// restore delegates into the registry bundle. Each delegate is checked for null before any
    /// field is set.
    /// </summary>
    internal MoldsHibernationTweak(
        TweakMetadata metadata,
        Func<bool> readHibernation,
        Func<IReadOnlyList<string>, CancellationToken, ValueTask<WindowsCommandResult>> command,
        Func<MoldsRegistryBundleState> captureRegistry,
        Action<MoldsRegistryBundleState> restoreRegistry)
    {
        ArgumentNullException.ThrowIfNull(readHibernation);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(captureRegistry);
        ArgumentNullException.ThrowIfNull(restoreRegistry);
        Metadata = metadata;
        _rollbackReadHibernation = readHibernation;
        _rollbackCommand = command;
        _registry = new MoldsRegistryBundleTweak(ChildMetadata(metadata), RegistryTargets(), captureRegistry, restoreRegistry);
    }

    /// <summary>
    /// A new array is built per call. Each target expects DWORD 0, and two of them share PowerKey.
    /// </summary>
    private static MoldsRegistryTarget[] RegistryTargets() =>
    [
        new MoldsRegistryTarget(MoldsRegistryHive.LocalMachine, PowerKey, "HibernateEnabled", RegistryValueKind.DWord, 0),
        new MoldsRegistryTarget(MoldsRegistryHive.LocalMachine, PowerKey, "HibernateEnabledDefault", RegistryValueKind.DWord, 0),
        new MoldsRegistryTarget(MoldsRegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System", "HiberbootEnabled", RegistryValueKind.DWord, 0)
    ];

    public TweakMetadata Metadata { get; }

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        var registry = await _registry.DetectAsync(context, cancellationToken);
        // A NotApplicable or Blocked bundle result is returned unchanged, before hibernation is
        // read at all.
        var registryIncomplete = GetIncompleteRegistryDetection(registry);
        if (registryIncomplete is not null) return registryIncomplete;
        // Compliance needs both hibernation off and the registry bundle reporting AlreadyCompliant,
        // which marks its targets as matching.
        if (!IsHibernationEnabled() && registry.Applicability == Applicability.AlreadyCompliant)
            return TweakDetection.AlreadyCompliant("Hibernation is disabled.");
        return TweakDetection.Applicable("Hibernation is enabled or its policy state is not fully disabled.");
    }

    /// <summary>
    /// For example, a Blocked detection comes back as the same object, while Applicable or
    /// AlreadyCompliant yields null.
    /// </summary>
    internal static TweakDetection? GetIncompleteRegistryDetection(TweakDetection registry) =>
        registry.Applicability is Applicability.NotApplicable or Applicability.Blocked ? registry : null;

    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // The bundle's own detection is taken fresh here and handed to its capture; the parent
        // detection is not passed down.
        var registryDetection = await _registry.DetectAsync(context, cancellationToken);
        var registryArtifact = await _registry.CaptureBackupAsync(context, registryDetection, cancellationToken);
        // The payload is deserialized so it nests as a JSON object inside the parent payload, not
        // as an escaped string. A null result throws.
        var registryState = JsonSerializer.Deserialize<MoldsRegistryBundleState>(registryArtifact.PayloadJson)
            ?? throw new InvalidDataException("The hibernation Registry backup could not be read.");
        return new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new MoldsHibernationBackup(IsHibernationEnabled(), registryState)),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["restore"] = "saved-hibernation-boolean-and-selected-registry-state;hiberfile-type-size-contents-not-captured"
            }
        };
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // The command runs before any registry write, so a nonzero exit returns failure with the
        // registry left untouched.
        var command = await _runner.RunAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe"), ["/hibernate", "off"], cancellationToken);
        if (command.ExitCode != 0) return OperationResult.Fail($"powercfg /hibernate off failed: {command.StandardError}");

        // Detection is taken after the command so the bundle applies against the state at that
        // moment.
        var registryDetection = await _registry.DetectAsync(context, cancellationToken);
        var registryResult = await _registry.ApplyAsync(context, registryDetection, cancellationToken);
        return CompleteAfterHibernationCommand(registryResult);
    }

    /// <summary>
    /// Even success only says the changes were requested. Failure warns of a partial change because
    /// the powercfg command has already run.
    /// </summary>
    internal static OperationResult CompleteAfterHibernationCommand(OperationResult registryResult)
    {
        if (!registryResult.Success)
            return OperationResult.Fail("The hibernation-off command completed, but selected Registry changes failed or were blocked. The system may be partially changed. " + registryResult.Message);
        return OperationResult.Ok("The hibernation-off command completed and selected Registry changes were requested. Effective feature behavior is not verified by this result.");
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        var registryDetection = await _registry.DetectAsync(context, cancellationToken);
        // Repeats the Detect test, but a Blocked or NotApplicable bundle state simply fails here.
        if (!IsHibernationEnabled() && registryDetection.Applicability == Applicability.AlreadyCompliant)
            return OperationResult.Ok("Hibernation is disabled and the audited policy state matches.");
        return OperationResult.Fail("Hibernation still appears enabled or the audited policy state does not match.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // ReadBackup sits outside the try, so a malformed or foreign backup throws to the caller
        // instead of becoming a result.
        var (previous, registryBackup) = ReadBackup(backup);
        OperationResult? failure = null;
        try
        {
            var current = _rollbackReadHibernation();
            var registryForAbsoluteState = _registry.ReadLegacyRecoveryState();
            // When both the Boolean and the registry already match the saved state, no write is
            // made, but the final reads below still run.
            var alreadyRestored = current == previous.HibernationWasEnabled &&
                MatchesRegistry(registryForAbsoluteState, previous.RegistryState);
            // Only the case "now on, saved off" is blocked as an external change. "Now off, saved
            // on" falls through and is restored with "/hibernate on".
            if (!alreadyRestored && current != previous.HibernationWasEnabled && current)
            {
                failure = OperationResult.Blocked("Hibernation was changed externally; the newer state was preserved.");
            }
            else if (!alreadyRestored)
            {
                // CancellationToken.None keeps the registry restore and the command from being
                // abandoned halfway through.
                var registryResult = await _registry.RollbackAsync(context, registryBackup, CancellationToken.None);
                if (!registryResult.Success)
                {
                    // BlockedBeforeMutation separates a conflict found before any write from a
                    // restore that failed partway. Either way, powercfg is skipped.
                    failure = registryResult.BlockedBeforeMutation
                        ? OperationResult.Blocked("Selected Registry state conflicts with hibernation recovery; no hibernation command was issued.")
                        : OperationResult.Fail("Selected Registry recovery was incomplete; no hibernation command was issued.");
                }
                else
                {
                    // Runs only after the registry restore succeeded, and sets the saved Boolean
                    // as "on" or "off".
                    var restore = await _rollbackCommand(["/hibernate", previous.HibernationWasEnabled ? "on" : "off"], CancellationToken.None);
                    if (restore.ExitCode != 0) failure = OperationResult.Fail($"Hibernation recovery command failed (exit code {restore.ExitCode}).");
                }
            }
        }
        catch (Exception exception) when (IsRecoveryFailure(exception))
        {
            failure = OperationResult.Fail("Hibernation recovery was incomplete (" + exception.GetType().Name + ").");
        }

        bool? finalValue = null;
        MoldsRegistryBundleState? finalRegistry = null;
        var incomplete = new List<string>();
        // Each final read is caught on its own, so one failing read still lets the other run and
        // be reported.
        try { finalValue = _rollbackReadHibernation(); }
        catch (Exception exception) when (IsRecoveryFailure(exception)) { incomplete.Add("Boolean: " + exception.GetType().Name); }
        try { finalRegistry = _registry.ReadLegacyRecoveryState(); }
        catch (Exception exception) when (IsRecoveryFailure(exception)) { incomplete.Add("Registry: " + exception.GetType().Name); }
        if (incomplete.Count != 0)
            return OperationResult.Fail((failure is null ? "" : failure.Message + " ") + "Hibernation final read was incomplete (" + string.Join(", ", incomplete) + ").");
        if (failure is not null) return failure;
        // Success needs both final reads to equal the saved values, even when no restore step ran.
        return finalValue == previous.HibernationWasEnabled && finalRegistry is not null && MatchesRegistry(finalRegistry, previous.RegistryState)
            ? OperationResult.Ok("The saved hibernation Boolean and selected Registry state were verified. Hiberfile type, size and contents were not restored by this backup.")
            : OperationResult.Fail("The saved hibernation Boolean or selected Registry state does not match the final read; full hiberfile recovery is unavailable.");
    }

    /// <summary>
    /// Accepts only this tweak's id, schema 1, and a JSON object with exactly the two record
    /// properties. The nested registry state is rewrapped as a child artifact with the child id and
    /// the original timestamp, and the bundle's ReadLegacyBackup parses it.
    /// </summary>
    private (MoldsHibernationBackup Backup, BackupArtifact RegistryBackup) ReadBackup(BackupArtifact backup)
    {
        if (backup is null || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) || backup.SchemaVersion != 1)
            throw new InvalidDataException("The hibernation backup identity or schema is unsupported.");
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The hibernation backup must be an object.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // JsonDocument keeps duplicate property names, so the set rejects a repeated name that
            // would otherwise be ambiguous.
            if (property.Name is not (nameof(MoldsHibernationBackup.HibernationWasEnabled) or nameof(MoldsHibernationBackup.RegistryState)) ||
                !names.Add(property.Name))
                throw new InvalidDataException("The hibernation backup fields are ambiguous or unsupported.");
        }
        // A count below 2 means a property is missing. The shape of RegistryState is left for
        // ReadLegacyBackup to check.
        if (names.Count != 2 || root.GetProperty(nameof(MoldsHibernationBackup.HibernationWasEnabled)).ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("The hibernation backup Boolean or Registry state is missing.");
        var registryBackup = new BackupArtifact
        {
            TweakId = _registry.Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = backup.CapturedAtUtc,
            PayloadJson = root.GetProperty(nameof(MoldsHibernationBackup.RegistryState)).GetRawText()
        };
        var registryState = _registry.ReadLegacyBackup(registryBackup);
        return (new MoldsHibernationBackup(root.GetProperty(nameof(MoldsHibernationBackup.HibernationWasEnabled)).GetBoolean(), registryState), registryBackup);
    }

    /// <summary>
    /// Keys must match in count and be found by hive plus case-insensitive path, with equal
    /// existence and value counts. SingleOrDefault throws InvalidOperationException on duplicate
    /// matches, which IsRecoveryFailure treats as a recovery failure.
    /// </summary>
    private static bool MatchesRegistry(
        MoldsRegistryBundleState current,
        MoldsRegistryBundleState original)
    {
        if (current.Keys.Count != original.Keys.Count) return false;
        foreach (var key in original.Keys)
        {
            var matchingKey = current.Keys.SingleOrDefault(candidate =>
                candidate.Hive == key.Hive && string.Equals(candidate.KeyPath, key.KeyPath, StringComparison.OrdinalIgnoreCase));
            if (matchingKey is null || matchingKey.KeyExisted != key.KeyExisted || matchingKey.Values.Count != key.Values.Count)
                return false;
            foreach (var value in key.Values)
            {
                var matchingValue = matchingKey.Values.SingleOrDefault(candidate =>
                    string.Equals(candidate.ValueName, value.ValueName, StringComparison.OrdinalIgnoreCase));
                // Snapshots are compared by their serialized JSON text, so two snapshots are equal
                // only when their serialized forms are identical strings.
                if (matchingValue is null ||
                    JsonSerializer.Serialize(matchingValue.Snapshot) != JsonSerializer.Serialize(value.Snapshot))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// OperationCanceledException is included, so a cancellation during recovery is reported as a
    /// failure rather than thrown.
    /// </summary>
    private static bool IsRecoveryFailure(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException or SecurityException or
            InvalidOperationException or NotSupportedException or JsonException or Win32Exception or
            OperationCanceledException;

    private static bool IsHibernationEnabled()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PowerKey, writable: false);
        // Any nonzero int means enabled. A missing key, a missing value or a non-int value falls
        // through to the hiberfile check.
        if (key?.GetValue("HibernateEnabled") is int value) return value != 0;
        return ReadHiberfileFallback(Environment.GetFolderPath(Environment.SpecialFolder.Windows), File.GetAttributes);
    }

    /// <summary>
    /// For example, "C:\Windows" gives root "C:\" and probes "C:\hiberfil.sys". Any readable
    /// attributes mean a file is present, so the result is true. FileNotFoundException means false,
    /// a directory throws, and other exceptions propagate.
    /// </summary>
    internal static bool ReadHiberfileFallback(string windowsDirectory, Func<string, FileAttributes> readAttributes)
    {
        ArgumentNullException.ThrowIfNull(readAttributes);
        // A relative or blank directory has no reliable volume root, so it throws instead of
        // guessing.
        if (string.IsNullOrWhiteSpace(windowsDirectory) || !Path.IsPathFullyQualified(windowsDirectory))
            throw new InvalidDataException("The Windows volume could not be identified for the hiberfile fallback.");
        var volumeRoot = Path.GetPathRoot(windowsDirectory);
        if (string.IsNullOrEmpty(volumeRoot)) throw new InvalidDataException("The Windows volume could not be identified for the hiberfile fallback.");
        try
        {
            var attributes = readAttributes(Path.Combine(volumeRoot, "hiberfil.sys"));
            if ((attributes & FileAttributes.Directory) != 0) throw new InvalidDataException("The hiberfile fallback target is not a file.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
    }

    /// <summary>
    /// A copy of the parent metadata with only the id changed, for example "x" becomes
    /// "x.registry".
    /// </summary>
    private static TweakMetadata ChildMetadata(TweakMetadata parent) => parent with { Id = parent.Id + ".registry" };
}
