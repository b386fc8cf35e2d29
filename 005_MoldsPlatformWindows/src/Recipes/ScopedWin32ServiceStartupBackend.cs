/*
 * Limits an inner service Registry backend to one selected service key and its Start value, and
 * optionally routes startup changes through a supplied SCM delegate. Every entry point first
 * builds a context string in ReadContext, which captures service metadata, cross-checks it against
 * the inner backend's context, and serialises identity, context and hash as JSON. Handles keep
 * that string and recompute it around each operation, throwing if it differs. With a changeStart
 * delegate, OpenExisting returns an ScmHandle that never writes through the inner key; otherwise a
 * GuardedHandle forwards to the inner key. On an ScmHandle, each startup change must follow a
 * Read, because the change consumes the frame that Read stores.
 */
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// The selection comes from resolvedSelection when one is given and from scope otherwise, but the
/// changeStart check always uses scope, which defaults to WindowsSearch.
/// </summary>
internal sealed class ScopedWin32ServiceStartupBackend(
    IMoldsServiceRegistryBackend inner,
    Func<Win32ServiceStartupMetadata> captureMetadata,
    Func<string?> qualificationReason,
    Win32ServiceStartupScope scope = Win32ServiceStartupScope.WindowsSearch,
    Func<string, ServiceConfigurationScalars, uint, CancellationToken, ServiceStartTypeChangeObservation>? changeStart = null,
    Win32ServiceStartupSelection? resolvedSelection = null) : IMoldsServiceRegistryBackend
{
    /// <summary>
    /// RequireResolvedSelection accepts no other pending reason on a resolved bundle or updater
    /// selection.
    /// </summary>
    private const string NativeQualificationPendingReason =
        "SCM startup configuration and owned recovery require Native family qualification. No service will be changed.";

    private readonly Win32ServiceStartupSelection _selection = resolvedSelection is null
        ? Win32ServiceStartupSelection.For(scope)
        : RequireResolvedSelection(resolvedSelection);
    private readonly IMoldsServiceRegistryBackend _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    private readonly Func<Win32ServiceStartupMetadata> _capture = captureMetadata
        ?? throw new ArgumentNullException(nameof(captureMetadata));
    private readonly Func<string?> _qualification = qualificationReason
        ?? throw new ArgumentNullException(nameof(qualificationReason));
    /// <summary>
    /// Passing changeStart with a scope outside UsesScm throws during construction, so an
    /// SCM-capable instance exists only for the listed scopes.
    /// </summary>
    private readonly Func<string, ServiceConfigurationScalars, uint, CancellationToken, ServiceStartTypeChangeObservation>? _changeStart =
        changeStart is not null && !UsesScm(scope)
            ? throw new ArgumentOutOfRangeException(nameof(scope), "SCM composition selects only the reviewed startup controls.")
            : changeStart;

    /// <summary>
    /// Accepts SysMain as given, then bundle members found by Id, then the two named updater ids;
    /// every other selection throws ArgumentException.
    /// </summary>
    private static Win32ServiceStartupSelection RequireResolvedSelection(Win32ServiceStartupSelection selection)
    {
        if (selection == Win32ServiceStartupSelection.SysMain)
        {
            return selection;
        }

        // Bundle and updater selections must match their exact, closed
        // recipe identity, derived path and pending reason.
        // No service is opened or queried.
        var bundle = ServiceStartupBundleDefinitions.Find(selection.Id);
        if (bundle is not null)
        {
            // The service name must be one of the bundle's names under ordinal comparison, and the
            // key path must equal the path the bundle derives for that name.
            if (!bundle.ServiceNames.Contains(selection.ServiceName, StringComparer.Ordinal)
                || selection.KeyPath != bundle.KeyPath(selection.ServiceName)
                || selection.PendingReason != NativeQualificationPendingReason)
            {
                throw new ArgumentException("The bundle member selection is malformed.", nameof(selection));
            }

            return selection;
        }

        GoogleUpdaterStartupDefinition updater = selection.Id switch
        {
            "apps.chrome.disable-current-update-service-startup" =>
                GoogleUpdaterStartupDefinitions.For(GoogleUpdaterStartupScope.Service),
            "apps.chrome.disable-current-update-internal-service-startup" =>
                GoogleUpdaterStartupDefinitions.For(GoogleUpdaterStartupScope.InternalService),
            _ => throw new ArgumentException(
                "Only a closed updater selection may be resolved.",
                nameof(selection)),
        };
        // The path is compared as an exact string, so for a service named X only
        // SYSTEM\CurrentControlSet\Services\X passes.
        if (!updater.IsValidServiceName(selection.ServiceName)
            || selection.KeyPath != @"SYSTEM\CurrentControlSet\Services\" + selection.ServiceName
            || selection.PendingReason != NativeQualificationPendingReason)
        {
            throw new ArgumentException("The updater selection is malformed.", nameof(selection));
        }

        return selection;
    }

    // Only the reviewed startup controls use exact SCM composition. The
    // expected values are checked again immediately before the SCM write, so
    // stale or mismatched input cannot begin the exchange.
    internal static bool UsesScm(Win32ServiceStartupScope selected) =>
        selected is
            Win32ServiceStartupScope.WindowsSearch or
            Win32ServiceStartupScope.DiscoveryProvider or
            Win32ServiceStartupScope.DiscoveryPublication or
            Win32ServiceStartupScope.CompatibilityAssistant or
            Win32ServiceStartupScope.SsdpDiscovery or
            Win32ServiceStartupScope.UpnpDeviceHost or
            Win32ServiceStartupScope.AdobeUpdateService or
            Win32ServiceStartupScope.AdobeAcrobatUpdateService or
            Win32ServiceStartupScope.GoogleLegacyUpdateService or
            Win32ServiceStartupScope.GoogleLegacyUpdateMachineService or
            Win32ServiceStartupScope.MozillaMaintenanceService;

    private void RequirePath(string path)
    {
        // Plain string equality is ordinal and case-sensitive, so a path differing only in letter
        // case is rejected.
        if (path != _selection.KeyPath)
        {
            throw new InvalidDataException("Only the exact selected service path is selected.");
        }
    }

    public string ReadContext() => ReadContext(out _);

    /// <summary>
    /// Produces one of three JSON shapes, for residue, an absent key or a present key, and rejects
    /// every other captured state.
    /// </summary>
    private string ReadContext(out Win32ServiceStartupMetadata facts)
    {
        // Any non-null qualification result blocks all access, and the exception carries the
        // selection's pending reason rather than the returned text.
        if (_qualification() is not null)
        {
            throw new InvalidDataException(_selection.PendingReason);
        }

        // The inner context is read before metadata capture and read again at the end of each
        // accepted branch, so a context change during capture fails the call.
        string callerContext = _inner.ReadContext();
        facts = _capture() ?? throw new InvalidDataException("Selected service configuration was not acquired.");
        // Residue means the key existed while type and both start values are missing; the JSON
        // then carries the R and X flags.
        if (facts.RegistryResidue)
        {
            if (facts.ServiceName == _selection.ServiceName
                && facts.KeyExisted
                && facts.Type is null
                && facts.RegistryStart is null
                && facts.ScmStart is null
                && facts.ConfigurationSha256 is { Length: 64 }
                && !string.IsNullOrWhiteSpace(callerContext)
                && callerContext == facts.RegistryContext
                && callerContext == _inner.ReadContext())
            {
                return JsonSerializer.Serialize(
                    new { Id = _selection.Id, P = callerContext, R = true, X = true, C = facts.ConfigurationSha256 });
            }

            throw new InvalidDataException("Selected service residue was not consistently acquired.");
        }

        // An absent key must report no type or start values; the JSON then carries the A flag.
        if (!facts.KeyExisted)
        {
            if (facts.ServiceName == _selection.ServiceName
                && facts.Type is null
                && facts.RegistryStart is null
                && facts.ScmStart is null
                && facts.ConfigurationSha256 is { Length: 64 }
                && !string.IsNullOrWhiteSpace(callerContext)
                && callerContext == facts.RegistryContext
                && callerContext == _inner.ReadContext())
            {
                return JsonSerializer.Serialize(
                    new { Id = _selection.Id, P = callerContext, A = true, C = facts.ConfigurationSha256 });
            }

            throw new InvalidDataException("Selected service absence was not consistently acquired.");
        }

        // A non-null reason from CandidateRejection rejects the captured name, existence, type and
        // Registry start.
        if (_selection.CandidateRejection(facts.ServiceName, facts.KeyExisted, facts.Type, facts.RegistryStart) is { } reason)
        {
            throw new InvalidDataException(reason);
        }

        // Each composed startup selection must confirm that the acquired SCM
        // and Registry startup values agree and carry an uppercase hexadecimal
        // hash of the captured definition.
        if (_changeStart is not null
            && facts.ScmErrorControl is null
            || facts.ScmStart != facts.RegistryStart
            || facts.ConfigurationSha256 is not { Length: 64 } hash
            || hash.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F')))
            || string.IsNullOrWhiteSpace(callerContext)
            || callerContext != facts.RegistryContext
            || callerContext != _inner.ReadContext())
        {
            throw new InvalidDataException("Selected service base configuration or Registry context is incomplete, inconsistent or changed.");
        }

        // Start is not a field of this JSON, so the context compares equal only while id, inner
        // context, type and hash stay the same.
        return JsonSerializer.Serialize(
            new { Id = _selection.Id, P = callerContext, Y = facts.Type, C = facts.ConfigurationSha256 });
    }

    /// <summary>
    /// Reruns the full ReadContext, including metadata capture and two inner context reads, on
    /// every call.
    /// </summary>
    private void RequireContext(string expected)
    {
        if (ReadContext() != expected)
        {
            throw new InvalidDataException("Selected service configuration or execution context changed.");
        }
    }

    private MoldsDynamicRegistryKeySnapshot ValidateStart(MoldsDynamicRegistryKeySnapshot? state)
    {
        if (state is null)
        {
            throw new InvalidDataException("Selected service startup was not acquired.");
        }

        RequirePath(state.KeyPath);
        // Requires exactly one value, named Start, holding an existing DWORD between 2 and 4; for
        // example 3 passes while 1 or 5 throws.
        if (!state.KeyExisted
            || state.Values is not { Count: 1 }
            || state.Values[0] is not { } value
            || value.ValueName != "Start"
            || value.Snapshot is not { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: >= 2 and <= 4 })
        {
            throw new InvalidDataException("Only an existing selected service Start DWORD2..4 is selected.");
        }

        MoldsRegistryBundleTweak.ValidateMaterial(state.Values[0].Snapshot);
        return state;
    }

    public MoldsDynamicRegistryKeySnapshot Read(string path)
    {
        RequirePath(path);
        string context = ReadContext(out var facts);
        // For residue, the inner backend is not read; a snapshot with the key and Start both
        // marked missing is returned instead.
        if (facts.RegistryResidue)
        {
            RequireContext(context);
            return new(
                path,
                false,
                [new("Start", new RegistryValueSnapshot(false, null))]);
        }

        var state = _inner.Read(path);
        // ValidateStart runs if capture or the inner snapshot reports the key as existing, or if
        // the inner read returned null, which then throws; only an agreed absence goes to
        // RequireAbsent.
        var scoped = facts.KeyExisted || state is null || state.KeyExisted
            ? ValidateStart(state)
            : RequireAbsent(state);
        RequireContext(context);
        return scoped;
    }

    private MoldsDynamicRegistryKeySnapshot RequireAbsent(MoldsDynamicRegistryKeySnapshot state)
    {
        RequirePath(state.KeyPath);
        // Each reported value must be marked missing; an empty list passes.
        if (state.Values is null
            || state.Values.Any(static value => value.Snapshot is not { Existed: false }))
        {
            throw new InvalidDataException("An absent selected service cannot report startup material.");
        }

        return state;
    }

    public IMoldsServiceRegistryKey? OpenExisting(string path)
    {
        RequirePath(path);
        string context = ReadContext(out var facts);
        if (facts.RegistryResidue)
        {
            RequireContext(context);
            return null;
        }

        // In SCM mode the inner key is never opened: the snapshot is validated and an ScmHandle
        // holds only the owner, path and context.
        if (_changeStart is not null)
        {
            var observed = _inner.Read(path)
                ?? throw new InvalidDataException("Selected service startup was not acquired.");
            if (!observed.KeyExisted)
            {
                RequireContext(context);
                return null;
            }

            ValidateStart(observed);
            RequireContext(context);
            return new ScmHandle(this, path, context);
        }

        var handle = _inner.OpenExisting(path);
        // A missing inner key returns null without rechecking the context.
        if (handle is null)
        {
            return null;
        }

        try
        {
            RequireContext(context);
            return new GuardedHandle(this, handle, context);
        }
        catch
        {
            // If the context check fails, the freshly opened inner key is disposed before the
            // exception propagates, because no handle takes ownership of it.
            handle.Dispose();
            throw;
        }
    }

    private sealed class ScmHandle(
        ScopedWin32ServiceStartupBackend owner,
        string path,
        string context) : IMoldsServiceRegistryKey
    {
        /// <summary>
        /// Set by Read and cleared by Change and Dispose, so each successful Read allows one
        /// Change.
        /// </summary>
        private ServiceConfigurationScalars? _expected;
        private bool _disposed;

        public MoldsDynamicRegistryKeySnapshot Read()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (owner.ReadContext(out var facts) != context)
            {
                throw new InvalidDataException("Selected service configuration or execution context changed.");
            }

            var state = owner.ValidateStart(owner._inner.Read(path));
            // ValidateStart has already required an existing DWORD between 2 and 4 here, so the
            // non-null accesses and the cast hold.
            var registry = (uint)state.Values[0].Snapshot!.Value!.DWordValue!.Value;
            // Registry and SCM start must both equal the Registry snapshot's Start, and type and
            // error control must be present; together they form the expected frame sent to the SCM
            // delegate.
            if (facts.RegistryStart != registry
                || facts.ScmStart != registry
                || facts.Type is not uint type
                || facts.ScmErrorControl is not uint errorControl)
            {
                throw new InvalidDataException("Selected Start and acquired SCM configuration do not agree.");
            }

            owner.RequireContext(context);
            _expected = new(type, registry, errorControl);
            return state;
        }

        public void WriteStart(int value) => WriteStart(value, CancellationToken.None);

        public void WriteStart(int value, CancellationToken token)
        {
            // Only the selection's DesiredStart is accepted for a forward change.
            if (value != owner._selection.DesiredStart)
            {
                throw new InvalidDataException("Only the selected startup type is requested.");
            }

            Change(value, token);
        }

        /// <summary>
        /// Restoring skips the DesiredStart check and accepts any captured original DWORD between 2
        /// and 4.
        /// </summary>
        public void RestoreStart(RegistryValueSnapshot? original)
        {
            if (original is not
                {
                    Existed: true,
                    Kind: RegistryValueKind.DWord,
                    Value: { DWordValue: >= 2 and <= 4 },
                })
            {
                throw new InvalidDataException("The acquired Win32 Start original is required.");
            }

            MoldsRegistryBundleTweak.ValidateMaterial(original);
            Change(original.Value.DWordValue!.Value, CancellationToken.None);
        }

        private void Change(int requested, CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            token.ThrowIfCancellationRequested();
            var expected = _expected
                ?? throw new InvalidDataException("A fresh selected SCM/Start frame is required before dispatch.");
            // The frame is cleared before dispatch, so a failed or cancelled change still needs a
            // fresh Read before another attempt.
            _expected = null;
            owner.RequireContext(context);
            // The checked conversion throws OverflowException for a negative request instead of
            // wrapping it.
            var observation = owner._changeStart!(
                owner._selection.ServiceName,
                expected,
                checked((uint)requested),
                token);
            // Accepted only for acknowledged readback with no native error or failures, where
            // Before equals the frame and After differs from it only in start type; for a frame
            // with start 3 and a request of 4, After must carry 4 and the frame's type and error
            // control.
            if (observation is not
                {
                    Outcome: ServiceStartTypeChangeOutcome.AppliedScalarReadback,
                    SetterEntered: true,
                    NativeAcknowledged: true,
                    NativeErrorCode: null,
                    Failures.Count: 0,
                    Before: { } before,
                    After: { } after
                }
                || before != expected
                || after != expected with { StartType = checked((uint)requested) })
            {
                // Thrown as an IOException subtype so callers can tell a reported SCM failure
                // apart from other IO errors.
                throw new ScmStartTypeChangeException(observation!);
            }

            // The context is checked again after the change, so a completed change still throws if
            // the service's configuration or context has moved.
            owner.RequireContext(context);
        }

        /// <summary>
        /// Nothing is buffered in this handle, so Flush only verifies that the context still holds.
        /// </summary>
        public void Flush()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            owner.RequireContext(context);
        }

        /// <summary>
        /// Later calls throw ObjectDisposedException, except the WriteStart or RestoreStart checks
        /// that run before Change.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _expected = null;
        }
    }

    // The shared executor catches ordinary IOException only for retryable
    // sharing conflicts. A declared SCM native or readback failure must not be
    // retried, so this type identifies the terminal no-retry fault boundary.
    internal sealed class ScmStartTypeChangeException(ServiceStartTypeChangeObservation observation)
        : IOException("SCM startup configuration did not return complete acknowledged scalar readback and cleanup.")
    {
        /// <summary>
        /// Keeps the rejected observation available to code that catches this exception.
        /// </summary>
        internal ServiceStartTypeChangeObservation Observation { get; } = observation;
    }

    /// <summary>
    /// Wraps an inner key and brackets every inner call with context checks before and after.
    /// </summary>
    private sealed class GuardedHandle(
        ScopedWin32ServiceStartupBackend owner,
        IMoldsServiceRegistryKey inner,
        string context) : IMoldsServiceRegistryKey
    {
        public MoldsDynamicRegistryKeySnapshot Read()
        {
            owner.RequireContext(context);
            var state = owner.ValidateStart(inner.Read());
            owner.RequireContext(context);
            return state;
        }

        public void WriteStart(int value)
        {
            // Accepts only 4, whatever the selection's DesiredStart is.
            if (value != 4)
            {
                throw new InvalidDataException("Only Disabled startup is selected.");
            }

            owner.RequireContext(context);
            inner.WriteStart(value);
            owner.RequireContext(context);
        }

        public void RestoreStart(RegistryValueSnapshot? original)
        {
            if (original is not
                {
                    Existed: true,
                    Kind: RegistryValueKind.DWord,
                    Value: { DWordValue: >= 2 and <= 4 },
                })
            {
                throw new InvalidDataException("The acquired Win32 Start original is required.");
            }

            MoldsRegistryBundleTweak.ValidateMaterial(original);
            owner.RequireContext(context);
            inner.RestoreStart(original);
            owner.RequireContext(context);
        }

        public void Flush()
        {
            owner.RequireContext(context);
            inner.Flush();
            owner.RequireContext(context);
        }

        /// <summary>
        /// There is no disposed flag here, so behaviour after Dispose depends entirely on the inner
        /// key.
        /// </summary>
        public void Dispose() => inner.Dispose();
    }
}
