using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// BCD elements of the running boot entry through the BCD WMI provider (root\WMI BcdStore and
/// BcdObject). The running entry is the {current} object only when its GUID equals the kernel's
/// boot identifier. An element's own value is read from the entry; an inherited value from the
/// objects the entry inherits (element 0x14000006), depth first.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class WmiBcdBooleanElementPort : IBcdBooleanElementPort, IBcdBootElementPort
{
    /// <summary>
    /// Identifier passed to OpenObject to reach the {current} object.
    /// </summary>
    private const string CurrentAlias = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";
    private const uint InheritedObjects = 0x14000006;
    /// <summary>
    /// Bound on nested inheritance levels; a deeper chain throws instead of reporting the element
    /// absent.
    /// </summary>
    private const int MaximumInheritanceDepth = 8;
    private const int SystemBootEnvironmentInformation = 90;
    private readonly string _storeFile;

    /// <summary>The system store.</summary>
    internal WmiBcdBooleanElementPort() : this(string.Empty)
    {
    }

    /// <summary>A store file; the empty path is the system store.</summary>
    internal WmiBcdBooleanElementPort(string storeFile)
    {
        // Null is refused; only the empty path selects the system store.
        _storeFile = storeFile ?? throw new ArgumentNullException(nameof(storeFile));
    }

    /// <summary>The kernel's boot identifier (the GUID of the boot entry Windows started from), or null.</summary>
    internal static Guid? ReadKernelBootIdentifier()
    {
        // Only the first 16 bytes are read as the GUID. A non-zero status or an all-zero GUID
        // yields null rather than an exception.
        var buffer = new byte[32];
        var status = NtQuerySystemInformation(SystemBootEnvironmentInformation, buffer, (uint)buffer.Length, out _);
        if (status != 0)
        {
            return null;
        }

        var identifier = new Guid(buffer.AsSpan(0, 16));
        return identifier == Guid.Empty ? null : identifier;
    }

    public Guid ResolveCurrentEntry()
    {
        using var current = OpenObject(CurrentAlias)
            ?? throw new BcdTransportException("The BCD {current} object is not available.");
        if (current["Id"] is not string text || !Guid.TryParse(text, out var entry))
        {
            throw new BcdTransportException("The BCD {current} object has no identifier.");
        }

        // A null boot identifier also fails, so the entry is never assumed to be running when the
        // kernel cannot say.
        if (ReadKernelBootIdentifier() is not { } boot || boot != entry)
        {
            throw new BcdTransportException("The BCD {current} object is not the running boot entry.");
        }

        return entry;
    }

    public BcdBooleanElementObservation Read(Guid entry, uint elementType)
    {
        using var target = OpenObject(entry.ToString("B"))
            ?? throw new BcdTransportException("The boot entry was not found in the BCD store.");
        // The entry's own element wins; inheritance is searched only when the entry carries none.
        var own = ReadElement(target, elementType);
        if (own is not null)
        {
            return new BcdBooleanElementObservation(entry, true, ToBoolean(own), null, null);
        }

        // Each read gets a fresh visited set, shared across the whole search, so each inherited
        // object is examined once even when it is listed twice or forms a cycle.
        var inherited = FindInherited(target, elementType, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return inherited is { } found
            ? new BcdBooleanElementObservation(entry, false, null, found.Source, ToBoolean(found.Element))
            : new BcdBooleanElementObservation(entry, false, null, null, null);
    }

    public void Write(Guid entry, uint elementType, bool value)
    {
        using var target = OpenObject(entry.ToString("B"))
            ?? throw new BcdTransportException("The boot entry was not found in the BCD store.");
        // Invoke throws when the provider refuses; otherwise the result is disposed unused.
        using var result = Invoke(target, "SetBooleanElement", ("Type", elementType), ("Boolean", value));
    }

    public void Delete(Guid entry, uint elementType)
    {
        using var target = OpenObject(entry.ToString("B"))
            ?? throw new BcdTransportException("The boot entry was not found in the BCD store.");
        using var result = Invoke(target, "DeleteElement", ("Type", elementType));
    }

    /// <summary>
    /// Reads one typed element: the entry's own value, else the first inherited one. An element
    /// stored in another form than <paramref name="kind"/> is refused rather than converted.
    /// </summary>
    public BcdElementObservation Read(Guid entry, uint elementType, BcdElementKind kind)
    {
        using var target = OpenObject(entry.ToString("B"))
            ?? throw new BcdTransportException("The boot entry was not found in the BCD store.");
        var own = ReadElement(target, elementType);
        if (own is not null)
        {
            using (own)
            {
                return new BcdElementObservation(entry, true, ToValue(own, kind), null, null);
            }
        }

        var inherited = FindInherited(target, elementType, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        if (inherited is { } found)
        {
            using (found.Element)
            {
                return new BcdElementObservation(entry, false, null, found.Source, ToValue(found.Element, kind));
            }
        }

        return new BcdElementObservation(entry, false, null, null, null);
    }

    /// <summary>Sets the entry's own element in the form of the value's kind.</summary>
    public void Write(Guid entry, uint elementType, BcdElementValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A malformed value is refused before the store is opened.
        if (!value.IsWellFormed)
        {
            throw new BcdTransportException("A malformed BCD element value is not written.");
        }

        using var target = OpenObject(entry.ToString("B"))
            ?? throw new BcdTransportException("The boot entry was not found in the BCD store.");
        // Any kind other than Boolean or Integer is written as an integer list. The ! relies on
        // IsWellFormed having checked the field that matches the kind.
        using var result = value.Kind switch
        {
            BcdElementKind.Boolean => Invoke(target, "SetBooleanElement", ("Type", elementType), ("Boolean", value.Boolean!.Value)),
            BcdElementKind.Integer => Invoke(target, "SetIntegerElement", ("Type", elementType), ("Integer", value.Integer!.Value)),
            _ => Invoke(target, "SetIntegerListElement", ("Type", elementType), ("Integers", value.Integers!.ToArray())),
        };
    }

    /// <summary>
    /// Integers must arrive as ulong or ulong[]; any other stored form throws rather than being
    /// converted.
    /// </summary>
    private static BcdElementValue ToValue(ManagementBaseObject element, BcdElementKind kind) => kind switch
    {
        BcdElementKind.Boolean => BcdElementValue.FromBoolean(ToBoolean(element)),
        BcdElementKind.Integer when element["Integer"] is ulong integer => BcdElementValue.FromInteger(integer),
        BcdElementKind.IntegerList when element["Integers"] is ulong[] integers => BcdElementValue.FromIntegers(integers),
        _ => throw new BcdTransportException("The BCD element is stored in another form than the requested kind."),
    };

    private static bool ToBoolean(ManagementBaseObject element) =>
        element["Boolean"] is bool value
            ? value
            : throw new BcdTransportException("The BCD element is not a boolean element.");

    private (Guid Source, ManagementBaseObject Element)? FindInherited(ManagementObject target, uint elementType, int depth, HashSet<string> visited)
    {
        // Checked on entry, so depths 0 to 7 are searched and a chain that needs depth 8 throws.
        if (depth >= MaximumInheritanceDepth)
        {
            throw new BcdTransportException("The BCD inheritance chain is deeper than its bound.");
        }

        using var list = ReadElement(target, InheritedObjects);
        if (list?["Ids"] is not string[] ids)
        {
            return null;
        }

        foreach (var id in ids)
        {
            // Unparsable ids and ids already visited are skipped; the visited set compares
            // ignoring case.
            if (!Guid.TryParse(id, out var source) || !visited.Add(id))
            {
                continue;
            }

            // An id the store cannot open is skipped, not treated as an error.
            using var inherited = OpenObject(id);
            if (inherited is null)
            {
                continue;
            }

            // The element is handed to the caller undisposed; the caller owns it.
            var element = ReadElement(inherited, elementType);
            if (element is not null)
            {
                return (source, element);
            }

            // The nested chain is searched before the next sibling, so the first match is depth
            // first in listed order.
            if (FindInherited(inherited, elementType, depth + 1, visited) is { } deeper)
            {
                return deeper;
            }
        }

        return null;
    }

    /// <summary>The object with that identifier, or null when the store has none.</summary>
    private ManagementObject? OpenObject(string id)
    {
        // Backslashes are doubled because the file path sits inside a WMI object path literal; the
        // empty path names the system store.
        using var store = new ManagementObject(
            Scope(),
            new ManagementPath($"BcdStore.FilePath=\"{_storeFile.Replace("\\", "\\\\", StringComparison.Ordinal)}\""),
            null);
        // allowFailure lets a missing object come back as null instead of an exception.
        using var result = Invoke(store, "OpenObject", ("Id", id), allowFailure: true);
        if (result["ReturnValue"] is not true || result["Object"] is not ManagementBaseObject found)
        {
            return null;
        }

        using (found)
        {
            // A new instance is bound by path from the returned Id, so that methods can be invoked
            // on it.
            return new ManagementObject(
                Scope(),
                new ManagementPath($"BcdObject.Id=\"{found["Id"]}\",StoreFilePath=\"{_storeFile.Replace("\\", "\\\\", StringComparison.Ordinal)}\""),
                null);
        }
    }

    /// <summary>The element, or null when the object does not carry it.</summary>
    private static ManagementBaseObject? ReadElement(ManagementObject target, uint elementType)
    {
        using var result = Invoke(target, "GetElement", ("Type", elementType), allowFailure: true);
        // Null both when the call fails and when it returns no element.
        return result["ReturnValue"] is true ? result["Element"] as ManagementBaseObject : null;
    }

    private static ManagementBaseObject Invoke(ManagementObject target, string method, params (string Name, object Value)[] arguments) =>
        Invoke(target, method, arguments, false);

    private static ManagementBaseObject Invoke(ManagementObject target, string method, (string Name, object Value) argument, bool allowFailure) =>
        Invoke(target, method, [argument], allowFailure);

    private static ManagementBaseObject Invoke(ManagementObject target, string method, (string Name, object Value)[] arguments, bool allowFailure)
    {
        using var parameters = target.GetMethodParameters(method);
        foreach (var (name, value) in arguments)
        {
            parameters[name] = value;
        }

        // Each call is limited to 30 seconds; a null result throws.
        var result = target.InvokeMethod(method, parameters, new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(30) })
            ?? throw new BcdTransportException($"The BCD {method} call returned nothing.");
        if (!allowFailure && result["ReturnValue"] is not true)
        {
            // Disposed before throwing, since the caller never receives it.
            result.Dispose();
            throw new BcdTransportException($"The BCD {method} call was refused.");
        }

        return result;
    }

    private static ManagementScope Scope() =>
        new(@"\\.\root\WMI", new ConnectionOptions
        {
            Impersonation = ImpersonationLevel.Impersonate,
            EnablePrivileges = true,
        });

    /// <summary>
    /// Loaded from System32 only.
    /// </summary>
    [DllImport("ntdll.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NtQuerySystemInformation(int informationClass, byte[] buffer, uint length, out uint returned);
}
