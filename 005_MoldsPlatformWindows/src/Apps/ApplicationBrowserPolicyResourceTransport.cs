/*
 * Creates, removes and writes values under browser-policy keys in the 64-bit local-machine
 * registry, and refuses any path or context outside three fixed key selections. Container work
 * runs from the recorded create and restore methods into MutateContainer. MutateContainer reads
 * the key, checks it against the expected state, dispatches through an injected session and reads
 * back. HasAcquiredCreation and HasAcquiredRemoval then prove the result, and each step is
 * recorded as mutation evidence. Value writes go through Update with a separate injected session.
 * Every observation passes through FreezeContainer or Freeze, which validate scope, hashes and
 * name lists and return sorted read-only copies for later comparisons.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

internal sealed class ApplicationBrowserPolicyResourceTransport : IApplicationBrowserPolicyResourceTransport
{
    /// <summary>
    /// Kind tag stored with acquired-object evidence; ReadCreationObject rejects any object whose
    /// Kind differs, so changing this string makes earlier recorded creations unreadable.
    /// </summary>
    internal const string ContainerObjectKind = "apps-browser-policy-container-v1";
    private const string BraveKey = "SOFTWARE\\Policies\\BraveSoftware\\Brave";
    private const string EdgeKey = "SOFTWARE\\Policies\\Microsoft\\Edge";
    private const string EdgeUpdateKey = "SOFTWARE\\Policies\\Microsoft\\EdgeUpdate";
    private const string BraveRecipeId = "apps.optimize-brave";
    private const string PoliciesKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies";
    private const string NativePoliciesKey = "\\REGISTRY\\MACHINE\\SOFTWARE\\Policies";
    /// <summary>
    /// Fixed digests for the absent and present-empty container states, recomputed on each access;
    /// restore records absence with the first and creation or restore start with the second.
    /// </summary>
    internal static string ContainerAbsentHash => BoundResourceMutationEvidence.Hash("browser-policy-container-absent-v1");
    internal static string ContainerPresentHash => BoundResourceMutationEvidence.Hash("browser-policy-container-present-empty-v1");

    /// <summary>
    /// Duplicate properties, missing required constructor parameters and unknown members all fail
    /// as JsonException, which ReadCreationObject turns into InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions ContainerJson = new()
    {
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// True only when the constructor received a container session factory; without it every
    /// container operation fails in OpenContainer.
    /// </summary>
    internal bool HasContainerTransport => _openContainer is not null;

    /// <summary>
    /// Only replies passing HasAcquiredCreation are serialized, so stored evidence always describes
    /// a new empty leaf under an unchanged parent.
    /// </summary>
    internal static ResourceMutationAcquiredObject CreationObject(ApplicationBrowserPolicyContainerReply creation)
    {
        if (!HasAcquiredCreation(creation))
            throw new InvalidDataException("Container creation output is not acquired.");
        return new(ContainerObjectKind, JsonSerializer.Serialize(creation, ContainerJson));
    }

    /// <summary>
    /// Kind and payload length (1 to 8192 characters) are checked before parsing. The parsed reply
    /// is re-proved, and both sides are re-frozen against Before's path and context so the result
    /// carries sorted read-only name lists.
    /// </summary>
    internal static ApplicationBrowserPolicyContainerReply ReadCreationObject(ResourceMutationAcquiredObject acquired)
    {
        if (acquired is null || acquired.Kind != ContainerObjectKind || acquired.PayloadJson is not { Length: > 0 and <= 8192 })
            throw new InvalidDataException("Container object evidence is missing or outside its format.");
        try
        {
            var creation = JsonSerializer.Deserialize<ApplicationBrowserPolicyContainerReply>(acquired.PayloadJson, ContainerJson) ??
                throw new InvalidDataException("Container object evidence does not prove creation.");
            if (creation.Before?.Context is null || !HasAcquiredCreation(creation)) throw new InvalidDataException("Container object evidence does not prove creation.");
            return creation with
            {
                Before = FreezeContainer(creation.Before, creation.Before.KeyPath, creation.Before.Context),
                After = FreezeContainer(creation.After, creation.Before.KeyPath, creation.Before.Context),
            };
        }
        catch (JsonException exception) { throw new InvalidDataException("Container object evidence is malformed.", exception); }
    }

    /// <summary>
    /// Opens an evidence write, creates the key, re-reads it and records the creation as an
    /// acquired object. Once recorded, later failures leave the created leaf in place and do not
    /// mark the id uncertain.
    /// </summary>
    internal async ValueTask<ApplicationBrowserPolicyContainerReply> CreateRecordedContainerAsync(string path,
        LocalMachineRegistryPreferenceContext context, BoundResourceMutationEvidence evidence, string id,
        string contextDigest, string selectionDigest, Action freshGuard, CancellationToken token,
        string? requiredParentInstance = null)
    {
        RequireContainerSelection(path, context);
        ArgumentNullException.ThrowIfNull(freshGuard);
        // This call sits outside the try, so if it fails nothing was created and the id is not
        // marked uncertain.
        await evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
        var acquiredRecorded = false;
        try
        {
            // The fresh guard and head confirmation run as beforeDispatch, after MutateContainer
            // has verified the key is absent. The synchronous wait is needed because the hook is
            // an Action; the entered hook is a no-op here.
            var result = CreateContainer(path, context, () =>
            {
                freshGuard();
                evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult();
            }, () => { }, token, requiredParentInstance);
            if (!HasAcquiredCreation(result)) throw new InvalidDataException("Container creation output was not acquired.");
            // The readback uses CancellationToken.None, so a token cancelled during creation
            // cannot skip checking the key that now exists.
            if (!SameContainer(ObserveContainer(path, context, CancellationToken.None), result.After))
                throw new InvalidDataException("Acquired new container changed before readback.");
            // Recording happens even when the session reported an error, because
            // HasAcquiredCreation already proved a new empty leaf; completed is false in that
            // case.
            await evidence.ObserveObjectAsync(id, contextDigest, selectionDigest, ContainerPresentHash,
                CreationObject(result), completed: result.ErrorType is null).ConfigureAwait(false);
            acquiredRecorded = true;
            // Cancellation and reported errors surface only after recording, so the catch below
            // sees acquiredRecorded as true and leaves the evidence as acquired.
            token.ThrowIfCancellationRequested();
            if (result.ErrorType is not null) throw new IOException("Acquired container creation reported failure.");
            return result;
        }
        catch
        {
            // Once the real reply has acquired a single new leaf, every later fresh/readback/evidence failure is separate
            // visible ambiguity. No replacement overwrite, retry or backup exists; the created empty leaf is retained.
            if (!acquiredRecorded)
                await evidence.MarkUncertainAsync([id]).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Deletes a key only if evidence proves this transport created it and it is unchanged; an
    /// already-absent key returns null after recording the current original. The method takes no
    /// token, so it cannot be cancelled.
    /// </summary>
    internal async ValueTask<ApplicationBrowserPolicyContainerReply?> RestoreRecordedContainerAsync(string path,
        LocalMachineRegistryPreferenceContext context, BoundResourceMutationEvidence evidence, string id,
        string contextDigest, string selectionDigest, Action freshGuard)
    {
        RequireContainerSelection(path, context);
        ArgumentNullException.ThrowIfNull(freshGuard);
        var current = ObserveContainer(path, context, CancellationToken.None);
        if (!current.Exists)
        {
            await evidence.ObserveCurrentOriginalAsync(id, contextDigest, selectionDigest, ContainerAbsentHash, true)
                .ConfigureAwait(false);
            return null;
        }
        // A present key with no recorded creation cannot be proven to be ours, so removal is
        // refused.
        var acquired = await evidence.ReadAcquiredObjectAsync(id).ConfigureAwait(false) ??
            throw new InvalidDataException("No durable acquired container creation is known.");
        var creation = ReadCreationObject(acquired);
        if (creation.Before.Context != context || creation.Before.KeyPath != path)
            throw new InvalidDataException("Acquired container belongs to another selection.");
        var expected = creation.After;
        // Any concurrent identity/security/content change preserves the created container.
        if (current.ParentInstanceSha256 != expected.ParentInstanceSha256 ||
            current.InstanceSha256 != expected.InstanceSha256 ||
            current.SecuritySha256 != expected.SecuritySha256)
        {
            // Evidence loses its latest known owner before the throw, so the changed key is not
            // treated as the recorded creation again.
            await evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
            throw new InvalidDataException("Created container instance or security changed; it was preserved.");
        }
        // SameContainer also requires both sides to be empty, so any value or subkey added since
        // creation blocks removal.
        if (!SameContainer(current, expected)) throw new InvalidDataException("Created container contents changed; it was preserved.");
        // The restore start is recorded before the delete is dispatched.
        await evidence.BeginObjectRestoreAsync(id, contextDigest, selectionDigest, ContainerPresentHash, acquired).ConfigureAwait(false);
        // Removal runs the same fresh guard and synchronous head confirmation as creation, inside
        // MutateContainer after the key has been re-matched against creation.After.
        var removal = RemoveContainer(creation, () => { freshGuard(); evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult(); }, () => { }, CancellationToken.None);
        var afterRemove = ObserveContainer(path, context, CancellationToken.None);
        // The reply must prove removal, and a separate read must show the key absent under the
        // same parent instance. A reply alone is not enough.
        if (!HasAcquiredRemoval(removal, creation) || afterRemove.Exists || afterRemove.ParentInstanceSha256 != creation.After.ParentInstanceSha256)
            throw new InvalidDataException("Created container cleanup output is not independently verified.");
        // Absence is recorded as the original even when the session reported an error; the error
        // is raised only after that.
        await evidence.ObserveOriginalAsync(id, contextDigest, selectionDigest, ContainerAbsentHash).ConfigureAwait(false);
        if (removal.ErrorType is not null) throw new IOException("Container absence verified but cleanup reported failure.");
        return removal;
    }

    /// <summary>
    /// The using disposes the session. Cancellation is checked before the open and after the read,
    /// not during the read.
    /// </summary>
    internal ApplicationBrowserPolicyContainerRead ObserveContainer(string path,
        LocalMachineRegistryPreferenceContext context, CancellationToken token)
    {
        RequireContainerSelection(path, context);
        token.ThrowIfCancellationRequested();
        using var session = OpenContainer(path, context, token);
        var row = FreezeContainer(session.Read(), path, context);
        token.ThrowIfCancellationRequested();
        return row;
    }

    internal ApplicationBrowserPolicyContainerReply CreateContainer(string path,
        LocalMachineRegistryPreferenceContext context,
        Action beforeDispatch, Action entered, CancellationToken token, string? requiredParentInstance = null)
    {
        // A null expected state means create-new: MutateContainer then requires the key to be
        // absent.
        return MutateContainer(path, context, null, beforeDispatch, entered, token, requiredParentInstance);
    }

    internal ApplicationBrowserPolicyContainerReply RemoveContainer(
        ApplicationBrowserPolicyContainerReply creation, Action beforeDispatch, Action entered, CancellationToken token)
    {
        // Path, context and the expected state for removal all come from the proven creation, so
        // only the exact created leaf can be targeted.
        if (!HasAcquiredCreation(creation)) throw new InvalidDataException("No acquired new-container result authorizes cleanup.");
        return MutateContainer(creation.Before.KeyPath, creation.Before.Context, creation.After, beforeDispatch, entered, token);
    }

    /// <summary>
    /// Requires a reply that entered, with Status 0, Disposition equal to 1 and an After state.
    /// Before must be absent with a parent, After must exist and be empty, and the parent instance
    /// hash must be the same on both sides. Freeze failures return false instead of throwing.
    /// </summary>
    internal static bool HasAcquiredCreation(ApplicationBrowserPolicyContainerReply? reply)
    {
        if (reply?.Before?.Context is null || !reply.Entered || reply.Status != 0 || reply.Disposition != 1u || reply.After is null) return false;
        try
        {
            var before = FreezeContainer(reply.Before, reply.Before.KeyPath, reply.Before.Context);
            var after = FreezeContainer(reply.After, before.KeyPath, before.Context);
            return !before.Exists && before.ParentExists && after.Exists && Empty(after) && before.ParentInstanceSha256 == after.ParentInstanceSha256;
        }
        catch (InvalidDataException) { return false; }
    }

    internal static bool HasAcquiredRemoval(ApplicationBrowserPolicyContainerReply? removal,
        ApplicationBrowserPolicyContainerReply creation)
    {
        // The creation must itself be acquired. Disposition must be null, since only CreateNew in
        // MutateContainer sets it.
        if (!HasAcquiredCreation(creation) || removal?.Before is null || removal.After is null || !removal.Entered || removal.Status != 0 || removal.Disposition is not null)
            return false;
        try
        {
            var before = FreezeContainer(removal.Before, creation.Before.KeyPath, creation.Before.Context);
            var after = FreezeContainer(removal.After, creation.Before.KeyPath, creation.Before.Context);
            // The pre-removal state must equal creation.After; after removal the key must be
            // absent with the parent instance unchanged.
            return SameContainer(before, creation.After) && !after.Exists && before.ParentInstanceSha256 == after.ParentInstanceSha256;
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Shared create/remove path. Precondition failures and beforeDispatch exceptions propagate
    /// after the session is disposed. Errors from dispatch, readback or dispose are folded into the
    /// reply's error fields instead.
    /// </summary>
    private ApplicationBrowserPolicyContainerReply MutateContainer(string path,
        LocalMachineRegistryPreferenceContext context, ApplicationBrowserPolicyContainerRead? expected,
        Action beforeDispatch, Action entered, CancellationToken token, string? requiredParentInstance = null)
    {
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        RequireContainerSelection(path, context);
        token.ThrowIfCancellationRequested();
        // Re-freezing the expected state rejects one taken for a different path or context before
        // any session is opened.
        if (expected is not null) expected = FreezeContainer(expected, path, context);
        var session = OpenContainer(path, context, token);
        ApplicationBrowserPolicyContainerRead before;
        ApplicationBrowserPolicyContainerRead? after = null;
        var wasEntered = false;
        // Enforces a single entry and checks cancellation before calling entered. wasEntered
        // becomes true only after entered returns, so a throwing hook leaves it false.
        Action won = () =>
        {
            if (wasEntered) throw new InvalidDataException("A container operation cannot enter twice.");
            token.ThrowIfCancellationRequested();
            entered();
            wasEntered = true;
        };
        int? status = null; uint? disposition = null; Exception? exception = null;
        try
        {
            before = FreezeContainer(session.Read(), path, context);
            // Creation needs an existing parent and an absent key; removal needs an exact match
            // with expected. An optional pinned parent instance must also match.
            if (!before.ParentExists || (expected is null ? before.Exists : !SameContainer(before, expected)) ||
                (requiredParentInstance is not null && before.ParentInstanceSha256 != requiredParentInstance))
                throw new InvalidDataException("Container original, retained parent or cleanup instance changed.");
            beforeDispatch();
            token.ThrowIfCancellationRequested();
            try
            {
                if (expected is null) (status, disposition) = session.CreateNew(before, won, token);
                else status = session.RemoveEmpty(expected, won, token);
            }
            catch (Exception active) when (active is not OutOfMemoryException) { exception = active; }
            // A failed readback leaves after null; ??= keeps the dispatch error as the reported
            // one.
            try { after = FreezeContainer(session.Read(), path, context); } catch (Exception active) when (active is not OutOfMemoryException) { exception ??= active; }
        }
        finally
        {
            // A dispose failure is reported only when no earlier error exists.
            try { session.Dispose(); }
            catch (Exception active) when (active is not OutOfMemoryException) { exception ??= active; }
        }
        // The reply carries only the exception's type name and HResult, not the exception object.
        return new(before, after, wasEntered, status, disposition, exception?.GetType().Name, exception?.HResult);
    }

    private IApplicationBrowserPolicyContainerSession OpenContainer(string path,
        LocalMachineRegistryPreferenceContext context, CancellationToken token)
    {
        // Both a missing factory and a factory returning null fail as InvalidDataException.
        var factory = _openContainer ?? throw new InvalidDataException("Container creation/recovery transport is not composed.");
        return factory(path, context, token) ?? throw new InvalidDataException("Container session is missing.");
    }

    /// <summary>
    /// Only the Registry64 view is accepted. The context's selected-keys hash must equal one of
    /// three computed selection hashes, checked in order.
    /// </summary>
    private static PolicyTransportSelection RequirePolicyTransportSelection(
        LocalMachineRegistryPreferenceContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        if (context.View != LocalMachineRegistryView.Registry64) throw new InvalidDataException("Policy transport requires the exact reviewed HKLM64 selection.");
        if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext.BrowserPolicySelectionHash(
            BraveKey, PoliciesKey, NativePoliciesKey))
            return PolicyTransportSelection.Brave;
        if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(
            false, PoliciesKey, NativePoliciesKey))
            return PolicyTransportSelection.Edge;
        if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(
            true, PoliciesKey, NativePoliciesKey))
            return PolicyTransportSelection.EdgeWithUpdater;
        throw new InvalidDataException("Policy transport selection is not reviewed.");
    }

    /// <summary>
    /// EdgeWithUpdater admits both the Edge and EdgeUpdate leaves; each other selection admits
    /// exactly one leaf.
    /// </summary>
    private static bool IsSelectedPolicyLeaf(string path, PolicyTransportSelection selection) => selection switch
    {
        PolicyTransportSelection.Brave => path == BraveKey,
        PolicyTransportSelection.Edge => path == EdgeKey,
        PolicyTransportSelection.EdgeWithUpdater => path is EdgeKey or EdgeUpdateKey,
        _ => false,
    };

    private static void RequireContainerSelection(string path, LocalMachineRegistryPreferenceContext context)
    {
        var selection = RequirePolicyTransportSelection(context);
        // For both Edge selections the parent is derived from the Edge key, so EdgeUpdate's parent
        // is only allowed if it is the same key.
        var parent = NativeLocalMachineRegistryPreferenceContext.BrowserPolicyParent(selection == PolicyTransportSelection.Brave ? BraveKey : EdgeKey);
        // Besides the leaf, the shared policy parent is allowed, so its state can be read when
        // checking a leaf's parent.
        if (!IsSelectedPolicyLeaf(path, selection) && path != parent)
            throw new InvalidDataException("Container is outside the exact reviewed HKLM64 browser policy selection.");
    }

    /// <summary>
    /// Accepts exactly 64 ASCII hex digits in either case, e.g. a hex-encoded SHA-256; null or any
    /// other length fails.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
    private static bool Empty(ApplicationBrowserPolicyContainerRead row) => row.ValueNames.Count == 0 && row.SubKeyNames.Count == 0;

    private static ApplicationBrowserPolicyContainerRead FreezeContainer(ApplicationBrowserPolicyContainerRead? row,
        string path, LocalMachineRegistryPreferenceContext context)
    {
        if (row is null) throw new InvalidDataException("Container observation is missing.");
        RequireContainerSelection(path, context);
        // Context and path must match, and the read must be complete with ErrorCode 0. A parent
        // hash must be present exactly when the parent exists. An existing key needs a parent plus
        // instance and security hashes; an absent key must carry neither. For example, Exists true
        // with ParentExists false is rejected.
        if (row.Context != context || row.KeyPath != path || !row.Complete || row.ErrorCode != 0 ||
            row.ParentExists != Hash(row.ParentInstanceSha256) || !row.ParentExists && row.ParentInstanceSha256 is not null ||
            row.Exists && (!row.ParentExists || !Hash(row.InstanceSha256) || !Hash(row.SecuritySha256)) ||
            !row.Exists && (row.InstanceSha256 is not null || row.SecuritySha256 is not null))
            throw new InvalidDataException("Container identity, scope, completeness or read status is invalid.");
        var values = Names(row.ValueNames, true);
        var subKeys = Names(row.SubKeyNames, false);
        // Names are validated even for an absent key, and any name at all rejects it.
        if (!row.Exists && values.Length + subKeys.Length != 0) throw new InvalidDataException("An absent container cannot contain names.");
        // The returned copy replaces caller lists with sorted read-only arrays, so later mutation
        // of the input cannot affect checks.
        return row with { ValueNames = Array.AsReadOnly(values), SubKeyNames = Array.AsReadOnly(subKeys) };
    }

    /// <summary>
    /// Allows at most 128 names of up to 16383 characters each, with no NUL and at most 131072
    /// characters in total. Subkey names must also be non-empty and contain no slash or backslash;
    /// value names may be empty.
    /// </summary>
    private static string[] Names(IReadOnlyList<string>? names, bool values)
    {
        if (names is null || names.Count > 128) throw new InvalidDataException("Container enumeration exceeds its bound.");
        var count = names.Count;
        var normalized = new List<string>();
        var bytes = 0;
        foreach (var name in names)
        {
            if (normalized.Count == 128 || name is null || name.Length > 16383 || name.Contains('\0') ||
                (!values && (name.Length == 0 || name.IndexOfAny(['\\', '/']) >= 0) || (bytes += name.Length) > (1 << 17)))
                throw new InvalidDataException("Container name enumeration is invalid or excessive.");
            normalized.Add(name);
        }
        // The count check catches a list whose enumeration disagrees with its Count.
        // Case-insensitive duplicates such as "Foo" and "foo" are rejected as ambiguous.
        if (normalized.Count != count || normalized.Distinct(StringComparer.OrdinalIgnoreCase).Count() != normalized.Count)
            throw new InvalidDataException("Container name enumeration is partial or ambiguous.");
        // Ordinal case-insensitive sorting makes later comparisons independent of enumeration
        // order.
        return [.. normalized.Order(StringComparer.OrdinalIgnoreCase)];
    }

    private static bool SameContainer(ApplicationBrowserPolicyContainerRead current, ApplicationBrowserPolicyContainerRead expected)
    {
        // Expected is frozen against current's path and context, so a mismatched scope throws
        // instead of returning false.
        expected = FreezeContainer(expected, current.KeyPath, current.Context);
        // Both sides must be empty and the current key must exist; all three identity hashes must
        // then be equal.
        return current.Exists && Empty(current) && Empty(expected) && current.ParentInstanceSha256 == expected.ParentInstanceSha256 &&
            current.InstanceSha256 == expected.InstanceSha256 && current.SecuritySha256 == expected.SecuritySha256;
    }

    // The current container counts as the created empty leaf only when its complete contents and retained parent
    // still match the acquired creation result. Identity/security changes never match.
    internal static bool IsCurrentCreatedEmpty(ApplicationBrowserPolicyContainerReply creation, ApplicationBrowserPolicyContainerRead current)
    {
        if (!HasAcquiredCreation(creation)) return false;
        // Invalid or out-of-scope observations return false instead of throwing.
        try { return SameContainer(FreezeContainer(current, creation.Before.KeyPath, creation.Before.Context), creation.After); }
        catch (InvalidDataException) { return false; }
    }

    public ApplicationBrowserPolicyResourceTransport(
        Func<ApplicationOptimizationLevel, CancellationToken, ApplicationBrowserPolicyFileOriginal> observe,
        Func<ApplicationRegistrySnapshot, LocalMachineRegistryPreferenceContext, bool, CancellationToken, IApplicationBrowserPolicyValueSession> open,
        Func<string, LocalMachineRegistryPreferenceContext, CancellationToken, IApplicationBrowserPolicyContainerSession>? openContainer = null)
    {
        // The container factory is optional; value operations need only observe and open.
        _openContainer = openContainer;
        _observe = observe ?? throw new ArgumentNullException(nameof(observe));
        _open = open ?? throw new ArgumentNullException(nameof(open));
    }

    private readonly Func<ApplicationOptimizationLevel, CancellationToken, ApplicationBrowserPolicyFileOriginal> _observe;
    private readonly Func<ApplicationRegistrySnapshot, LocalMachineRegistryPreferenceContext, bool, CancellationToken, IApplicationBrowserPolicyValueSession> _open;

    public ApplicationBrowserPolicyFileOriginal Observe(ApplicationOptimizationLevel level, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Cancellation is checked once; the injected observer gets the token for anything further.
        return _observe(level, token);
    }

    public ApplicationBrowserPolicyValueRead ObserveValue(ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context, CancellationToken token,
        ApplicationBrowserPolicyValueContainerBinding? container = null)
    {
        // An invalid binding throws before any session is opened.
        if (container is not null) container = FreezeValueBinding(container, target, context);
        token.ThrowIfCancellationRequested();
        // The third open argument is false here and true in Update.
        using var session = _open(target, context, false, token);
        var row = Freeze(session.Read(), target);
        token.ThrowIfCancellationRequested();
        if (row.Context != context) throw new InvalidDataException("Current policy context differs.");
        if (container is not null) ValidateValueContainer(row, target, container);
        return row;
    }

    /// <summary>
    /// Equality is by default JSON serialization of both snapshots, so it follows their serialized
    /// public shape rather than reference or record equality.
    /// </summary>
    internal static bool Same(RegistryValueSnapshot a, RegistryValueSnapshot b)
        => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    private Func<string, LocalMachineRegistryPreferenceContext, CancellationToken, IApplicationBrowserPolicyContainerSession>? _openContainer;

    public ApplicationBrowserPolicyValueUpdate Update(ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context, RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
        Action beforeDispatch, Action entered, CancellationToken token,
        ApplicationBrowserPolicyValueContainerBinding? container = null)
    {
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        if (container is not null) container = FreezeValueBinding(container, target, context);
        token.ThrowIfCancellationRequested();
        var session = _open(target, context, true, token) ?? throw new InvalidDataException("Policy session is missing.");
        ApplicationBrowserPolicyValueRead? before = null;
        ApplicationBrowserPolicyValueRead? after = null;
        var wasEntered = false;
        // Unlike the container hook, this one does not check cancellation; it still enforces a
        // single entry.
        Action won = () => { if (wasEntered) throw new InvalidDataException("A policy value operation cannot enter twice."); entered(); wasEntered = true; };
        var dispatched = false;
        Exception? posted = null, beforeError = null, readbackError = null, cleanupError = null;
        try
        {
            before = Freeze(session.Read(), target);
            // The value must still equal the expected original under the same context before
            // dispatch; otherwise nothing is written.
            if (before.Context != context || !Same(before.Value, expected)) throw new InvalidDataException("Retained policy original or context changed before dispatch.");
            if (container is not null) ValidateValueContainer(before, target, container);
            beforeDispatch();
            token.ThrowIfCancellationRequested();
            try
            {
                if (container is null) session.Write(expected, replacement, won, token);
                else session.WriteInContainer(expected, replacement, container, won, token);
                // dispatched is set only when the write returns normally; a thrown write leaves it
                // false and stores the error in posted.
                dispatched = true;
            }
            catch (Exception active) when (active is not OutOfMemoryException)
            {
                posted = active;
            }
            // after is assigned only when the readback also passes container validation, so a
            // changed container leaves after null.
            try { var observed = Freeze(session.Read(), target); if (container is not null) ValidateValueContainer(observed, target, container); after = observed; }
            catch (Exception active) when (active is not OutOfMemoryException)
            {
                readbackError = active;
                // posted keeps the first failure, so a readback error is reported there only when
                // the write succeeded.
                posted ??= active;
            }
        }
        catch (Exception active) when (active is not OutOfMemoryException)
        {
            // Failures here come from the pre-dispatch read, the checks, beforeDispatch or
            // cancellation, before any write was attempted.
            beforeError = active;
        }
        finally
        {
            try { session.Dispose(); }
            catch (Exception active) when (active is not OutOfMemoryException) { cleanupError = active; posted ??= active; }
        }
        // Preparation failures are rethrown with their stack kept; if dispose also failed, both
        // are raised together.
        if (beforeError is not null)
        {
            if (cleanupError is not null) throw new AggregateException("Policy preparation and retained-session cleanup failed.", beforeError, cleanupError);
            ExceptionDispatchInfo.Capture(beforeError).Throw();
        }
        // Reaching here means the pre-dispatch read succeeded, so before is set; the write,
        // readback and cleanup outcomes are reported as type names and HResults.
        return new(before, after, wasEntered, dispatched, posted?.GetType().Name, posted?.HResult)
        {
            ReadbackErrorType = readbackError?.GetType().Name, ReadbackErrorHResult = readbackError?.HResult,
            CleanupErrorType = cleanupError?.GetType().Name, CleanupErrorHResult = cleanupError?.HResult,
        };
    }

    private static ApplicationBrowserPolicyValueRead Freeze(ApplicationBrowserPolicyValueRead row, ApplicationRegistrySnapshot target)
    {
        ArgumentNullException.ThrowIfNull(row);
        row.Context.Validate();
        // The raw value is normalized by running it through a one-target preference group
        // validation and taking the resulting snapshot.
        var group = new LocalMachineRegistryPreferenceGroupStore([new LocalMachineRegistryPreferenceTarget(target.KeyPath, target.ValueName, target.DesiredValue)]);
        var frozen = group.Validate(new LocalMachineRegistryPreferenceState([new LocalMachineRegistryKeyState(target.KeyPath, true,
            [new LocalMachineRegistryValueState(target.ValueName, row.Value)])])).Keys[0].Values[0].Snapshot;
        var container = row.Container is null ? null : FreezeContainer(row.Container, target.KeyPath, row.Context);
        // With a container, whether the value exists must agree with the complete name list. For
        // example, names ["A"] with target "B" reported as existing throws.
        if (container is not null && (!container.Exists && frozen.Existed ||
            container.Exists && container.ValueNames.Contains(target.ValueName, StringComparer.OrdinalIgnoreCase) != frozen.Existed))
            throw new InvalidDataException("Retained policy value and complete container names disagree.");
        return row with { Value = frozen, Container = container };
    }

    private static ApplicationBrowserPolicyValueContainerBinding FreezeValueBinding(ApplicationBrowserPolicyValueContainerBinding binding,
        ApplicationRegistrySnapshot target, LocalMachineRegistryPreferenceContext context)
    {
        var selection = RequirePolicyTransportSelection(context);
        // The target must be a local-machine leaf in the current selection; the parent key is not
        // allowed here.
        if (target.Hive != Microsoft.Win32.RegistryHive.LocalMachine || !IsSelectedPolicyLeaf(target.KeyPath, selection))
            throw new InvalidDataException("Retained container value is outside the exact policy leaf.");
        var container = FreezeContainer(binding.CreatedContainer, target.KeyPath, context);
        var selectedValueNames = Names(binding.SelectedValueNames, true);
        if (selection == PolicyTransportSelection.Brave)
        {
            // For Brave, selected names may be any non-empty subset of the recipe's declared value
            // names that includes the target.
            var declared = WindowsApplicationOptimizationCatalog.FileRecipeDefinition(BraveRecipeId).RegistryTargets
                .Select(t => t.ValueName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!container.Exists || !Empty(container) || !selectedValueNames.Contains(target.ValueName, StringComparer.OrdinalIgnoreCase) ||
                selectedValueNames.Any(n => !declared.Contains(n)))
                throw new InvalidDataException("Acquired empty container or selected policy names are incomplete.");
        }
        else
        {
            // For Edge, the selected names must match the declared list exactly: length equality
            // plus membership is set equality because Names already rejected duplicates.
            var declared = target.KeyPath == EdgeKey
                ? new[] { "BackgroundModeEnabled", "StartupBoostEnabled", "EfficiencyModeEnabled", "EfficiencyMode" }
                : new[] { "UpdateDefault" };
            // The bound container must be the existing empty key as acquired at creation.
            if (!container.Exists || !Empty(container) || selectedValueNames.Length != declared.Length || !selectedValueNames.Contains(target.ValueName, StringComparer.OrdinalIgnoreCase) ||
                selectedValueNames.Any(n => !declared.Contains(n, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidDataException("Acquired empty container or selected policy names are incomplete.");
        }
        return new(container, Array.AsReadOnly(selectedValueNames));
    }

    internal static void ValidateValueContainer(ApplicationBrowserPolicyValueRead read, ApplicationRegistrySnapshot target,
        ApplicationBrowserPolicyValueContainerBinding binding)
    {
        // The binding is re-frozen against the read's own context, so a read from another
        // selection fails here.
        binding = FreezeValueBinding(binding, target, read.Context);
        if (read.Container is not { } observed) throw new InvalidDataException("This retained value read has no acquired key identity.");
        var current = FreezeContainer(observed, target.KeyPath, read.Context);
        var expected = binding.CreatedContainer;
        // The key must keep its identity, parent and security hashes and have no subkeys. Its
        // values must all be among the selected names, though fewer may be present.
        if (!current.Exists || current.InstanceSha256 != expected.InstanceSha256 || current.ParentInstanceSha256 != expected.ParentInstanceSha256 ||
            current.SecuritySha256 != expected.SecuritySha256 || current.SubKeyNames.Count != 0 ||
            current.ValueNames.Any(n => !binding.SelectedValueNames.Contains(n, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("Retained policy container identity,security or contents changed.");
    }

    /// <summary>
    /// Results of matching a context's selected-keys hash; each value fixes which leaf paths and
    /// parent are allowed.
    /// </summary>
    private enum PolicyTransportSelection
    {
        Brave = 0,
        Edge = 1,
        EdgeWithUpdater = 2,
    }
}
