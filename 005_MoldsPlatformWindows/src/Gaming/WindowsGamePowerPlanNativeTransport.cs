/*
 * Reads, checks and changes Windows power plans: a user's source plan and an inactive temporary
 * copy of it. Each observation reads an account and machine context, the active scheme, the source
 * content and the temporary plan's security and content, then reads the context and active scheme
 * again and throws if either moved. Remove, edit and select all take a frozen expected
 * observation. They re-observe and compare it once before and once after the beforeDispatch
 * callback, call entered, issue one native call and then observe again with no token.
 * NativeGamePowerPort supplies the registry, WMI and powrprof calls behind the port interface.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Execution;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gaming;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsGamePowerPlanNativeTransport : IGamePowerPlanEditTransport, IGamePowerPlanObservationTransport, IGamePowerPlanSelectionTransport
{
    /// <summary>
    /// Reported as the status when the native call throws instead of returning a code, so callers
    /// still get a status and the exception's type name.
    /// </summary>
    private const uint UnknownStatus = 0xFFFFFFFF;
    private readonly IClock _clock;
    private readonly IGamePowerNativePort _port;

    internal WindowsGamePowerPlanNativeTransport(IClock clock, IGamePowerNativePort? port = null)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // With no port given, every transport shares the one static NativeGamePowerPort.
        _port = port ?? NativeGamePowerPort.Instance;
    }

    internal IGamePowerNativePort Port => _port;
    /// <summary>
    /// Hands the creation transport the native duplicate call and pointer helpers: reading a Guid
    /// from a returned pointer, LocalFree and FreeHGlobal. It also hands over RemoveCreated, so the
    /// creation path can delete a temporary plan through the same checked sequence.
    /// </summary>
    internal WindowsGamePowerPlanCreationTransport CreateCreationTransport()
        => new(
            _clock,
            this,
            _port.Duplicate,
            pointer => Marshal.PtrToStructure<Guid>(pointer),
            pointer => NativeGamePowerPort.LocalFree(pointer),
            pointer => Marshal.FreeHGlobal(pointer),
            RemoveCreated);

    /// <summary>
    /// Deletes the temporary plan only if it exists and is not the active scheme. Deleting the
    /// active plan would leave the selection on a missing scheme.
    /// </summary>
    internal GamePowerCreationReply RemoveCreated(GamePowerCreationObservation expected, Action beforeDispatch, Action entered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        var original = GamePowerPlanCreationTweak.FreezeSnapshot(expected, expected.SourceGuid, expected.TemporaryGuid);
        if (original.Temporary is null || original.ActiveSchemeGuid == original.TemporaryGuid) throw new InvalidDataException("Only an existing inactive temporary plan is removed.");
        // This first comparison runs before beforeDispatch, and the second runs after it. A change
        // made while the callback ran is still caught, and the second result becomes the reported
        // before-state.
        Same(original, token);
        beforeDispatch();
        token.ThrowIfCancellationRequested();
        var before = Same(original, token);
        token.ThrowIfCancellationRequested();
        entered();
        var status = Invoke(() => _port.Delete(original.TemporaryGuid));
        // The after-state is read with a default token, so a cancellation that arrives after the
        // delete cannot stop the reply from describing the new state.
        var after = Observe(original.SourceGuid, original.TemporaryGuid, default);
        return new(before, after, true, status.Status, false, status.Evidence);
    }

    /// <summary>
    /// Writes one field of the inactive temporary plan: its friendly name (NUL-terminated UTF-16)
    /// or one AC index (a 4-byte DWORD). As with removal, the snapshot is compared before and after
    /// beforeDispatch, and the after-state is read without a token.
    /// </summary>
    public GamePowerCreationReply Edit(GamePowerCreationObservation expected, GamePowerEditField field, PowerPolicyRawValue value, Action beforeDispatch, Action entered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        var original = GamePowerPlanCreationTweak.FreezeSnapshot(expected, expected.SourceGuid, expected.TemporaryGuid);
        if (original.Temporary is null || original.ActiveSchemeGuid == original.TemporaryGuid) throw new InvalidDataException("Only an existing inactive temporary plan is edited.");
        // A malformed Base64 string throws FormatException here, before any observation or
        // callback runs.
        var bytes = Convert.FromBase64String(value.BytesBase64);
        // A field names either the friendly name or one AC setting, never both, and the value must
        // have that field's native shape.
        var nameField = field.FriendlyName && field.Subgroup is null && field.Setting is null
            && value.NativeType is null && bytes.Length is >= 2 and <= 1024 && bytes.Length % 2 == 0 && bytes[^1] == 0 && bytes[^2] == 0;
        // Example: NativeType 4 with bytes 02 00 00 00 passes, and ReadUInt32LittleEndian below
        // turns it into 2. A name such as "A" is 41 00 00 00: an even length with a final zero
        // code unit. The 1024-byte cap allows at most 511 characters plus the terminator.
        var acField = !field.FriendlyName && field.Subgroup is { } subgroup && subgroup != Guid.Empty && field.Setting is { } setting && setting != Guid.Empty
            && value.NativeType == 4 && bytes.Length == 4;
        if (!nameField && !acField) throw new InvalidDataException("The edit field and its value do not have a supported native shape.");
        Same(original, token);
        beforeDispatch();
        token.ThrowIfCancellationRequested();
        var before = Same(original, token);
        token.ThrowIfCancellationRequested();
        entered();
        // The two shapes cannot both hold, because one needs FriendlyName set and the other needs
        // it clear. Once the name shape is false, the AC branch has already proven that Subgroup
        // and Setting are non-null.
        var status = nameField
            ? Invoke(() => _port.WriteFriendlyName(original.TemporaryGuid, bytes))
            : Invoke(() => _port.WriteAcIndex(original.TemporaryGuid, field.Subgroup!.Value, field.Setting!.Value, BinaryPrimitives.ReadUInt32LittleEndian(bytes)));
        var after = Observe(original.SourceGuid, original.TemporaryGuid, default);
        return new(before, after, true, status.Status, false, status.Evidence);
    }

    /// <summary>
    /// A zero status gives no evidence, and a nonzero status is tagged with the name
    /// Win32Exception. Any thrown exception except OutOfMemoryException becomes UnknownStatus plus
    /// the exception's type name.
    /// </summary>
    private static (uint Status, string? Evidence) Invoke(Func<uint> call)
    {
        try { var status = call(); return (status, status == 0 ? null : nameof(Win32Exception)); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return (UnknownStatus, exception.GetType().Name); }
    }

    private static string H(string value) => BoundResourceMutationEvidence.Hash(value);
    /// <summary>
    /// The namespace name is upper-cased before hashing, so registry paths that differ only in case
    /// give the same space. It is combined with the account domain SID hash.
    /// </summary>
    private static string Space(GamePowerNativeContext context) => H("power-scheme-namespace:" + context.NamespaceName.ToUpperInvariant() + ":" + context.AccountDomainSidSha256);
    private GamePowerNativeContext Context(CancellationToken token)
    {
        var value = _port.ReadContext(token) ?? throw new InvalidDataException("The power-plan context was not acquired.");
        // Each hash must pass the RegistryAccountContextObservation.Hash check. The namespace must
        // be non-blank, free of control characters and under the native HKLM SYSTEM root, ending
        // at Power\User\PowerSchemes. Only the two ends are fixed, so the control-set segment
        // between them may vary.
        if (!RegistryAccountContextObservation.Hash(value.MachineSha256) || !RegistryAccountContextObservation.Hash(value.ExecutionSidSha256) || !RegistryAccountContextObservation.Hash(value.AccountDomainSidSha256) || !RegistryAccountContextObservation.Hash(value.BootSha256) || string.IsNullOrWhiteSpace(value.NamespaceName) || value.NamespaceName.Any(char.IsControl) || !value.NamespaceName.StartsWith(@"\REGISTRY\MACHINE\SYSTEM\", StringComparison.OrdinalIgnoreCase) || !value.NamespaceName.EndsWith(@"\Control\Power\User\PowerSchemes", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The acquired power-plan context is incomplete or outside the power-scheme namespace.");
        return value;
    }
    private (GamePowerCreationObservation Observation, GamePowerNativeContext Context) ObserveCore(Guid source, Guid temporary, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Distinct non-empty GUIDs are required, because every later hash and the temporary-plan
        // checks assume two different schemes.
        if (source == Guid.Empty || temporary == Guid.Empty || source == temporary) throw new ArgumentException("Distinct exact source and temporary plans are required.");
        var acquired = _clock.UtcNow.ToUniversalTime();
        var context = Context(token); var space = Space(context); var active = _port.ReadActiveScheme(); var content = _port.ReadContent(source, token); GamePowerCreatedObject? baseline = null;
        // When the temporary scheme does not exist, baseline stays null. Remove, edit and select
        // then find no Temporary on the snapshot and refuse. Both identifiers mix the space with
        // the GUID, and the backing hash also mixes in the content hash.
        if (_port.SchemeExists(temporary)) { var security = _port.ReadSecurity(temporary, token); var tempContent = _port.ReadContent(temporary, token); baseline = new(H("power-scheme-instance:" + space + ":" + temporary.ToString("D")), security, H("power-clone-backing:" + space + ":" + temporary.ToString("D") + ":" + tempContent.ContentSha256), tempContent); }
        // A second read of the context and active scheme frames the whole acquisition. A logon,
        // boot or selection change in the middle of it makes the observation throw rather than mix
        // two states.
        if (Context(token) != context || _port.ReadActiveScheme() != active) throw new InvalidDataException("The power-plan context or active selection changed during acquisition.");
        token.ThrowIfCancellationRequested();
        // The two clock readings bracket the acquisition, and the context is returned beside the
        // observation so ObserveSelection can reuse its SID hashes.
        return (new(new GamePowerCreationContext(context.MachineSha256, context.ExecutionSidSha256, context.BootSha256, space), source, temporary, H("power-source:" + space + ":" + source.ToString("D")), active, content, baseline, acquired, _clock.UtcNow.ToUniversalTime()), context);
    }
    public GamePowerCreationObservation Observe(Guid source, Guid temporary, CancellationToken token)
    {
        var value = ObserveCore(source, temporary, token).Observation; return GamePowerPlanCreationTweak.FreezeSnapshot(value, source, temporary);
    }
    GamePowerSelectionObservation IGamePowerPlanSelectionTransport.Observe(Guid source, Guid temporary, CancellationToken token) => ObserveSelection(source, temporary, token);
    /// <summary>
    /// The outer timestamp is taken before ObserveCore's own, so the selection window encloses the
    /// frame's window. The selection record pairs the active GUID with the execution and domain SID
    /// hashes and a hash bound to this namespace.
    /// </summary>
    internal GamePowerSelectionObservation ObserveSelection(Guid source, Guid temporary, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var acquired = _clock.UtcNow.ToUniversalTime();
        var (observation, context) = ObserveCore(source, temporary, token);
        var selection = new Molds.Core.Power.PowerSchemeSelectionObservation(observation.ActiveSchemeGuid, new(context.ExecutionSidSha256, context.AccountDomainSidSha256, H("power-active-selection:" + Space(context))));
        return GamePowerPlanSelectionTweak.FreezeObservation(new(observation, selection, acquired, _clock.UtcNow.ToUniversalTime()), source, temporary);
    }
    /// <summary>
    /// Compares by Fingerprint, not by reference, and returns the fresh observation so the caller
    /// reports current rather than expected data.
    /// </summary>
    private GamePowerCreationObservation Same(GamePowerCreationObservation expected, CancellationToken token) { var current = Observe(expected.SourceGuid, expected.TemporaryGuid, token); if (GamePowerPlanCreationTweak.Fingerprint(current) != GamePowerPlanCreationTweak.Fingerprint(expected)) throw new InvalidDataException("The acquired power plans, context or selection changed before dispatch."); return current; }
    /// <summary>
    /// Unlike removal and editing, selection does not reject a temporary plan that is already
    /// active. The target only has to be one of the two acquired plans.
    /// </summary>
    public GamePowerSelectionReply Select(GamePowerSelectionObservation expected, Guid target, Action beforeDispatch, Action entered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        var source = expected.Frame.SourceGuid;
        var temporary = expected.Frame.TemporaryGuid;
        var frame = GamePowerPlanSelectionTweak.FreezeObservation(expected, source, temporary);
        if (target != source && target != temporary) throw new InvalidDataException("Only the acquired source or temporary plan can be selected.");
        if (frame.Frame.Temporary is null) throw new InvalidDataException("Selection requires the acquired temporary plan.");
        SameSelection(frame, token);
        beforeDispatch();
        token.ThrowIfCancellationRequested();
        var before = SameSelection(frame, token);
        token.ThrowIfCancellationRequested();
        entered();
        var write = Invoke(() => _port.SetActive(target));
        var after = ObserveSelection(source, temporary, default);
        return new(before, after, true, write.Status, write.Evidence);
    }
    /// <summary>
    /// Both the frame fingerprint and the selection record must match. A plan change or an account
    /// change alone is enough to stop the write.
    /// </summary>
    private GamePowerSelectionObservation SameSelection(GamePowerSelectionObservation expected, CancellationToken token) { var current = ObserveSelection(expected.Frame.SourceGuid, expected.Frame.TemporaryGuid, token); if (GamePowerPlanCreationTweak.Fingerprint(current.Frame) != GamePowerPlanCreationTweak.Fingerprint(expected.Frame) || current.Selection != expected.Selection) throw new InvalidDataException("The acquired selection, plans or account context changed before dispatch."); return current; }
}
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeGamePowerPort : IGamePowerNativePort
{
    private const string SchemesPath = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    /// <summary>
    /// The root key argument is reserved, and every call here passes 0. On success,
    /// PowerDuplicateScheme allocates the new scheme's GUID and stores its address in destination.
    /// That is why the creation transport receives LocalFree.
    /// </summary>
    [DllImport("powrprof.dll")] private static extern uint PowerDuplicateScheme(IntPtr rootPowerKey, in Guid source, ref IntPtr destination);
    /// <summary>
    /// Null subgroup and setting pointers make this write the scheme's own friendly name, with
    /// bufferSize counted in bytes including the terminator.
    /// </summary>
    [DllImport("powrprof.dll")] private static extern uint PowerWriteFriendlyName(IntPtr rootPowerKey, in Guid scheme, IntPtr subgroup, IntPtr setting, byte[] buffer, uint bufferSize);
    [DllImport("powrprof.dll")] private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, in Guid scheme, in Guid subgroup, in Guid setting, uint value);
    [DllImport("powrprof.dll")] private static extern uint PowerSetActiveScheme(IntPtr rootPowerKey, in Guid scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerDeleteScheme(IntPtr rootPowerKey, in Guid scheme);
    [DllImport("kernel32.dll", EntryPoint = "LocalFree")] private static extern IntPtr LocalFreeNative(IntPtr memory);
    private readonly WindowsPowerPlanReader _reader = new();
    internal static readonly NativeGamePowerPort Instance = new();

    public GamePowerNativeContext ReadContext(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var account = RegistryAccountContextReader.AcquireNative() ?? throw new InvalidDataException("The execution account was not acquired.");
        account.Validate();
        // The 64-bit view keeps a 32-bit process from being redirected to a different SOFTWARE
        // hive when reading MachineGuid.
        using var local = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var schemes = local.OpenSubKey(SchemesPath, false) ?? throw new InvalidDataException("The power-scheme namespace is unavailable.");
        // The name is read from the open key's handle, not taken from SchemesPath, so Context
        // validates the path the key actually resolved to.
        var namespaceName = NativeRegistryKeyNameReader.Read(schemes.Handle, token);
        using var cryptography = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
        if (cryptography?.GetValue("MachineGuid") is not string machine || string.IsNullOrWhiteSpace(machine)) throw new InvalidDataException("The machine identity is unavailable.");
        if (WmiBcdBooleanElementPort.ReadKernelBootIdentifier() is not { } boot) throw new InvalidDataException("The running boot entry identity is unavailable.");
        // The machine hash binds the trimmed, upper-cased MachineGuid to the upper-cased computer
        // name, so a change to either gives a different context.
        return new(BoundResourceMutationEvidence.Hash("machine:" + machine.Trim().ToUpperInvariant() + ":" + Environment.MachineName.ToUpperInvariant()), account.ExecutionSidSha256, account.AccountDomainSidSha256, BoundResourceMutationEvidence.Hash("boot-entry:" + boot.ToString("D")), namespaceName);
    }
    public Guid ReadActiveScheme() => WindowsPowerPlanReader.ReadActiveSchemeGuid();
    public bool SchemeExists(Guid scheme) => _reader.SchemeExists(scheme);
    public PowerSchemeContentObservation ReadContent(Guid scheme, CancellationToken token) => _reader.ObserveContent(scheme, token);
    public string ReadSecurity(Guid scheme, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        // Opened read-only with ExecuteKey rights, and a missing key throws. ObserveCore only
        // calls this after SchemeExists returned true, so a plan removed between the two reads
        // surfaces as an error.
        using var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes\" + scheme.ToString("D"), Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey) ?? throw new InvalidDataException("The temporary plan's key is absent.");
        // Hashes the binary descriptor for owner, group and DACL, so any change to who may touch
        // the temporary plan changes the fingerprint. Convert.ToHexString gives upper-case hex.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(key.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner | System.Security.AccessControl.AccessControlSections.Group).GetSecurityDescriptorBinaryForm()));
    }
    /// <summary>
    /// The buffer is passed whole, so its length must already include the two-byte terminator,
    /// which Edit enforces.
    /// </summary>
    public uint WriteFriendlyName(Guid scheme, byte[] nullTerminatedUtf16) => PowerWriteFriendlyName(0, scheme, IntPtr.Zero, IntPtr.Zero, nullTerminatedUtf16, (uint)nullTerminatedUtf16.Length);
    public uint WriteAcIndex(Guid scheme, Guid subgroup, Guid setting, uint value) => PowerWriteACValueIndex(0, scheme, subgroup, setting, value);
    public uint SetActive(Guid scheme) => PowerSetActiveScheme(0, scheme);
    public uint Delete(Guid scheme) => PowerDeleteScheme(0, scheme);
    public uint Duplicate(IntPtr rootPowerKey, in Guid source, ref IntPtr destination) => PowerDuplicateScheme(rootPowerKey, source, ref destination);
    /// <summary>
    /// The explicit interface member only forwards, so both paths reach the same P/Invoke.
    /// </summary>
    uint IGamePowerNativePort.Duplicate(IntPtr rootPowerKey, in Guid source, ref IntPtr destination) => Duplicate(rootPowerKey, source, ref destination);
    /// <summary>
    /// If no range is read, any value is allowed. Otherwise the bounds are inclusive: with range
    /// (0, 100), 100 passes and 101 fails.
    /// </summary>
    public bool AcValueAllowed(Guid subgroup, Guid setting, uint value) => WindowsPowerPlanReader.ReadSelectedValueRange(subgroup, setting) is not { } allowed || value >= allowed.Item1 && value <= allowed.Item2;
    internal static void LocalFree(IntPtr pointer) => LocalFreeNative(pointer);
}
