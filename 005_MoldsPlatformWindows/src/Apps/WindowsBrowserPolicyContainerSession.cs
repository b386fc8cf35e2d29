using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Native HKLM64 session over one reviewed browser policy key that may be created new or removed
/// while still empty. A key created here carries a fresh class string, which Windows keeps for the
/// life of the key, so its instance hash changes if the key is ever deleted and created again.
/// </summary>
internal sealed class WindowsBrowserPolicyContainerSession : IApplicationBrowserPolicyContainerSession
{
    private const string EdgeParentKey = @"SOFTWARE\Policies\Microsoft";
    private const string EdgeKey = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string EdgeUpdateKey = @"SOFTWARE\Policies\Microsoft\EdgeUpdate";
    private const string ReportedPolicies = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies";
    private const string NativePolicies = @"\REGISTRY\MACHINE\SOFTWARE\Policies";
    private const string ClassPrefix = "MoldsBrowserPolicyContainer.";

    /// <summary>KEY_READ with KEY_WOW64_64KEY, the access kept on a newly created key.</summary>
    private const int CreatedKeyAccess = 0x20019 | 0x0100;

    /// <summary>KEY_WOW64_64KEY, the view a key is deleted from.</summary>
    private const int Wow64Key64 = 0x0100;

    private readonly string _path;
    private readonly LocalMachineRegistryPreferenceContext _context;
    private readonly Func<LocalMachineRegistryPreferenceContext> _readContext;
    private readonly RegistryKey _root;
    private bool _disposed;

    private WindowsBrowserPolicyContainerSession(string path, LocalMachineRegistryPreferenceContext context,
        Func<LocalMachineRegistryPreferenceContext> readContext, RegistryKey root)
    {
        _path = path;
        _context = context;
        _readContext = readContext;
        _root = root;
    }

    /// <summary>
    /// Opens the Microsoft parent, the Edge leaf or, when the context selects the updater, the
    /// EdgeUpdate leaf, under a Native Registry64 Edge context that must still be current.
    /// </summary>
    internal static IApplicationBrowserPolicyContainerSession OpenEdge(string path,
        LocalMachineRegistryPreferenceContext context, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(context);
        token.ThrowIfCancellationRequested();
        context.Validate();
        if (context.Transport != "Native" || context.View != LocalMachineRegistryView.Registry64 ||
            !Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem)
            throw new InvalidDataException("The Edge container session requires its exact Native HKLM64 selection.");
        bool includeUpdater;
        if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(
                false, ReportedPolicies, NativePolicies))
            includeUpdater = false;
        else if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(
                true, ReportedPolicies, NativePolicies))
            includeUpdater = true;
        else
            throw new InvalidDataException("The Edge container session has a foreign selected-key context.");
        if (path is not (EdgeParentKey or EdgeKey) && !(includeUpdater && path == EdgeUpdateKey))
            throw new InvalidDataException("The Edge container is outside the reviewed policy keys.");
        var session = new WindowsBrowserPolicyContainerSession(path, context,
            () => NativeLocalMachineRegistryPreferenceContext.AcquireEdgePolicyOriginal(includeUpdater),
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
        try
        {
            session.Check();
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    public ApplicationBrowserPolicyContainerRead Read()
    {
        Check();
        var row = Observe(_root, _path, _context);
        Check();
        return row;
    }

    public (int Status, uint Disposition) CreateNew(ApplicationBrowserPolicyContainerRead before, Action entered,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(entered);
        Check();
        if (before.Exists || !before.ParentExists)
            throw new InvalidDataException("A container is created only where it is absent under an existing parent.");
        using var parent = _root.OpenSubKey(ParentPath(_path), RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadKey | RegistryRights.CreateSubKey)
            ?? throw new InvalidDataException("The container parent is absent.");
        token.ThrowIfCancellationRequested();
        entered();
        // A disposition other than REG_CREATED_NEW_KEY (1) means the key already existed; the
        // caller then refuses the result as an acquired creation.
        var status = RegCreateKeyExW(parent.Handle, Leaf(_path), 0, ClassPrefix + Guid.NewGuid().ToString("N"),
            0, CreatedKeyAccess, 0, out var created, out var disposition);
        created.Dispose();
        return (status, disposition);
    }

    public int RemoveEmpty(ApplicationBrowserPolicyContainerRead expected, Action entered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(entered);
        Check();
        // The key is read again right before the delete; only the same empty instance with the
        // same security may be removed.
        var current = Observe(_root, _path, _context);
        if (!current.Exists || current.ValueNames.Count != 0 || current.SubKeyNames.Count != 0 ||
            current.InstanceSha256 != expected.InstanceSha256 ||
            current.ParentInstanceSha256 != expected.ParentInstanceSha256 ||
            current.SecuritySha256 != expected.SecuritySha256)
            throw new InvalidDataException("The container is no longer the acquired empty instance.");
        using var parent = _root.OpenSubKey(ParentPath(_path), RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadKey | RegistryRights.Delete)
            ?? throw new InvalidDataException("The container parent is absent.");
        token.ThrowIfCancellationRequested();
        entered();
        return RegDeleteKeyExW(parent.Handle, Leaf(_path), Wow64Key64, 0);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _root.Dispose();
    }

    /// <summary>
    /// One complete observation of a policy key and its parent: the parent and leaf instance
    /// hashes (native name and class string), the leaf's owner/group/DACL hash and its value and
    /// subkey names. Absent keys report no hashes and no names.
    /// </summary>
    internal static ApplicationBrowserPolicyContainerRead Observe(RegistryKey root, string path,
        LocalMachineRegistryPreferenceContext context)
    {
        ArgumentNullException.ThrowIfNull(root);
        using var parent = root.OpenSubKey(ParentPath(path), RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
        if (parent is null)
            return new(context, path, false, null, false, null, null, true, 0, [], []);
        var parentInstance = Instance(parent);
        using var leaf = parent.OpenSubKey(Leaf(path), RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadKey);
        if (leaf is null)
            return new(context, path, true, parentInstance, false, null, null, true, 0, [], []);
        var security = leaf.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Group |
            AccessControlSections.Access).GetSecurityDescriptorBinaryForm();
        return new(context, path, true, parentInstance, true, Instance(leaf),
            BoundResourceMutationEvidence.Hash(Convert.ToBase64String(security)), true, 0,
            Array.AsReadOnly(leaf.GetValueNames()), Array.AsReadOnly(leaf.GetSubKeyNames()));
    }

    private void Check()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_readContext() != _context)
            throw new InvalidDataException("The browser policy container context changed.");
    }

    private static string ParentPath(string path) => path[..path.LastIndexOf('\\')];

    private static string Leaf(string path) => path[(path.LastIndexOf('\\') + 1)..];

    private static string Instance(RegistryKey key) => BoundResourceMutationEvidence.Hash(
        "apps-browser-policy-key-instance-v1\n" + NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None) +
        "\n" + ClassName(key));

    /// <summary>The class string the key was created with; empty for keys created without one.</summary>
    private static string ClassName(RegistryKey key)
    {
        var length = 256u;
        var buffer = new char[length + 1];
        var status = RegQueryInfoKeyW(key.Handle, buffer, ref length, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        if (status != 0)
            throw new IOException($"The policy key class could not be read (status {status}).");
        return new string(buffer, 0, (int)length);
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegCreateKeyExW(SafeRegistryHandle key, string subKey, int reserved, string keyClass,
        int options, int access, nint securityAttributes, out SafeRegistryHandle created, out uint disposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegDeleteKeyExW(SafeRegistryHandle key, string subKey, int access, int reserved);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegQueryInfoKeyW(SafeRegistryHandle key, [Out] char[] keyClass, ref uint classLength,
        nint reserved, nint subKeys, nint maxSubKeyLength, nint maxClassLength, nint values, nint maxValueNameLength,
        nint maxValueLength, nint securityDescriptorLength, nint lastWriteTime);
}
