/*
 * Wraps a raw NetBT interfaces Registry backend so that every read or handle it hands out is tied
 * to one observed present-adapter selection. Each public call first takes a fresh observation,
 * accepting only schema version 1 or 3. It checks that any requested leaf path names a present
 * adapter, calls the raw backend, and then observes again. It rejects the result if the
 * selection's SHA-256 differs from the one it started with. Handles returned by OpenExisting carry
 * the selection and path they were opened under, and repeat that guard before every operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Composes the exact current-present native producer with the existing native selected
/// NetBT owners. The enclosing operation's current qualification and closed rollback
/// protocol remain authoritative. This class adds only an exact same-selection guard.
/// </summary>
internal sealed class PresentMoldsNetBtRegistryBackend : IMoldsNetBtRegistryBackend
{
    private readonly IMoldsNetBtRegistryBackend _raw;
    private readonly Func<NetBtPresentAdapterObservation> _observeSelection;
    private const string Root =
        @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces";

    /// <summary>
    /// Both dependencies are required: the raw backend does the Registry work, and the delegate
    /// supplies each new selection observation that the guards compare against.
    /// </summary>
    internal PresentMoldsNetBtRegistryBackend(
        IMoldsNetBtRegistryBackend raw,
        Func<NetBtPresentAdapterObservation> observeSelection)
    {
        _raw = raw ?? throw new ArgumentNullException(nameof(raw));
        _observeSelection = observeSelection
            ?? throw new ArgumentNullException(nameof(observeSelection));
    }

    /// <summary>
    /// Builds one producer and captures it in the delegate, so every observation reuses that
    /// producer; observations run with no cancellation.
    /// </summary>
    internal static IMoldsNetBtRegistryBackend CreateNative()
    {
        NetBtPresentAdapterProducer producer = NetBtPresentAdapterProducer.NativeAdaptiveSharedPnp();
        return new PresentMoldsNetBtRegistryBackend(
            new NativeMoldsNetBtRegistryBackend(),
            () => producer.Observe(System.Threading.CancellationToken.None));
    }

    /// <summary>
    /// Every guarded operation goes through here, so each call re-runs the producer instead of
    /// caching a result. Observations whose SchemaVersion is not 1 or 3 are refused before any
    /// Registry access.
    /// </summary>
    private NetBtPresentAdapterObservation Observe()
    {
        NetBtPresentAdapterObservation selection = NetBtPresentAdapterProducer.FreezeObservation(
            _observeSelection());
        if (selection.SchemaVersion is not 1 and not 3)
        {
            throw new InvalidDataException(
                "The configuration backend requires its version1 or shared-device version3 association; read-only observations cannot authorize Registry access.");
        }

        return selection;
    }

    /// <summary>
    /// Re-observes and compares SelectionSha256 with the observation the caller started from, so a
    /// change between the two observations fails the operation. When a path is given, that leaf
    /// must also still be present in the new observation.
    /// </summary>
    private void Guard(NetBtPresentAdapterObservation expected, string? path = null)
    {
        NetBtPresentAdapterObservation current = Observe();
        if (current.SelectionSha256 != expected.SelectionSha256)
        {
            throw new InvalidDataException(
                "The current NetBT adapter selection changed.");
        }

        if (path is not null)
        {
            RequireSelectedPath(path, current);
        }
    }

    /// <summary>
    /// Accepts only a direct child of Root shaped as Tcpip_ followed by a braced GUID. The length
    /// test is Root plus 45 characters: 1 for the backslash, 6 for "Tcpip_" and 38 for the braced
    /// GUID.
    /// </summary>
    private static Guid PathGuid(string? path)
    {
        const string prefix = Root + @"\";
        if (path is null || !path.StartsWith(prefix, StringComparison.Ordinal)
            || path.Length != Root.Length + 45)
        {
            throw new InvalidDataException("The NetBT resource is outside the selected Registry family.");
        }

        string leaf = path.Substring(prefix.Length);
        // The round trip through ToString("B") rejects any leaf whose text is not exactly the
        // canonical braced form, ignoring case. The empty GUID is also rejected.
        if (!(leaf.StartsWith("Tcpip_", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(leaf[6..], "B", out Guid parsed)
            && parsed != Guid.Empty
            && string.Equals(leaf, "Tcpip_" + parsed.ToString("B"), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(
                "The NetBT leaf does not have the bounded candidate interface layout.");
        }

        return parsed;
    }

    /// <summary>
    /// A path passes only if some adapter row has the same interface GUID and is marked Present;
    /// rows that are listed but not present do not count.
    /// </summary>
    private static void RequireSelectedPath(string path, NetBtPresentAdapterObservation selection)
    {
        Guid id = PathGuid(path);
        if (!selection.Adapters.Any(row => row.InterfaceGuid == id && row.Present))
        {
            throw new InvalidDataException(
                "The NetBT resource has no acquired present-adapter association.");
        }
    }

    /// <summary>
    /// Refuses an empty or whitespace raw context. Otherwise it returns JSON that wraps it with the
    /// selection's version, hash and present/excluded adapter counts, plus fixed policy labels and
    /// DeclaredFallbackUsed always false.
    /// </summary>
    public string ReadContext()
    {
        NetBtPresentAdapterObservation selection = Observe();
        string raw = _raw.ReadContext();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidDataException("The NetBT Registry context is unknown.");
        }

        return JsonSerializer.Serialize(new
        {
            selection.SchemaVersion,
            RawRegistryContext = raw,
            selection.SelectionSha256,
            SelectedPresentCount = selection.Adapters.Count(row => row.Present),
            ExcludedCount = selection.Adapters.Count(row => !row.Present),
            SelectionPolicy = "ExplicitlyExcludedFromPresentSelection",
            ImplicitDeclaredBindingFallback = "CandidateTcpipBracedInterfaceGuid",
            DeclaredFallbackUsed = false
        });
    }

    /// <summary>
    /// Validates and filters the raw inventory down to leaves of present adapters. Leaves of
    /// non-present adapters are dropped silently, but malformed, missing, duplicated or
    /// out-of-family leaves fail the whole read.
    /// </summary>
    public MoldsNetBtInventory ReadInventory()
    {
        NetBtPresentAdapterObservation selection = Observe();
        MoldsNetBtInventory inventory = _raw.ReadInventory();
        if (inventory is null || inventory.Keys is null)
        {
            throw new InvalidDataException("The NetBT Registry inventory is incomplete.");
        }

        int count = inventory.Keys.Count;
        // At most 256 keys are accepted, and a root that did not exist must report zero keys.
        if (count < 0 || count > 256
            || (!inventory.RootExisted && count != 0))
        {
            throw new InvalidDataException("The NetBT Registry inventory is incomplete or oversized.");
        }

        var all = new List<MoldsDynamicRegistryKeySnapshot>();
        var seen = new HashSet<Guid>();
        // Copies by index up to the count taken above. An index failure is reported as the list
        // changing mid-copy, and the count is compared again after the loop for the same reason.
        for (int i = 0; i < count; i++)
        {
            MoldsDynamicRegistryKeySnapshot row;
            try
            {
                row = inventory.Keys[i];
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                throw new InvalidDataException(
                    "The NetBT leaf inventory changed during copying.", ex);
            }

            if (row is null || !row.KeyExisted)
            {
                throw new InvalidDataException("A selected NetBT leaf was not acquired as existing.");
            }

            Guid id = PathGuid(row.KeyPath);
            // Two leaves resolving to the same GUID, such as paths differing only in letter case,
            // make the selection ambiguous.
            if (!seen.Add(id))
            {
                throw new InvalidDataException("The NetBT Registry selection is ambiguous.");
            }

            if (selection.Adapters.Any(item => item.InterfaceGuid == id && item.Present))
            {
                all.Add(row);
            }
        }

        if (inventory.Keys.Count != count)
        {
            throw new InvalidDataException("The NetBT leaf inventory changed during copying.");
        }

        // The selection hash is checked only after the copy, so the filtered result reflects one
        // unchanged selection. The output is sorted ordinally by KeyPath.
        Guard(selection);
        return new MoldsNetBtInventory(inventory.RootExisted, Array.AsReadOnly(
            all.OrderBy(key => key.KeyPath, StringComparer.Ordinal).ToArray()));
    }

    public MoldsDynamicRegistryKeySnapshot Read(string path)
    {
        NetBtPresentAdapterObservation selection = Observe();
        RequireSelectedPath(path, selection);
        // The raw snapshot must report the exact requested path under ordinal comparison before
        // the post-read guard runs.
        MoldsDynamicRegistryKeySnapshot snapshot = _raw.Read(path);
        if (snapshot is null || snapshot.KeyPath != path)
        {
            throw new InvalidDataException("The NetBT read returned another resource.");
        }

        Guard(selection, path);
        return snapshot;
    }

    /// <summary>
    /// If the post-open guard fails, the raw key is disposed before the original exception is
    /// rethrown. If disposal also fails, both exceptions are wrapped together in an IOException. A
    /// null raw key still passes through the guard and yields null.
    /// </summary>
    public IMoldsNetBtRegistryKey? OpenExisting(string path)
    {
        NetBtPresentAdapterObservation selection = Observe();
        RequireSelectedPath(path, selection);
        IMoldsNetBtRegistryKey raw = _raw.OpenExisting(path);
        try
        {
            Guard(selection, path);
            return raw is null ? null : new Handle(this, raw, path, selection);
        }
        catch (Exception failure)
        {
            try
            {
                raw?.Dispose();
            }
            catch (Exception cleanup)
            {
                throw new IOException(
                    "NetBT handle acquisition and release failed.",
                    new AggregateException(failure, cleanup));
            }

            throw;
        }
    }

    /// <summary>
    /// Holds a raw key opened under one selection and path. Each operation re-runs the owner's
    /// guard against that same selection before calling the raw key, so the key stops working once
    /// the adapter selection changes.
    /// </summary>
    private sealed class Handle : IMoldsNetBtRegistryKey
    {
        private readonly PresentMoldsNetBtRegistryBackend owner;
        private readonly string path;
        private readonly NetBtPresentAdapterObservation selection;
        private IMoldsNetBtRegistryKey? _raw;

        public Handle(
            PresentMoldsNetBtRegistryBackend owner,
            IMoldsNetBtRegistryKey raw,
            string path,
            NetBtPresentAdapterObservation selection)
        {
            this.owner = owner;
            this.path = path;
            this.selection = selection;
            _raw = raw;
        }

        /// <summary>
        /// After Dispose has cleared the raw key, every operation fails here with
        /// ObjectDisposedException.
        /// </summary>
        private IMoldsNetBtRegistryKey Acquired()
        {
            return _raw ?? throw new ObjectDisposedException(nameof(Handle));
        }

        /// <summary>
        /// Guarded on both sides, and the snapshot must name the held path exactly.
        /// </summary>
        public MoldsDynamicRegistryKeySnapshot Read()
        {
            IMoldsNetBtRegistryKey raw = Acquired();
            owner.Guard(selection, path);
            MoldsDynamicRegistryKeySnapshot snapshot = raw.Read();
            if (snapshot is null || snapshot.KeyPath != path)
            {
                throw new InvalidDataException("The held NetBT read returned another resource.");
            }

            owner.Guard(selection, path);
            return snapshot;
        }

        public void WriteOptions(int value)
        {
            IMoldsNetBtRegistryKey raw = Acquired();
            owner.Guard(selection, path);
            raw.WriteOptions(value);
        }

        public void RestoreOptions(RegistryValueSnapshot original)
        {
            IMoldsNetBtRegistryKey raw = Acquired();
            owner.Guard(selection, path);
            raw.RestoreOptions(original);
        }

        public void Flush()
        {
            IMoldsNetBtRegistryKey raw = Acquired();
            owner.Guard(selection, path);
            raw.Flush();
        }

        /// <summary>
        /// Interlocked.Exchange clears the field atomically, so repeated or concurrent Dispose
        /// calls release the raw key at most once.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Interlocked.Exchange(ref _raw, null)?.Dispose();
        }
    }
}
