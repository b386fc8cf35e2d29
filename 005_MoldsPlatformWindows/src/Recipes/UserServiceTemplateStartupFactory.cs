/*
 * Limits Registry Start reads and writes to one selected user-service template key, and builds
 * that limit over the native backend from freshly captured template metadata. Each public
 * operation first checks the qualification reason and captures metadata: the Type,
 * UserServiceFlags and DelayedAutoStart values plus the SCM base configuration. It then compares a
 * JSON context string before and after every inner step and throws on any difference. Absent or
 * residue templates get synthetic or null results instead of inner key access. FromAcquired hashes
 * the configuration into that context, so configuration changes are caught as well.
 */
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Execution;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Recipes;
/// <summary>
/// Decorator over another backend: every call re-derives the template context and refuses to
/// proceed if it no longer matches.
/// </summary>
internal class UserServiceTemplateRegistryBackend : IMoldsServiceRegistryBackend
{
    private readonly IMoldsServiceRegistryBackend _inner;
    private readonly UserServiceTemplateSelection _selection;
    /// <summary>
    /// Invoked on every ReadContext, so each context check re-reads Registry and SCM metadata
    /// rather than using a cached copy.
    /// </summary>
    private readonly Func<UserServiceTemplateMetadata> _captureMetadata;
    /// <summary>
    /// Any non-null result blocks all reads; the thrown message is the selection's PendingReason,
    /// not the returned string.
    /// </summary>
    private readonly Func<string> _qualificationReason;
    internal UserServiceTemplateRegistryBackend(
        IMoldsServiceRegistryBackend inner,
        UserServiceTemplateSelection selection,
        Func<UserServiceTemplateMetadata> captureMetadata,
        Func<string> qualificationReason)
    { _inner = inner ?? throw new ArgumentNullException(nameof(inner)); _selection = selection ?? throw new ArgumentNullException(nameof(selection)); _captureMetadata = captureMetadata ?? throw new ArgumentNullException(nameof(captureMetadata)); _qualificationReason = qualificationReason ?? throw new ArgumentNullException(nameof(qualificationReason)); }
    /// <summary>
    /// Ordinal comparison, so a path differing only in letter case is rejected.
    /// </summary>
    private void RequirePath(string path)
    { if (!string.Equals(path, _selection.KeyPath, StringComparison.Ordinal)) throw new InvalidDataException("Only the exact selected user-service template path is selected."); }
    public string ReadContext() => ReadContext(out _);
    /// <summary>
    /// Builds the context string that later calls compare whole. The absent or residue shape
    /// carries only id, context and absence markers. The present shape also carries type, flags and
    /// the configuration hash, so a change in any of them alters the string.
    /// </summary>
    private string ReadContext(out UserServiceTemplateMetadata facts)
    {
        if (_qualificationReason() is not null) throw new InvalidDataException(_selection.PendingReason);
        var context = _inner.ReadContext(); facts = _captureMetadata() ?? throw new InvalidDataException("Template metadata was not acquired.");
        if (string.IsNullOrWhiteSpace(context) || context != facts.RegistryContext) throw new InvalidDataException("Template Registry context changed or was not acquired.");
        // Accepts a residue key, meaning the key exists, SCM has no service, and Type and
        // UserServiceFlags are missing and not malformed. With AllowAbsent it also accepts a
        // missing key.
        if ((_selection.AllowAbsent || facts.KeyExisted) && facts.ScmAbsent && facts.ServiceName == _selection.ServiceName && facts.Type is null && facts.UserServiceFlags is null && !facts.UserServiceFlagsMalformed)
        {
            // Second inner context read detects a change that happened while metadata was being
            // captured.
            if (context != _inner.ReadContext()) throw new InvalidDataException("Template Registry context changed.");
            return facts.KeyExisted
                ? JsonSerializer.Serialize(new { serviceName = _selection.Id, context, absent = true, keyExisted = true })
                : JsonSerializer.Serialize(new { serviceName = _selection.Id, context, absent = true });
        }
        // Anything that is not absent or residue must pass the selection's own rejection check
        // before being described.
        var rejection = _selection.Rejection(facts);
        if (rejection is not null) throw new InvalidDataException(rejection);
        if (context != _inner.ReadContext()) throw new InvalidDataException("Template Registry context changed or was not acquired.");
        return JsonSerializer.Serialize(new { serviceName = _selection.Id, context, type = facts.Type, flags = facts.UserServiceFlags, configuration = facts.ConfigurationSha256 });
    }
    /// <summary>
    /// Re-runs the full ReadContext, including metadata capture, and compares the resulting string
    /// exactly.
    /// </summary>
    private void RequireContext(string expected)
    { if (ReadContext() != expected) throw new InvalidDataException("Template type, flags, definition or execution context changed."); }
    /// <summary>
    /// Accepts only an existing key whose sole value is an existing Start DWORD from 2 to 4; for
    /// example Start=3 passes, while Start=1, a missing Start or an extra value throws.
    /// </summary>
    private MoldsDynamicRegistryKeySnapshot ValidateStart(MoldsDynamicRegistryKeySnapshot value)
    {
        if (value is null) throw new InvalidDataException("Template startup snapshot was not acquired.");
        RequirePath(value.KeyPath);
        if (value.KeyExisted && value.Values?.Count == 1 && value.Values[0] is { ValueName: "Start", Snapshot: { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: >= 2 and <= 4 } })
        {
            MoldsRegistryBundleTweak.ValidateMaterial(value.Values[0].Snapshot);
            return value;
        }
        throw new InvalidDataException("An existing template Start DWORD2..4 must be acquired; no key or default is created.");
    }
    /// <summary>
    /// Absent means neither key nor SCM service; Residue means a bare key remains with no service
    /// and no Type or flags.
    /// </summary>
    private static bool Absent(UserServiceTemplateMetadata facts) => !facts.KeyExisted && facts.ScmAbsent;
    private static bool Residue(UserServiceTemplateMetadata facts)
        => facts.KeyExisted && facts.ScmAbsent && facts.Type is null && facts.UserServiceFlags is null && !facts.UserServiceFlagsMalformed;
    /// <summary>
    /// Residue yields a synthetic snapshot without touching the inner backend. An allowed absent
    /// template passes only if the inner snapshot also reports no key and no existing values.
    /// Everything else goes through ValidateStart. The context is checked again afterwards.
    /// </summary>
    public MoldsDynamicRegistryKeySnapshot Read(string path)
    {
        RequirePath(path);
        var context = ReadContext(out var facts);
        if (Residue(facts))
        {
            RequireContext(context);
            return new MoldsDynamicRegistryKeySnapshot(path, false, [new MoldsRegistryValueState("Start", new(false, null, null))], null, null);
        }
        var snapshot = _inner.Read(path);
        var safe = _selection.AllowAbsent && Absent(facts)
            ? (snapshot is { KeyExisted: false } && snapshot.KeyPath == path && snapshot.Values is not null && snapshot.Values.All(value => value.Snapshot is { Existed: false })
                ? snapshot
                : throw new InvalidDataException("An absent template cannot report startup material."))
            : ValidateStart(snapshot);
        RequireContext(context);
        return safe;
    }
    /// <summary>
    /// Returns null for an allowed absent or residue template, so no handle exists to write
    /// through.
    /// </summary>
    public IMoldsServiceRegistryKey? OpenExisting(string path)
    {
        RequirePath(path);
        var context = ReadContext(out var facts);
        if (_selection.AllowAbsent && Absent(facts) || Residue(facts))
        {
            RequireContext(context);
            return null;
        }
        var inner = _inner.OpenExisting(path);
        if (inner is null) return null;
        // If the post-open context check fails, the inner key is disposed here because no wrapper
        // takes ownership of it.
        try { RequireContext(context); return new GuardedHandle(this, inner, context); }
        catch { inner.Dispose(); throw; }
    }
    /// <summary>
    /// Each operation is bracketed by context checks against the string captured at open, so a
    /// change after opening invalidates every later call.
    /// </summary>
    private sealed class GuardedHandle : IMoldsServiceRegistryKey
    {
        private readonly UserServiceTemplateRegistryBackend _owner;
        private readonly IMoldsServiceRegistryKey _inner;
        private readonly string _context;
        public GuardedHandle(UserServiceTemplateRegistryBackend owner, IMoldsServiceRegistryKey inner, string context)
        { _owner = owner; _inner = inner; _context = context; }
        public MoldsDynamicRegistryKeySnapshot Read() { _owner.RequireContext(_context); var value = _owner.ValidateStart(_inner.Read()); _owner.RequireContext(_context); return value; }
        /// <summary>
        /// Only the value 4 is written, which the message calls the Disabled request.
        /// </summary>
        public void WriteStart(int value) { if (value != 4) throw new InvalidDataException("Only the selected Disabled startup request is allowed."); _owner.RequireContext(_context); _inner.WriteStart(value); _owner.RequireContext(_context); }
        /// <summary>
        /// Restore accepts only the same shape ValidateStart accepts: an existing DWORD from 2 to
        /// 4.
        /// </summary>
        public void RestoreStart(RegistryValueSnapshot original)
        {
            if (original is not { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: >= 2 and <= 4 })
                throw new InvalidDataException("The exact acquired template original is required.");
            MoldsRegistryBundleTweak.ValidateMaterial(original);
            _owner.RequireContext(_context); _inner.RestoreStart(original); _owner.RequireContext(_context);
        }
        public void Flush() { _owner.RequireContext(_context); _inner.Flush(); _owner.RequireContext(_context); }
        /// <summary>
        /// Dispose skips context checks so the key is always released.
        /// </summary>
        public void Dispose() => _inner.Dispose();
    }
}
internal static class UserServiceTemplateStartupFactory
{
    /// <summary>
    /// Message for callers that report the pending qualification state; no template is changed
    /// while qualification is pending.
    /// </summary>
    internal const string FamilyQualificationPendingReason = "User-service template startup (Registry Start) and owned recovery require Native family qualification. No template will be changed.";
    /// <summary>
    /// Binds metadata capture to the native backend so every ReadContext performs a fresh native
    /// read.
    /// </summary>
    internal static UserServiceTemplateRegistryBackend CreateNative(UserServiceTemplateSelection selection, NativeMoldsServiceRegistryBackend backend, Func<string> qualificationReason)
        => new(backend, selection, () => ReadNativeMetadata(backend, selection.ServiceName, selection.KeyPath), qualificationReason);
    internal static UserServiceTemplateMetadata FromAcquired(string serviceName, string registryContext, bool keyExisted, RegistryValueSnapshot type, RegistryValueSnapshot flags, RegistryValueSnapshot delayed, ServiceBaseConfigurationObservation observed)
    {
        // Reinterprets the signed DWORD as unsigned, so -1 becomes 4294967295; a missing or
        // non-DWORD value gives null.
        static uint? Dword(RegistryValueSnapshot state) => state is { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: { } value } ? unchecked((uint)value) : null;
        foreach (var state in new[] { type, flags, delayed }) MoldsRegistryBundleTweak.ValidateMaterial(state);
        if (!keyExisted && (type.Existed || flags.Existed || delayed.Existed)) throw new InvalidDataException("An absent template key cannot carry values.");
        // Flags that exist as another kind give null from Dword, so this flag separates malformed
        // flags from missing ones.
        var malformed = flags.Existed && flags.Kind != RegistryValueKind.DWord;
        // Rejects an observation for another service or one whose completion time precedes its
        // start.
        if (observed is null || observed.ServiceName != serviceName || observed.CompletedAtUtc < observed.StartedAtUtc) throw new InvalidDataException("The selected template base configuration is required.");
        // Without an SCM service the hash covers only the key-existence flag and the three
        // Registry snapshots; ScmType and ScmStart stay unset.
        if (observed.ServiceAbsent) return new(serviceName, keyExisted, Dword(type), Dword(flags), registryContext){UserServiceFlagsMalformed = malformed, ScmAbsent = true, ConfigurationSha256 = BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new { serviceName, keyExisted, type, flags, delayed }))};
        if (!observed.ReadSucceeded || observed.Configuration is not { } c || observed.ErrorCode is not null || observed.IncompleteReason is not null) throw new InvalidDataException("The complete selected template base configuration is required.");
        // A present DelayedAutoStart must be a DWORD of 0 or 1; any other kind or number throws.
        if (delayed.Existed && Dword(delayed) is not (0u or 1u)) throw new InvalidDataException("Delayed-start configuration was not acquired as a known DWORD.");
        // Shared across all Text calls, so the 8192-byte cap applies to the combined query text,
        // counted in the property order below.
        var totalBytes = 0;
        object Text(ServiceConfigurationText text, bool multi, bool required)
        {
            if (text is null || text.IsMultiString != multi) throw new InvalidDataException("Template base-query text was incomplete.");
            var bytes = text.CopyQueryBytes();
            totalBytes = totalBytes + bytes.Length;
            // Lengths must be even (UTF-16). Null text must have no bytes and be optional.
            // Non-null text must end in two zero bytes, and required text must hold more than that
            // terminator. For example, "A" as 41 00 00 00 passes, while a bare 00 00 fails for the
            // binary path.
            if (totalBytes > 8192 || bytes.Length % sizeof(char) != 0 || (text.IsNull ? bytes.Length != 0 || required : bytes.Length < 2 || bytes[^1] != 0 || bytes[^2] != 0 || (required && bytes.Length == 2)))
                throw new InvalidDataException("Template base-query text exceeded its bounded representation.");
            return new { isNull = text.IsNull, isMultiString = text.IsMultiString, bytesBase64 = Convert.ToBase64String(bytes) };
        }
        // The hash fingerprints scalars, all five texts as base64 bytes, and the raw delayed and
        // flags snapshots.
        var configuration = BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new
        {
            serviceType = c.Scalars.ServiceType,
            errorControl = c.Scalars.ErrorControl,
            tagId = c.TagId,
            binary = Text(c.BinaryPath, false, true),
            loadOrderGroup = Text(c.LoadOrderGroup, false, false),
            dependencies = Text(c.Dependencies, true, false),
            serviceStartName = Text(c.ServiceStartName, false, false),
            displayName = Text(c.DisplayName, false, false),
            delayedAutoStart = delayed,
            userServiceFlags = flags,
        }));
        return new(serviceName, keyExisted, Dword(type), Dword(flags), registryContext)
        {
            UserServiceFlagsMalformed = malformed,
            ScmType = c.Scalars.ServiceType,
            ScmStart = c.Scalars.StartType,
            ConfigurationSha256 = configuration
        };
    }
    internal static UserServiceTemplateMetadata ReadNativeMetadata(NativeMoldsServiceRegistryBackend backend, string serviceName, string keyPath)
    {
        // Only a 64-bit process is accepted, so Registry access is not redirected to a 32-bit
        // view.
        if (!Environment.Is64BitProcess) throw new InvalidDataException("The qualified Registry64 process context is required.");
        var context = backend.ReadContext();
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services", false) ?? throw new InvalidDataException("The Services root could not be acquired.");
        var binding = NativeSystemRegistryNameBinding.Acquire("SYSTEM\\CurrentControlSet\\Services", root);
        using var key = root.OpenSubKey(binding.RelativeLeaf(keyPath), false);
        // Verifies through native handle queries that the root, and the leaf if opened, still have
        // the bound names.
        void Validate() { binding.ValidateServicesRoot(root.Name, NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None)); if (key is not null) binding.ValidateLeaf(keyPath, key.Name, NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None)); }
        // When the key is missing, each value reads as not existing.
        RegistryValueSnapshot Capture(string name) => key is null ? new(false, default, null) : ExactRegistryValueStore.Capture(key, name);
        // Values and the SCM query sit between two name validations, so a key renamed or replaced
        // during capture is detected.
        Validate(); var type = Capture("Type"); var flags = Capture("UserServiceFlags"); var delayed = Capture("DelayedAutoStart"); var observed = WindowsServiceStatusProbe.ReadBaseConfigurationDetails(serviceName, default);
        Validate(); if (backend.ReadContext() != context) throw new InvalidDataException("Template metadata execution context changed.");
        // Key existence is taken from whether the read-only open succeeded.
        return FromAcquired(serviceName, context, key is not null, type, flags, delayed, observed);
    }
}
