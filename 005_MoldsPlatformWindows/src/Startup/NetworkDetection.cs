/*
 * Holds a generic record for a timed probe stage result and a static class that reads Windows
 * network bindings through the NetCfg COM interfaces and the registry. Enumeration and binding
 * queries return raw HRESULTs, and the classifiers turn them into true, false or null, where null
 * means an undetermined outcome. The other helpers build and check the collected data.
 * TryAddAdapterIdentity keeps adapter GUIDs and names unique. CompleteBindings accepts only a
 * full, duplicate-free set of binding rows and returns it in a stable order.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Startup;

/// <summary>
/// A probe stage result with its elapsed time, an optional inconclusive reason and optional extra stage totals.
/// </summary>
/// <typeparam name="T">The policy result carried by this stage.</typeparam>
internal sealed record NetworkProbeSectionResult<T>(
   T Value,
   string StageName,
   long ElapsedMilliseconds,
   string? InconclusiveReason,
   IReadOnlyDictionary<string, long>? AdditionalStages = null);

/// <summary>
/// Inspects NetCfg bindings through the Windows NetCfg COM interfaces.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsNetCfgBindingProbe
{
   /// <summary>
   /// ReadConnectionName appends "{guid}\Connection" to this key. The GUID in this path is the same
   /// value as NetAdapterClassGuid.
   /// </summary>
   private const string NetworkConnectionRoot =
      @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";
   /// <summary>
   /// HResultOk is S_OK. HResultFalse is S_FALSE, a success code that carries a negative answer,
   /// such as the end of an enumeration or "not bound".
   /// </summary>
   private const int HResultOk = 0;
   private const int HResultFalse = 1;
   /// <summary>
   /// RPC_E_CHANGED_MODE is what CoInitializeEx returns when the thread already uses a different
   /// apartment model.
   /// </summary>
   private const int RpcEChangedMode = unchecked((int)0x80010106);
   private const uint CoInitMultiThreaded = 0x0;
   private static readonly Guid NetCfgClassId = new Guid("5B035261-40F9-11D1-AAEC-00805FC1270E");
   private static readonly Guid NetAdapterClassGuid = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
   private static readonly string[] AuditedComponentIds =
   [
      "ms_lldp", // Microsoft LLDP Protocol Driver
      "ms_implat", // Microsoft Network Adapter Multiplexor Protocol
      "ms_rspndr", // Link-Layer Topology Discovery Responder
      "ms_tcpip6", // Internet Protocol Version 6
      "ms_server", // File and Printer Sharing for Microsoft Networks
      "ms_msclient", // Client for Microsoft Networks
      "ms_lltdio" // Link-Layer Topology Discovery Mapper I/O
   ];

   [DllImport("ole32.dll", ExactSpelling = true)]
   private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

   [DllImport("ole32.dll", ExactSpelling = true)]
   private static extern void CoUninitialize();

   /// <summary>
   /// Returns true only for S_OK with exactly one component fetched and a non-null component.
   /// Returns false only for S_FALSE with zero fetched and no component, which marks the end of
   /// enumeration. Every other mix is null, so a caller can tell a broken enumerator from a
   /// finished one; for example (0, 0, true) gives null.
   /// </summary>
   internal static bool? ClassifyNextResult(int hresult, uint fetched, bool hasComponent)
      => (hresult, fetched) switch
      {
         (HResultOk, 1) when hasComponent => true,
         (HResultFalse, 0) when !hasComponent => false,
         _ => null
      };

   /// <summary>
   /// Maps an IsBoundTo-style result: S_OK means bound, S_FALSE means not bound, and any other code
   /// is null.
   /// </summary>
   internal static bool? ClassifyBindingResult(int hresult)
      => hresult switch
      {
         HResultOk => true,
         HResultFalse => false,
         _ => null
      };

   /// <summary>
   /// Checks both sets before it adds to either, so a rejected adapter leaves both sets unchanged.
   /// An empty GUID, a blank name, or a GUID or name already seen returns false. How names are
   /// compared depends on the comparer the caller chose for adapterNames.
   /// </summary>
   internal static bool TryAddAdapterIdentity(
      Guid instanceGuid,
      string? name,
      ISet<Guid> instanceGuids,
      ISet<string> adapterNames)
   {
      if (instanceGuid == Guid.Empty || string.IsNullOrWhiteSpace(name)
         || instanceGuids.Contains(instanceGuid) || adapterNames.Contains(name))
      {
         return false;
      }

      instanceGuids.Add(instanceGuid);
      adapterNames.Add(name);
      return true;
   }

   /// <summary>
   /// A single null row, a blank name or component ID, or a repeated (Name, ComponentId) pair under
   /// case-insensitive comparison rejects the whole list as null. For example,
   /// "Ethernet"/"ms_tcpip6" followed by "ETHERNET"/"MS_TCPIP6" returns null.
   /// </summary>
   internal static IReadOnlyList<MoldsNetworkBindingState>? CompleteBindings(
      IReadOnlyList<MoldsNetworkBindingState> rows)
   {
      var seen = new HashSet<(string Name, string ComponentId)>(BindingIdentityComparer.Instance);
      foreach (var row in rows)
      {
         if (row is null || string.IsNullOrWhiteSpace(row.Name) || string.IsNullOrWhiteSpace(row.ComponentId)
            || !seen.Add((row.Name, row.ComponentId)))
         {
            return null;
         }
      }

      // An empty input also counts as incomplete. A valid list comes back as a new array, sorted
      // case-insensitively by name and then by component ID, so the order does not depend on
      // enumeration order.
      return rows.Count == 0
         ? null
         : rows
            .OrderBy(state => state.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(state => state.ComponentId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
   }

   /// <summary>
   /// The interpolation "{{{instanceGuid:D}}}" yields the GUID wrapped in braces. The method
   /// returns null when the key or its Name value is missing. DoNotExpandEnvironmentNames returns
   /// the stored text without expanding environment variables.
   /// </summary>
   private static string? ReadConnectionName(Guid instanceGuid)
   {
      using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
         $"{NetworkConnectionRoot}\\{{{instanceGuid:D}}}\\Connection");
      return key?.GetValue(
         "Name",
         null,
         RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
   }

   /// <summary>
   /// Only COMException becomes null; any other exception still reaches the caller.
   /// </summary>
   private static string? SafeGetDisplayName(INetCfgComponent component)
   {
      try
      {
         return component.GetDisplayName();
      }
      catch (COMException)
      {
         return null;
      }
   }

   /// <summary>
   /// FinalReleaseComObject drops the runtime wrapper's reference count to zero. Null values and
   /// values that are not COM objects are ignored.
   /// </summary>
   private static void ReleaseComObject(object? value)
   {
      if (value is null || !Marshal.IsComObject(value))
      {
         return;
      }

      try
      {
         Marshal.FinalReleaseComObject(value);
      }
      catch (InvalidComObjectException)
      {
         // Already released by another interface in this object graph.
      }
   }

   /// <summary>
   /// Pairs an adapter's resolved name with its live COM component, which must be released
   /// separately.
   /// </summary>
   private sealed record AdapterComponent(string Name, INetCfgComponent Component);

   /// <summary>
   /// For ComImport interfaces that derive from IUnknown, the method order must match the native
   /// vtable; reordering or removing a declaration calls the wrong slot. PreserveSig makes Next
   /// return its HRESULT for ClassifyNextResult instead of throwing.
   /// </summary>
   [ComImport]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   [Guid("C0E8AE92-306E-11D1-AACF-00805FC1270E")]
   private interface IEnumNetCfgComponent
   {
      [PreserveSig]
      int Next(uint celt, out INetCfgComponent? rgelt, out uint pceltFetched);

      [PreserveSig]
      int Skip(uint celt);

      [PreserveSig]
      int Reset();

      [PreserveSig]
      int Clone(ref IEnumNetCfgComponent? ppenum);
   }

   /// <summary>
   /// These methods have no PreserveSig, so a failure HRESULT surfaces as a COMException and the
   /// last native out parameter becomes the return value.
   /// </summary>
   [ComImport]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   [Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E")]
   private interface INetCfg
   {
      void Initialize(IntPtr pvReserved);

      void Uninitialize();

      void Apply();

      void Cancel();

      IEnumNetCfgComponent EnumComponents(
         [MarshalAs(UnmanagedType.LPStruct)] Guid pguidClass);

      INetCfgComponent? FindComponent([MarshalAs(UnmanagedType.LPWStr)] string pszwInfId);

      IntPtr QueryNetCfgClass(
         [MarshalAs(UnmanagedType.LPStruct)] Guid pguidClass,
         Guid riid);
   }

   /// <summary>
   /// Its getters throw COMException on failure, which is why the display name is read through
   /// SafeGetDisplayName.
   /// </summary>
   [ComImport]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   [Guid("C0E8AE99-306E-11D1-AACF-00805FC1270E")]
   private interface INetCfgComponent
   {
      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetDisplayName();

      void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string pszwDisplayName);

      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetHelpText();

      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetId();

      uint GetCharacteristics();

      Guid GetInstanceGuid();

      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetPnpDevNodeId();

      Guid GetClassGuid();

      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetBindName();

      uint GetDeviceStatus();

      IntPtr OpenParamKey();

      void RaisePropertyUi(
         IntPtr hwndParent,
         uint dwFlags,
         IntPtr punkContext);
   }

   /// <summary>
   /// IsBoundTo and the other PreserveSig methods return raw HRESULTs so that S_FALSE reads as "not
   /// bound" rather than being lost.
   /// </summary>
   [ComImport]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   [Guid("C0E8AE9E-306E-11D1-AACF-00805FC1270E")]
   private interface INetCfgComponentBindings
   {
      [PreserveSig]
      int BindTo(INetCfgComponent pnccItem);

      [PreserveSig]
      int UnbindFrom(INetCfgComponent pnccItem);

      [PreserveSig]
      int SupportsBindingInterface(
         uint dwFlags,
         [MarshalAs(UnmanagedType.LPWStr)] string pszwInterfaceName);

      [PreserveSig]
      int IsBoundTo(INetCfgComponent pnccItem);

      [PreserveSig]
      int IsBindableTo(INetCfgComponent pnccItem);

      IntPtr EnumBindingPaths(uint dwFlags);

      int MoveBefore(IntPtr pncbItemSrc, IntPtr pncbItemDest);

      int MoveAfter(IntPtr pncbItemSrc, IntPtr pncbItemDest);
   }

   /// <summary>
   /// Compares both parts case-insensitively and hashes each part with the same comparer, so pairs
   /// that differ only in case land in the same bucket and count as equal.
   /// </summary>
   private sealed class BindingIdentityComparer : IEqualityComparer<(string Name, string ComponentId)>
   {
      public static BindingIdentityComparer Instance { get; } = new();

      public bool Equals((string Name, string ComponentId) x, (string Name, string ComponentId) y)
         => StringComparer.OrdinalIgnoreCase.Equals(x.Name, y.Name)
            && StringComparer.OrdinalIgnoreCase.Equals(x.ComponentId, y.ComponentId);

      public int GetHashCode((string Name, string ComponentId) obj)
         => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name),
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ComponentId));
   }
}
