/*
 * Reads, deletes and recreates subkeys of the 64-bit LocalMachine Services key, and checks every
 * name with ServiceResidueKeyCleanupTweak.ValidName before touching it. Read gives full detail
 * only for a key that holds exactly one value named Start and no subkeys: the Start value, the
 * owner SID, whether the rules are protected, the explicit rule count, and whether the service
 * manager knows the service. Create rebuilds such a key from a snapshot. It sets the owner before
 * writing Start, and it deletes the new key again if setting the owner fails.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Molds.Platform.Windows.Tweaks;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeServiceResidueKeyPort : IServiceResidueKeyPort
{
    internal static readonly NativeServiceResidueKeyPort Instance = new();
    private const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// Each call opens the root from a new 64-bit base key, so a 32-bit process still sees the
    /// native Services tree. A missing root throws instead of returning null.
    /// </summary>
    private static RegistryKey OpenRoot(bool writable) =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(ServicesRoot, writable)
        ?? throw new InvalidDataException("The Services root is unavailable.");

    public string ReadContext()
    {
        using var root = OpenRoot(false);
        var nativeName = NativeRegistryKeyNameReader.Read(
            root.Handle, CancellationToken.None);
        // The check uses the kernel path of the open handle, not the requested path. Any control
        // set segment between the SYSTEM prefix and the Services suffix passes.
        if (!nativeName.StartsWith(
                @"\REGISTRY\MACHINE\SYSTEM\", StringComparison.OrdinalIgnoreCase)
            || !nativeName.EndsWith(@"\Services", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The opened Services root name is incompatible.");
        // Upper-casing the path gives the same context string whatever casing the kernel reports.
        return string.Concat(
            "machine=", Environment.MachineName, "|view=Registry64|root=",
            nativeName.ToUpperInvariant());
    }

    public IReadOnlyList<string> ListNames()
    {
        using var root = OpenRoot(false);
        return root.GetSubKeyNames();
    }

    public ServiceResidueKeyObservation Read(string name)
    {
        if (!ServiceResidueKeyCleanupTweak.ValidName(name))
            throw new ArgumentException("The service key name is invalid.", nameof(name));
        using var root = OpenRoot(false);
        using var key = root.OpenSubKey(
            name, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey);
        var emptyStart = new RegistryValueSnapshot(false, null, null);
        // A missing key is recorded with no values, and only the service configuration is asked
        // whether the service itself still exists.
        if (key is null)
        {
            var configuration = WindowsServiceStatusProbe.ReadConfiguration(name);
            return new ServiceResidueKeyObservation(
                name, false, 0, 0, emptyStart, null, false, 0, configuration.ServiceAbsent,
                configuration.ReadSucceeded);
        }

        var values = key.GetValueNames();
        var subKeys = key.SubKeyCount;
        // A key with anything besides a lone Start value is reported with its counts only. No
        // value, owner or rules are read, and both service status flags are false.
        if (values.Length != 1
            || !string.Equals(values[0], "Start", StringComparison.OrdinalIgnoreCase)
            || subKeys != 0)
            return new ServiceResidueKeyObservation(
                name, true, values.Length, subKeys, emptyStart,
                null, false, 0, false, false);

        var start = ExactRegistryValueStore.CaptureRoundTripChecked(key, "Start");
        var security = key.GetAccessControl(
            AccessControlSections.Owner | AccessControlSections.Access);
        var owner = (security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier)?.Value;
        // Only explicit rules are counted, because inherited rules are excluded.
        var rules = security.GetAccessRules(
            true, false, typeof(SecurityIdentifier)).Count;
        var status = WindowsServiceStatusProbe.ReadConfiguration(name);
        return new ServiceResidueKeyObservation(
            name, true, values.Length, subKeys, start, owner,
            security.AreAccessRulesProtected, rules, status.ServiceAbsent,
            status.ReadSucceeded);
    }

    public void Delete(string name)
    {
        if (!ServiceResidueKeyCleanupTweak.ValidName(name))
            throw new ArgumentException("The service key name is invalid.", nameof(name));
        using var root = OpenRoot(true);
        // This throws if the key is already gone, and it also fails if the key has gained subkeys.
        root.DeleteSubKey(name, true);
    }

    public void Create(string name, RegistryValueSnapshot start)
    {
        if (!ServiceResidueKeyCleanupTweak.ValidName(name))
            throw new ArgumentException("The service key name is invalid.", nameof(name));
        using var root = OpenRoot(true);
        // CreateSubKey would silently open a key that already exists, so this check is what stops
        // an existing key from being adopted.
        using (var existing = root.OpenSubKey(name))
            if (existing is not null)
                throw new InvalidDataException(
                    "A key with this name exists again; it is not adopted.");
        using var created = root.CreateSubKey(name, true)
            ?? throw new InvalidDataException("The service key could not be created.");
        // A key that another writer filled between the check and the create shows up here as
        // non-empty.
        if (created.ValueCount != 0 || created.SubKeyCount != 0)
            throw new InvalidDataException(
                "The created key is not empty; it is not adopted.");
        try
        {
            SetAdministratorsOwner(root, name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException
                                       or InvalidOperationException
                                       or InvalidDataException)
        {
            // Passing false means a key that has already vanished does not replace the original
            // exception, which the bare throw then rethrows.
            root.DeleteSubKey(name, false);
            throw;
        }
        ExactRegistryValueStore.Restore(created, "Start", start);
        created.Flush();
    }

    internal static void SetAdministratorsOwner(RegistryKey root, string name)
    {
        // TakeOwnership is the right the owner change requires.
        using var owned = root.OpenSubKey(
            name, RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadPermissions | RegistryRights.TakeOwnership)
            ?? throw new InvalidDataException("The created service key could not be reopened.");
        // The new security object carries only the built-in Administrators owner SID, so applying
        // it changes the owner and leaves the access rules alone.
        var security = new RegistrySecurity();
        security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        owned.SetAccessControl(security);
    }
}
