/*
 * Reads and writes the NetbiosOptions value of NetBT interface keys under HKLM, guarding each
 * registry access with name checks from a binding acquired against the Services root. Every public
 * entry point opens the Services key itself. ReadInventory and Read return snapshots. OpenExisting
 * hands a writable key, together with its root, to a Handle that owns and disposes both and
 * repeats the name and execution-SID checks before each read, write, restore or flush.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Recipes;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeMoldsNetBtRegistryBackend : IMoldsNetBtRegistryBackend
{
    /// <summary>
    /// Full path below HKLM. ReadInventory builds leaf paths as RootPath plus a backslash and the
    /// subkey name, and the binding's RelativeLeaf converts such paths back.
    /// </summary>
    internal const string RootPath = "SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces";
    /// <summary>
    /// Same family key, relative to the Services key that OpenRoot returns, so it must stay in step
    /// with RootPath.
    /// </summary>
    private const string RelativeRoot = "NetBT\\Parameters\\Interfaces";
    public string ReadContext()
    {
        using var root = OpenRoot();
        var binding = Binding(root);
        // The account context is acquired before the Services root is revalidated, and it is then
        // serialized with the process and OS bitness.
        var context = Molds.Platform.Windows.Registry.RegistryAccountContextReader.AcquireNative();
        binding.ValidateServicesRoot(root.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None));
        return binding.SerializeContext(Environment.Is64BitProcess, Environment.Is64BitOperatingSystem, context);
    }
    private static RegistryKey OpenRoot()
    {
        // Opens read-only. A missing Services key becomes InvalidDataException rather than null,
        // so callers never check for null.
        return Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services", false)
            ?? throw new InvalidDataException("The Services root could not be acquired.");
    }
    private static Molds.Platform.Windows.Registry.NativeSystemRegistryNameBinding Binding(RegistryKey root)
    {
        return Molds.Platform.Windows.Registry.NativeSystemRegistryNameBinding.Acquire(RootPath, root);
    }
    /// <summary>
    /// The leaf check is skipped when key is null, which is how Snapshot handles a leaf that does
    /// not exist. The root check always runs.
    /// </summary>
    private static void Validate(RegistryKey root, RegistryKey key, string path, Molds.Platform.Windows.Registry.NativeSystemRegistryNameBinding binding)
    {
        binding.ValidateServicesRoot(root.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None));
        if (key is not null)
        {
            binding.ValidateLeaf(path, key.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
        }
    }
    public MoldsNetBtInventory ReadInventory()
    {
        using var root = OpenRoot();
        var binding = Binding(root);
        using var family = root.OpenSubKey(RelativeRoot, false);
        // A missing Interfaces family yields false and an empty list, but only after the Services
        // root still validates.
        if (family is null)
        {
            binding.ValidateServicesRoot(root.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None));
            return new(false, Array.Empty<MoldsDynamicRegistryKeySnapshot>());
        }
        binding.ValidateFamilyRoot(family.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(family.Handle, CancellationToken.None));
        // Ordinal sorting gives a stable order both for the snapshots and for the comparison at
        // the end.
        var names = family.GetSubKeyNames().Order(StringComparer.Ordinal).ToArray();
        // More than 256 subkeys fails outright instead of returning a truncated list. Exactly 256
        // is accepted.
        if (names.Length > 256)
        {
            throw new InvalidDataException("The bounded NetBT inventory is incomplete.");
        }
        var snapshots = new List<MoldsDynamicRegistryKeySnapshot>();
        foreach (var name in names)
        {
            var leaf = RootPath + "\\" + name;
            // Called only for its checks. The returned relative path is not needed, since the key
            // is opened from family by name.
            binding.RelativeLeaf(leaf);
            // A name listed moments ago but now gone aborts the whole inventory rather than being
            // skipped.
            using var key = family.OpenSubKey(name, false)
                ?? throw new InvalidDataException("A NetBT leaf disappeared during acquisition.");
            snapshots.Add(Snapshot(leaf, root, key, binding));
        }
        // Re-lists the subkeys and compares them with the first listing, so a key added or removed
        // during the loop fails the read. For example, listing [a, b] and then [a, b, c] throws.
        if (!names.SequenceEqual(family.GetSubKeyNames().Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidDataException("The NetBT selection changed during acquisition.");
        }
        // Family and root are validated again last, so the snapshots are bracketed by checks at
        // both ends.
        binding.ValidateFamilyRoot(family.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(family.Handle, CancellationToken.None));
        binding.ValidateServicesRoot(root.Name, Molds.Platform.Windows.Registry.NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None));
        return new(true, snapshots);
    }
    public MoldsDynamicRegistryKeySnapshot Read(string path)
    {
        using var root = OpenRoot();
        var binding = Binding(root);
        // RelativeLeaf maps the full path to one relative to Services. A null key from OpenSubKey
        // becomes a snapshot with KeyExisted false.
        var relative = binding.RelativeLeaf(path);
        using var key = root.OpenSubKey(relative, false);
        return Snapshot(path, root, key, binding);
    }
    public IMoldsNetBtRegistryKey? OpenExisting(string path)
    {
        // The execution SID hash is captured before any key is opened and required again before
        // the handle is returned. The Handle then rechecks it on each call.
        var account = Molds.Platform.Windows.Registry.RegistryAccountContextReader.ReadExecutionSidSha256();
        var root = OpenRoot();
        try
        {
            var binding = Binding(root);
            var relative = binding.RelativeLeaf(path);
            var key = root.OpenSubKey(relative, true);
            // A missing leaf returns null. Root is disposed here because no Handle will own it.
            if (key is null)
            {
                root.Dispose();
                return null;
            }
            // The inner catch disposes only key and the outer catch then disposes root, so a
            // failure at any step releases both.
            try
            {
                Validate(root, key, path, binding);
                Molds.Platform.Windows.Registry.RegistryAccountContextReader.RequireExecutionSid(account);
                // On success, ownership of root and key passes to the Handle, which disposes them.
                return new Handle(path, root, key, binding, account);
            }
            catch
            {
                key.Dispose();
                throw;
            }
        }
        catch
        {
            root.Dispose();
            throw;
        }
    }
    private static MoldsDynamicRegistryKeySnapshot Snapshot(
        string path,
        RegistryKey root,
        RegistryKey? key,
        Molds.Platform.Windows.Registry.NativeSystemRegistryNameBinding binding)
    {
        binding.RelativeLeaf(path);
        // The null-forgiving operator only silences the compiler. Validate itself skips the leaf
        // check for a null key.
        Validate(root, key!, path, binding);
        // Only NetbiosOptions is captured. For an absent key, a snapshot constructed with false is
        // recorded instead of reading the value.
        var snapshot = new MoldsDynamicRegistryKeySnapshot(path, key is not null, new MoldsRegistryValueState[]
        {
            new("NetbiosOptions", key is null
                ? new Molds.Platform.Windows.Registry.RegistryValueSnapshot(false)
                : Molds.Platform.Windows.Registry.ExactRegistryValueStore.Capture(key, "NetbiosOptions")),
        });
        // Validating again after capture ties the captured value to the same validated names.
        Validate(root, key!, path, binding);
        return snapshot;
    }
    /// <summary>
    /// Keeps the writable leaf and its Services root open for its lifetime, so callers must dispose
    /// it to release both.
    /// </summary>
    private sealed class Handle(
        string path,
        RegistryKey root,
        RegistryKey key,
        Molds.Platform.Windows.Registry.NativeSystemRegistryNameBinding binding,
        string executionSid) : IMoldsNetBtRegistryKey
    {
        public MoldsDynamicRegistryKeySnapshot Read()
        {
            // The SID is checked before and after the snapshot, because Snapshot itself does not
            // check it.
            Molds.Platform.Windows.Registry.RegistryAccountContextReader.RequireExecutionSid(executionSid);
            var snapshot = NativeMoldsNetBtRegistryBackend.Snapshot(path, root, key, binding);
            Molds.Platform.Windows.Registry.RegistryAccountContextReader.RequireExecutionSid(executionSid);
            return snapshot;
        }
        public void WriteOptions(int value)
        {
            Validate(root, key, path, binding);
            Molds.Platform.Windows.Registry.RegistryAccountContextReader.RequireExecutionSid(executionSid);
            // The int is stored as a DWORD. Validation and the SID check come first, so nothing is
            // written if either throws.
            key.SetValue("NetbiosOptions", value, RegistryValueKind.DWord);
        }
        public void RestoreOptions(Molds.Platform.Windows.Registry.RegistryValueSnapshot original)
        {
            Validate(root, key, path, binding);
            Molds.Platform.Windows.Registry.RegistryAccountContextReader.RequireExecutionSid(executionSid);
            // Restores through ExactRegistryValueStore from a snapshot taken earlier, such as one
            // returned by Read.
            Molds.Platform.Windows.Registry.ExactRegistryValueStore.Restore(key, "NetbiosOptions", original);
        }
        public void Flush()
        {
            Validate(root, key, path, binding);
            Molds.Platform.Windows.Registry.RegistryAccountContextReader.RequireExecutionSid(executionSid);
            key.Flush();
        }
        public void Dispose()
        {
            // The finally block releases root even if disposing key throws.
            try { key.Dispose(); }
            finally { root.Dispose(); }
        }
    }
}
