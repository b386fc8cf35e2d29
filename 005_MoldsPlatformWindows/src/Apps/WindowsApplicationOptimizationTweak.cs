/*
 * Manages the browser policy registry values and the policy keys (containers) behind Edge and
 * Brave optimization, and records each change as bound resource mutation evidence. AddPolicySpecs
 * declares the expected transitions: absent to present for each policy key missing at capture, and
 * saved to desired for each value that changes. ApplyBoundPoliciesAsync first creates the missing
 * keys, parents before children. It then writes each changed value through DispatchPolicy, accepts
 * the reply only after AcquiredPolicyOutput reads it back, and records applied, incomplete or
 * object evidence. VerifyBoundPoliciesAsync reads every row back against its desired value, and
 * RestoreBoundPolicyContainersAsync restores recorded keys in reverse order, collecting failures
 * instead of throwing. All of these methods share the backup's BrowserPolicyOriginal and Registry
 * rows and the _boundBrowserPolicies transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    private readonly IApplicationIniFileResourceTransport _boundIniTransport;
    private readonly IApplicationQuarantineResourceTransport _boundQuarantineTransport;
    private readonly IApplicationProcessActivityObserver _boundFileRecipeProcesses;
    private readonly ApplicationFileRecipeCapture _boundFileRecipeCapture;
    /// <summary>
    /// When null, policy validation, spec building and verification return early. Creating keys
    /// also needs the concrete ApplicationBrowserPolicyResourceTransport with a container
    /// transport.
    /// </summary>
    private readonly IApplicationBrowserPolicyResourceTransport _boundBrowserPolicies;
    private const int BackupSchemaVersion = 3;
    private const int DisabledServiceStartValue = 4;
    internal const string BraveNativeForwardPendingReason = "Brave changes are unavailable until the mixed policy, file and recovery transport is qualified.";
    private readonly string _nativeForwardUnavailableReason;
    private readonly bool _injectedBackupCapture;
    private readonly ApplicationOptimizationDefinition _definition;
    private readonly ApplicationRegistryTarget[] _rollbackRegistryDeclarations;
    private readonly ApplicationRegistryTarget[] _historicalRegistryDeclarations;
    private readonly ApplicationServiceTarget[] _rollbackServiceDeclarations;
    private readonly ApplicationTaskTarget[] _rollbackTaskDeclarations;
    private readonly ApplicationIniPreferenceTarget[] _rollbackIniDeclarations;
    private readonly ApplicationPathPatternReader _paths;
    private readonly Func<CancellationToken, ApplicationBinaryVersion[]> _readEdgeBrowserVersions;
    private readonly Func<bool?> _readEdgeAdDomainJoined;
    private readonly Func<ApplicationRegistrySnapshot, bool> _rollbackRegistryMatchesSnapshot;
    private readonly Func<ApplicationRegistrySnapshot, bool> _rollbackRegistryEqualsDesired;
    private readonly Action<ApplicationRegistrySnapshot> _rollbackRestoreRegistry;
    private readonly Func<ApplicationOptimizationLevel, Guid, ApplicationOptimizationBackup> _captureBackupState;
    private readonly Func<string, int, byte[]> _readIniBytes;
    private readonly Action<string, byte[]> _writeIniBytes;
    private readonly bool _syntheticIniTransport;
    private readonly bool _iniMutationSupported;
    private readonly Action<ApplicationRegistrySnapshot> _applyWriteRegistry;
    private readonly ApplicationServiceOperations _serviceOperations;
    private readonly ApplicationTaskOperations _taskOperations;
    private readonly bool _syntheticServiceTransport;
    private readonly bool _syntheticRegistryServiceTransport;
    private readonly bool _syntheticTaskTransport;

    /// <summary>
    /// The captured state JSON is parsed again on every call. Its key order defines the container
    /// indexes used by ContainerId, CurrentContainerCreation and the apply and restore loops.
    /// </summary>
    private static IReadOnlyList<LocalMachineRegistryKeyState> PolicyKeys(ApplicationOptimizationBackup backup) =>
        JsonSerializer.Deserialize<LocalMachineRegistryPreferenceState>(backup.BrowserPolicyOriginal.Registry.StateJson).Keys;

    /// <summary>
    /// Single throws unless exactly one captured key has this path. A true result means the value
    /// must go into a key that this selection creates.
    /// </summary>
    private static bool PolicyLeafWasAbsent(ApplicationOptimizationBackup backup, string path) =>
        !PolicyKeys(backup).Single(k => k.KeyPath == path).KeyExisted;

    /// <summary>
    /// For example, "A\B\C" gives "A\B". A path with no backslash (-1) or only a leading one (0)
    /// has no usable parent and is rejected.
    /// </summary>
    private static string PolicyParentPath(string path)
    {
        var separator = path.LastIndexOf('\\');
        if (separator <= 0)
        {
            throw new InvalidDataException("Selected policy container has no immediate parent.");
        }

        return path.Substring(0, separator);
    }

    /// <summary>
    /// The id is positional in the PolicyKeys list, so "browser-container-2" means the third
    /// captured key, whether or not earlier keys existed.
    /// </summary>
    private static string ContainerId(int index) => "browser-container-" + index;

    /// <summary>
    /// The path is upper-cased before hashing, so paths that differ only by case map to the same
    /// resource identity.
    /// </summary>
    private static string ContainerResource(string path) =>
        BoundResourceMutationEvidence.Hash("browser-container-v1\nHKLM\nRegistry64\n" + path.ToUpperInvariant());

    private ApplicationBrowserPolicyResourceTransport PolicyContainerTransport
    {
        get
        {
            if (_boundBrowserPolicies is not ApplicationBrowserPolicyResourceTransport transport || !transport.HasContainerTransport)
            {
                throw new InvalidDataException("The selected recipe has no acquired container transport.");
            }

            return transport;
        }
    }

    /// <summary>
    /// Only keys that were absent at capture get a spec. The index comes from the full key list, so
    /// ids match the ones used by apply and restore.
    /// </summary>
    private static void AddPolicyContainerSpecs(ApplicationOptimizationBackup backup, List<BoundResourceMutationSpec> specs)
    {
        var keys = PolicyKeys(backup);
        for (var index = 0; index < keys.Count; index++)
        {
            if (keys[index].KeyExisted)
            {
                continue;
            }

            specs.Add(new BoundResourceMutationSpec(
                ContainerId(index),
                ContainerResource(keys[index].KeyPath),
                ApplicationBrowserPolicyResourceTransport.ContainerAbsentHash,
                ApplicationBrowserPolicyResourceTransport.ContainerPresentHash)
            {
                AcquiredObjectKind = "apps-browser-policy-container-v1",
            });
        }
    }

    /// <summary>
    /// Binds a value write to the key this selection created. The creation record must describe
    /// this backup's registry context and this exact path, and the backup must hold at least one
    /// value row under that path. The binding carries the post-creation state and the value names
    /// expected in the key.
    /// </summary>
    private static ApplicationBrowserPolicyValueContainerBinding ValueContainerBinding(ApplicationOptimizationBackup backup, ResourceMutationAcquiredObject acquired, string path)
    {
        var creation = ApplicationBrowserPolicyResourceTransport.ReadCreationObject(acquired);
        var valueNames = backup.Registry.Where(r => r.KeyPath == path).Select(r => r.ValueName).ToArray();
        if (valueNames.Length == 0
            || creation.Before.Context != backup.BrowserPolicyOriginal.Registry.Context
            || creation.Before.KeyPath != path)
        {
            throw new InvalidDataException("Acquired value container belongs to another recipe selection.");
        }

        return new ApplicationBrowserPolicyValueContainerBinding(creation.After, Array.AsReadOnly(valueNames));
    }

    /// <summary>
    /// Reads the latest acquired creation record for a key index and rejects a missing record, or
    /// one whose before-state names another context or path.
    /// </summary>
    private static async ValueTask<ResourceMutationAcquiredObject> CurrentContainerCreation(ApplicationOptimizationBackup backup, BoundResourceMutationEvidence evidence, int index)
    {
        var acquired = await evidence.ReadAcquiredObjectAsync(ContainerId(index), true).ConfigureAwait(false);
        if (acquired is null)
        {
            throw new InvalidDataException("No current acquired container creator is known.");
        }

        var creation = ApplicationBrowserPolicyResourceTransport.ReadCreationObject(acquired);
        if (creation.Before.Context != backup.BrowserPolicyOriginal.Registry.Context
            || creation.Before.KeyPath != PolicyKeys(backup)[index].KeyPath)
        {
            throw new InvalidDataException("Acquired container belongs to another selection.");
        }

        return acquired;
    }

    /// <summary>
    /// Maps a key path to its PolicyKeys index. Single throws if the path is absent or duplicated.
    /// </summary>
    private static ValueTask<ResourceMutationAcquiredObject> CurrentLeafCreation(ApplicationOptimizationBackup backup, BoundResourceMutationEvidence evidence, string path)
    {
        var keys = PolicyKeys(backup);
        var index = Enumerable.Range(0, keys.Count).Single(i => keys[i].KeyPath == path);
        return CurrentContainerCreation(backup, evidence, index);
    }

    private async ValueTask ApplyBoundPolicyContainersAsync(ApplicationOptimizationBackup backup, BoundResourceMutationEvidence evidence, BackupArtifact artifact, CancellationToken token)
    {
        var keys = PolicyKeys(backup);
        // If every selected key already existed, no container is created and no container
        // transport is required.
        if (keys.All(k => k.KeyExisted))
        {
            return;
        }

        var transport = PolicyContainerTransport;
        var context = backup.BrowserPolicyOriginal.Registry.Context;
        // The file recipe context digest and the hash of the exact backup payload tie every
        // evidence record to this selection.
        var digest = ApplicationIniFileBinding.ContextDigest(FileRecipeContext(backup));
        var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        for (var i = 0; i < keys.Count; i++)
        {
            if (keys[i].KeyExisted)
            {
                continue;
            }

            var parentPath = PolicyParentPath(keys[i].KeyPath);
            // -1 means the parent path is not one of the selected keys. Such a parent was not
            // created here, so no identity check is made on it.
            var parentIndex = Enumerable.Range(0, keys.Count).SingleOrDefault(index => keys[index].KeyPath == parentPath, -1);
            ResourceMutationAcquiredObject parentObject = null;
            ApplicationBrowserPolicyContainerReply parent = null;
            if (parentIndex >= 0 && !keys[parentIndex].KeyExisted)
            {
                // The parent's creation record has to exist before the child is created. A parent
                // listed after its child would have none yet.
                if (parentIndex >= i)
                {
                    throw new InvalidDataException("Selected parent must precede its child.");
                }

                parentObject = await CurrentContainerCreation(backup, evidence, parentIndex).ConfigureAwait(false);
                parent = ApplicationBrowserPolicyResourceTransport.ReadCreationObject(parentObject);
            }

            // The guard rechecks the recipe processes and the Edge version. When the parent was
            // created here, it also confirms the parent is still exactly as created. Any throw
            // from the guard aborts this child's creation.
            await transport.CreateRecordedContainerAsync(keys[i].KeyPath, context, evidence, ContainerId(i), digest, selection, () =>
            {
                RequireFileRecipeProcesses(FileRecipeContext(backup), token);
                ValidateEdgeBrowserVersion(backup, token);
                if (parent is null)
                {
                    return;
                }

                // The creation record is read again and compared with the one read before this
                // step. A newer creator means another write has taken ownership of the parent.
                if (CurrentContainerCreation(backup, evidence, parentIndex).AsTask().GetAwaiter().GetResult() != parentObject)
                {
                    throw new InvalidDataException("Created parent no longer has the current creator.");
                }

                var created = parent.After;
                var ownedChildren = new List<string>();
                // Earlier children created under the same parent must still be empty as created.
                // Their relative names, such as "C" for parent "A\B" and child "A\B\C", form the
                // only subkeys the parent may hold.
                for (var sibling = 0; sibling < i; sibling++)
                {
                    if (keys[sibling].KeyExisted || PolicyParentPath(keys[sibling].KeyPath) != parentPath)
                    {
                        continue;
                    }

                    var siblingCreation = ApplicationBrowserPolicyResourceTransport.ReadCreationObject(
                        CurrentContainerCreation(backup, evidence, sibling).AsTask().GetAwaiter().GetResult());
                    if (!ApplicationBrowserPolicyResourceTransport.IsCurrentCreatedEmpty(siblingCreation, transport.ObserveContainer(keys[sibling].KeyPath, context, token)))
                    {
                        throw new InvalidDataException("A created sibling changed before the next child creation.");
                    }

                    ownedChildren.Add(keys[sibling].KeyPath.Substring(parentPath.Length + 1));
                }

                // The parent must keep its recorded instance, parent instance and security hashes,
                // hold no values, and have exactly the owned children (compared
                // case-insensitively). Any other subkey or value stops creation.
                var observed = transport.ObserveContainer(parentPath, context, token);
                if (!observed.Exists
                    || observed.ParentInstanceSha256 != created.ParentInstanceSha256
                    || observed.InstanceSha256 != created.InstanceSha256
                    || observed.SecuritySha256 != created.SecuritySha256
                    || observed.ValueNames.Count != 0
                    || observed.SubKeyNames.Count != ownedChildren.Count
                    || !new HashSet<string>(observed.SubKeyNames, StringComparer.OrdinalIgnoreCase).SetEquals(ownedChildren))
                {
                    throw new InvalidDataException("Created parent identity,security or complete owned children changed.");
                }
            }, token, parent?.After.InstanceSha256).ConfigureAwait(false);
        }
    }

    private async ValueTask RestoreBoundPolicyContainersAsync(ApplicationOptimizationBackup backup, BoundResourceMutationEvidence evidence, BackupArtifact artifact, List<string> failures)
    {
        var keys = PolicyKeys(backup);
        if (keys.All(k => k.KeyExisted))
        {
            return;
        }

        var transport = PolicyContainerTransport;
        var context = backup.BrowserPolicyOriginal.Registry.Context;
        var digest = ApplicationIniFileBinding.ContextDigest(FileRecipeContext(backup));
        var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        // Runs in reverse order so a child key is restored before its parent, because a parent
        // created earlier can only go once its children are gone.
        for (var i = keys.Count - 1; i >= 0; i--)
        {
            if (keys[i].KeyExisted)
            {
                continue;
            }

            try
            {
                // Each failure is recorded as "id:ExceptionType" and the loop goes on, so one
                // stuck key does not stop restoring the others.
                await transport.RestoreRecordedContainerAsync(keys[i].KeyPath, context, evidence, ContainerId(i), digest, selection, () =>
                {
                    // Uses CancellationToken.None so a cancelled caller cannot leave the restore
                    // half done.
                    RequireFileRecipeProcesses(FileRecipeContext(backup), CancellationToken.None);
                }).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                failures.Add(ContainerId(i) + ":" + e.GetType().Name);
            }
        }

        // The full readback runs only when every restore succeeded. The whole state JSON must
        // match the captured original, which covers both keys and values.
        if (failures.Count == 0
            && ReadPolicies(backup, CancellationToken.None).Registry.StateJson != backup.BrowserPolicyOriginal.Registry.StateJson)
        {
            failures.Add("Selected policy container/value original readback differs.");
        }
    }

    /// <summary>
    /// Indexes backup.Registry rows, a different index space from ContainerId's key list.
    /// </summary>
    private static string PolicyId(int index) => "browser-policy-" + index;

    private static string PolicyHash(RegistryValueSnapshot value) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));

    /// <summary>
    /// Both key path and value name are upper-cased, so case variants of the same value share one
    /// resource identity.
    /// </summary>
    private static string PolicyResource(ApplicationRegistrySnapshot row) =>
        BoundResourceMutationEvidence.Hash("browser-policy-value-v1\nRegistry64\nHKLM\n" + row.KeyPath.ToUpperInvariant() + "\n" + row.ValueName.ToUpperInvariant());

    /// <summary>
    /// The desired state is always an existing DWord holding the row's DesiredValue.
    /// </summary>
    private static RegistryValueSnapshot PolicyDesired(ApplicationRegistrySnapshot row) =>
        ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord, row.DesiredValue);

    /// <summary>
    /// Rebuilds the original value from the stored row. A row that did not exist becomes a snapshot
    /// of absence.
    /// </summary>
    private static RegistryValueSnapshot PolicySaved(ApplicationRegistrySnapshot row)
    {
        if (!row.Existed)
        {
            return new RegistryValueSnapshot(false, null, null);
        }

        // The checked cast throws OverflowException if a stored DWord integer falls outside the
        // int range. Binary data is decoded from base64, and any kind not listed is rejected.
        object value = row.Kind switch
        {
            RegistryValueKind.DWord => checked((int)row.IntegerValue.Value),
            RegistryValueKind.QWord => row.IntegerValue.Value,
            RegistryValueKind.String or RegistryValueKind.ExpandString => row.StringValue,
            RegistryValueKind.MultiString => row.StringArrayValue.ToArray(),
            RegistryValueKind.Binary => Convert.FromBase64String(row.BinaryBase64),
            _ => throw new InvalidDataException("The selected policy original kind is unsupported."),
        };
        return ExactRegistryValueStore.CreateExistingSnapshot(row.Kind, value);
    }

    /// <summary>
    /// Rows whose original already equals the desired DWord get no spec and no write, but
    /// verification still checks them.
    /// </summary>
    private static bool PolicyChanged(ApplicationRegistrySnapshot row) =>
        !ApplicationBrowserPolicyResourceTransport.Same(PolicySaved(row), PolicyDesired(row));

    /// <summary>
    /// Accepts only Edge at any level or Brave at Balanced. It rebuilds the same capture used at
    /// backup time and checks that projecting the stored original gives exactly the stored rows,
    /// compared as serialized JSON.
    /// </summary>
    private void RequirePolicyOriginal(ApplicationOptimizationBackup backup)
    {
        var isEdge = backup.ApplicationId == "apps.optimize-edge";
        if (_boundBrowserPolicies is null
            || !(isEdge || backup.ApplicationId == "apps.optimize-brave" && backup.Level == ApplicationOptimizationLevel.Balanced)
            || backup.BrowserPolicyOriginal is not { } original)
        {
            throw new InvalidDataException("The complete selected mixed policy original is missing.");
        }

        var capture = isEdge
            ? ApplicationBrowserPolicyOriginalCapture.EdgeForOriginalValidation(backup.Level, backup.EdgeAdDomainJoined)
            : ApplicationBrowserPolicyOriginalCapture.Native(backup.Level);
        // Edge originals must carry the executable versions reported at capture. A null list is
        // rejected here, not passed on.
        if (isEdge)
        {
            EdgeBrowserPolicyQualification.ValidateCapturedMetadata(
                backup.EdgeBrowserVersions ?? throw new InvalidDataException("The selected Edge original omitted reported executable versions."));
        }

        capture.ValidateFileOriginal(original);
        if (JsonSerializer.Serialize(capture.Project(original.Registry)) != JsonSerializer.Serialize(backup.Registry))
        {
            throw new InvalidDataException("Selected policy rows differ from their contextual original.");
        }

        // A key that was absent at capture has to be created later, so a transport without
        // container support is refused before any mutation.
        if (JsonSerializer.Deserialize<LocalMachineRegistryPreferenceState>(original.Registry.StateJson).Keys.Any(k => !k.KeyExisted)
            && (_boundBrowserPolicies is not ApplicationBrowserPolicyResourceTransport transport || !transport.HasContainerTransport))
        {
            throw new InvalidDataException("Policy container creation and its recovery ownership are not composed by this transport.");
        }
    }

    /// <summary>
    /// Observes the current policies and file state and validates them with the capture rules. The
    /// result must stay in the captured registry and file contexts. Callers compare its StateJson
    /// with the original.
    /// </summary>
    private ApplicationBrowserPolicyFileOriginal ReadPolicies(ApplicationOptimizationBackup backup, CancellationToken token)
    {
        RequirePolicyOriginal(backup);
        token.ThrowIfCancellationRequested();
        var observed = _boundBrowserPolicies.Observe(backup.Level, token)
            ?? throw new InvalidDataException("Policy observation is missing.");
        token.ThrowIfCancellationRequested();
        var capture = backup.ApplicationId == "apps.optimize-edge"
            ? ApplicationBrowserPolicyOriginalCapture.EdgeForOriginalValidation(backup.Level, backup.EdgeAdDomainJoined)
            : ApplicationBrowserPolicyOriginalCapture.Native(backup.Level);
        capture.ValidateFileOriginal(observed);
        var original = backup.BrowserPolicyOriginal;
        if (observed.Registry.Context != original.Registry.Context || observed.FileBefore.FileContext != FileRecipeContext(backup))
        {
            throw new InvalidDataException("Current policy or file context differs from the acquired original.");
        }

        return observed;
    }

    /// <summary>
    /// Reads one row's current value. When a container binding is passed, the read is checked
    /// against the created key.
    /// </summary>
    private RegistryValueSnapshot ReadPolicyValue(ApplicationOptimizationBackup backup, int index, CancellationToken token, ApplicationBrowserPolicyValueContainerBinding container = null)
    {
        RequirePolicyOriginal(backup);
        token.ThrowIfCancellationRequested();
        var context = backup.BrowserPolicyOriginal.Registry.Context;
        var read = _boundBrowserPolicies.ObserveValue(backup.Registry[index], context, token, container);
        token.ThrowIfCancellationRequested();
        if (read.Context != context)
        {
            throw new InvalidDataException("Current policy context changed.");
        }

        return read.Value;
    }

    /// <summary>
    /// Ensures nothing changed between capture and the first write. Any difference in the state
    /// JSON aborts before mutation.
    /// </summary>
    private void ValidatePolicyOriginals(ApplicationOptimizationBackup backup, CancellationToken token)
    {
        if (_boundBrowserPolicies is null)
        {
            return;
        }

        if (ReadPolicies(backup, token).Registry.StateJson != backup.BrowserPolicyOriginal.Registry.StateJson)
        {
            throw new InvalidDataException("Selected policies changed before the first mixed mutator.");
        }
    }

    /// <summary>
    /// Container specs are added first, then one spec for each value that changes. Values in keys
    /// absent at capture get the container object kind, which links the value write to its key's
    /// creation evidence.
    /// </summary>
    private void AddPolicySpecs(ApplicationOptimizationBackup backup, List<BoundResourceMutationSpec> specs)
    {
        if (_boundBrowserPolicies is null)
        {
            return;
        }

        AddPolicyContainerSpecs(backup, specs);
        for (var index = 0; index < backup.Registry.Count; index++)
        {
            var row = backup.Registry[index];
            if (!PolicyChanged(row))
            {
                continue;
            }

            specs.Add(new BoundResourceMutationSpec(PolicyId(index), PolicyResource(row), PolicyHash(PolicySaved(row)), PolicyHash(PolicyDesired(row)))
            {
                AcquiredObjectKind = PolicyLeafWasAbsent(backup, row.KeyPath) ? "apps-browser-policy-container-v1" : null,
            });
        }
    }

    /// <summary>
    /// Passes two callbacks to the transport. The first rechecks cancellation, recipe processes,
    /// the Edge version (unless forwardSelection is false) and the evidence head. The second
    /// reports entry exactly once and flips the caller's flag.
    /// </summary>
    private ApplicationBrowserPolicyValueUpdate DispatchPolicy(
        ApplicationOptimizationBackup backup,
        int index,
        RegistryValueSnapshot expected,
        RegistryValueSnapshot replacement,
        BoundResourceMutationEvidence evidence,
        Action entered,
        CancellationToken token,
        ApplicationBrowserPolicyValueContainerBinding container = null,
        bool forwardSelection = true)
    {
        var wasEntered = false;
        return _boundBrowserPolicies.Update(
            backup.Registry[index],
            backup.BrowserPolicyOriginal.Registry.Context,
            expected,
            replacement,
            () =>
            {
                token.ThrowIfCancellationRequested();
                RequireFileRecipeProcesses(FileRecipeContext(backup), token);
                if (forwardSelection)
                {
                    ValidateEdgeBrowserVersion(backup, token);
                }

                evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult();
            },
            () =>
            {
                // A second entry would mean the setter ran twice for one dispatch, so it throws
                // instead of recording duplicate evidence.
                if (wasEntered)
                {
                    throw new InvalidDataException("A policy setter cannot enter twice.");
                }

                token.ThrowIfCancellationRequested();
                wasEntered = true;
                entered();
            },
            token,
            container);
    }

    /// <summary>
    /// Accepts a reply only if both sides report entry and the before value matches expected and
    /// the after value matches replacement, both in the captured context. Any created key must
    /// validate both states, and a fresh read has to equal the after value. On false, hash stays
    /// empty.
    /// </summary>
    private bool AcquiredPolicyOutput(
        ApplicationOptimizationBackup backup,
        int index,
        RegistryValueSnapshot expected,
        RegistryValueSnapshot replacement,
        ApplicationBrowserPolicyValueUpdate reply,
        bool entered,
        out string hash,
        ApplicationBrowserPolicyValueContainerBinding container = null)
    {
        hash = string.Empty;
        var context = backup.BrowserPolicyOriginal.Registry.Context;
        if (!entered
            || !reply.Entered
            || reply.Before.Context != context
            || !ApplicationBrowserPolicyResourceTransport.Same(reply.Before.Value, expected))
        {
            return false;
        }

        var after = reply.After;
        if (after is null || after.Context != context || !ApplicationBrowserPolicyResourceTransport.Same(after.Value, replacement))
        {
            return false;
        }

        if (container is not null)
        {
            ApplicationBrowserPolicyResourceTransport.ValidateValueContainer(reply.Before, backup.Registry[index], container);
            ApplicationBrowserPolicyResourceTransport.ValidateValueContainer(after, backup.Registry[index], container);
        }

        if (!ApplicationBrowserPolicyResourceTransport.Same(ReadPolicyValue(backup, index, CancellationToken.None, container), after.Value))
        {
            return false;
        }

        hash = PolicyHash(after.Value);
        return true;
    }

    private async ValueTask ApplyBoundPoliciesAsync(ApplicationOptimizationBackup backup, PreparedApplicationAttempt attempt, BoundResourceMutationEvidence evidence, BackupArtifact artifact, CancellationToken token)
    {
        var context = ApplicationIniFileBinding.ContextDigest(FileRecipeContext(backup));
        var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        // Keys are created first so that values under keys absent at capture have somewhere to be
        // written.
        await ApplyBoundPolicyContainersAsync(backup, evidence, artifact, token).ConfigureAwait(false);
        for (var i = 0; i < backup.Registry.Count; i++)
        {
            var row = backup.Registry[i];
            if (!PolicyChanged(row))
            {
                continue;
            }

            var created = PolicyLeafWasAbsent(backup, row.KeyPath);
            var id = PolicyId(i);
            var entered = false;
            var objectRecorded = false;
            try
            {
                // The write is opened in the evidence before the dispatch. A failure after this
                // point is marked uncertain unless object evidence was recorded.
                await evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
                var creation = created
                    ? await CurrentLeafCreation(backup, evidence, row.KeyPath).ConfigureAwait(false)
                    : null;
                var container = creation is null ? null : ValueContainerBinding(backup, creation, row.KeyPath);
                var reply = DispatchPolicy(backup, i, PolicySaved(row), PolicyDesired(row), evidence, () => entered = true, token, container);
                if (!AcquiredPolicyOutput(backup, i, PolicySaved(row), PolicyDesired(row), reply, entered, out var hash, container))
                {
                    // Cancellation takes precedence, so a cancelled run surfaces as cancellation,
                    // not as a dispatch failure.
                    token.ThrowIfCancellationRequested();
                    throw new PolicyDispatchException(reply);
                }

                // Keyed by row index and holding the hash of the value read back.
                attempt.PolicyAcquiredOutputs[i] = hash;
                // Writes into a created key record an object observation with a completion flag.
                // Other writes record applied when the transport completed without error, or
                // entered-but-incomplete otherwise.
                if (creation is not null)
                {
                    await evidence.ObserveObjectAsync(id, context, selection, hash, creation, reply.Completed && reply.ErrorType == null).ConfigureAwait(false);
                    objectRecorded = true;
                }
                else if (reply.Completed && reply.ErrorType == null)
                {
                    await evidence.ObserveAppliedAsync(id, context, selection, hash).ConfigureAwait(false);
                }
                else
                {
                    await evidence.ObserveEnteredIncompleteAsync(id, context, selection, hash).ConfigureAwait(false);
                }

                token.ThrowIfCancellationRequested();
                // Evidence is recorded before this check, so an incomplete or failed write is
                // still known to the evidence store when the exception propagates.
                if (!reply.Completed || reply.ErrorType != null)
                {
                    throw new PolicyDispatchException(reply);
                }
            }
            catch
            {
                // Once object evidence is recorded, its outcome is already stated, so only writes
                // without it are marked uncertain. The original exception is rethrown.
                if (!objectRecorded)
                {
                    await evidence.MarkUncertainAsync(new[] { id }).ConfigureAwait(false);
                }

                throw;
            }
        }
    }

    private async ValueTask VerifyBoundPoliciesAsync(ApplicationOptimizationBackup backup, PreparedApplicationAttempt preparation, BoundResourceMutationEvidence evidence, CancellationToken token)
    {
        if (_boundBrowserPolicies is null)
        {
            return;
        }

        // Every row is checked, including unchanged ones. Rows in created keys are read through
        // the current container binding, which needs evidence.
        for (var i = 0; i < backup.Registry.Count; i++)
        {
            var row = backup.Registry[i];
            var container = PolicyLeafWasAbsent(backup, row.KeyPath)
                ? ValueContainerBinding(
                    backup,
                    await CurrentLeafCreation(backup, evidence ?? throw new InvalidDataException("Current container evidence is missing."), row.KeyPath).ConfigureAwait(false),
                    row.KeyPath)
                : null;
            if (ApplicationBrowserPolicyResourceTransport.Same(ReadPolicyValue(backup, i, token, container), PolicyDesired(row)))
            {
                continue;
            }

            // A changed row that no longer reads as desired loses its acquired output, and its
            // latest known owner is invalidated before the throw. An unchanged row that mismatches
            // only throws.
            if (PolicyChanged(row))
            {
                preparation.PolicyAcquiredOutputs.Remove(i);
                if (evidence is null)
                {
                    throw new InvalidDataException("Current policy writer evidence is missing.");
                }

                await evidence.InvalidateLatestKnownOwnerAsync(PolicyId(i)).ConfigureAwait(false);
            }

            throw new InvalidDataException("Selected policy output does not match the requested state.");
        }
    }
}
