/*
 * Copies an existing power plan into a new plan, lets callers make and probe its selected AC
 * indices, and then deletes it and confirms that it is gone. Duplicate records each plan it
 * creates in a private set. EnsureExplicitAc, OpenController, Delete and IsAbsent refuse any GUID
 * not in that set. ReadActiveScheme, RefreshActive and ReadAcIndices work on plans not created
 * here. Failed powrprof statuses become Win32Exception, except in Delete, which returns its status
 * to the caller.
 */
using Molds.Core.Power;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Power;

/// <summary>Duplicates a plan into an owned plan whose selected AC indices may be probed.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsOwnedPowerSchemePort : IOwnedPowerSchemeProbePort
{
    /// <summary>
    /// Only ever added to, so a deleted plan's GUID still passes RequireOwned. This lets IsAbsent
    /// be called after Delete.
    /// </summary>
    private readonly HashSet<Guid> _owned = [];
    /// <summary>
    /// Win32 ERROR_FILE_NOT_FOUND. IsAbsent reads it from a friendly-name query as the sign that
    /// the plan no longer exists.
    /// </summary>
    private const uint ErrorFileNotFound = 2;

    [DllImport("powrprof.dll")]
    private static extern uint PowerDuplicateScheme(IntPtr rootPowerKey, in Guid source, ref IntPtr destination);

    [DllImport("powrprof.dll", CharSet = CharSet.Unicode)]
    private static extern uint PowerWriteFriendlyName(IntPtr rootPowerKey, in Guid scheme,
        IntPtr subgroup, IntPtr setting, string buffer, uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, in Guid scheme, IntPtr subgroup,
        IntPtr setting, IntPtr buffer, ref uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, in Guid scheme,
        in Guid subgroup, in Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, in Guid scheme,
        in Guid subgroup, in Guid setting, uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerDeleteScheme(IntPtr rootPowerKey, in Guid scheme);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    public Guid ReadActiveScheme() => WindowsPowerPlanReader.ReadActiveSchemeGuid();

    public Guid Duplicate(Guid source, OwnedPowerSchemeProbePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (source == Guid.Empty)
            throw new ArgumentException("An acquired source plan is required.", nameof(source));
        var destination = IntPtr.Zero;
        // Starting from a zero destination, PowerDuplicateScheme allocates the buffer that holds
        // the new plan's GUID. The finally block frees that buffer with LocalFree.
        var status = PowerDuplicateScheme(IntPtr.Zero, in source, ref destination);
        try
        {
            if (status != 0 || destination == IntPtr.Zero)
                throw new Win32Exception(unchecked((int)status), "The owned power plan was not created.");
            // Copies the GUID out of the native buffer before the finally block frees it.
            var guid = Marshal.PtrToStructure<Guid>(destination);
            if (guid == Guid.Empty || guid == source)
                throw new InvalidDataException("The owned power plan identity is incomplete.");
            // Registered before naming, so a plan that was created but could not be named can
            // still be deleted through Delete.
            _owned.Add(guid);
            var buffer = plan.FriendlyName + "\0";
            // Gives the size in bytes of UTF-16 text, including the terminator. For example,
            // "Probe" plus the null is 6 chars, so 12 bytes. checked throws on uint overflow.
            var size = checked((uint)buffer.Length * 2);
            status = PowerWriteFriendlyName(IntPtr.Zero, in guid, IntPtr.Zero, IntPtr.Zero, buffer, size);
            if (status != 0)
                throw new Win32Exception(unchecked((int)status), "The owned power plan was created but could not be named.");
            return guid;
        }
        finally
        {
            if (destination != IntPtr.Zero) LocalFree(destination);
        }
    }

    public bool EnsureExplicitAc(Guid ownedScheme, SelectedPowerSettingAcScope scope)
    {
        RequireOwned(ownedScheme);
        var (subgroup, setting, _, _) = SelectedPowerSettingAcTargets.Get(scope);
        // Reads the effective index first. A failed read throws even if the index is already
        // explicit.
        var status = PowerReadACValueIndex(IntPtr.Zero, in ownedScheme, in subgroup, in setting, out var value);
        if (status != 0) throw new Win32Exception(unchecked((int)status), "The owned plan AC index could not be read.");
        if (WindowsPowerPlanReader.HasExplicitAcIndex(ownedScheme, subgroup, setting)) return false;
        // Writes the value just read back unchanged, so the plan now stores the index explicitly
        // without changing its setting.
        status = PowerWriteACValueIndex(IntPtr.Zero, in ownedScheme, in subgroup, in setting, value);
        if (status != 0) throw new Win32Exception(unchecked((int)status), "The owned plan AC index could not be stored explicitly.");
        return true;
    }

    public IContextBoundPowerSettingAcController OpenController(Guid ownedScheme,
        SelectedPowerSettingAcScope scope)
    {
        RequireOwned(ownedScheme);
        return new WindowsSelectedPowerSettingAcController(scope, ownedScheme);
    }

    public uint Delete(Guid ownedScheme)
    {
        RequireOwned(ownedScheme);
        // Deleting the active plan is refused, and the plan is kept.
        if (ReadActiveScheme() == ownedScheme)
            throw new InvalidOperationException("The owned power plan became active; it was preserved for review.");
        // Returns the raw status. The caller can confirm removal with IsAbsent.
        return PowerDeleteScheme(IntPtr.Zero, in ownedScheme);
    }

    public bool IsAbsent(Guid ownedScheme)
    {
        RequireOwned(ownedScheme);
        uint size = 0;
        // A size query with no buffer. The plan counts as absent only when this returns
        // file-not-found and it also has no scheme backing.
        return PowerReadFriendlyName(IntPtr.Zero, in ownedScheme, IntPtr.Zero, IntPtr.Zero,
            IntPtr.Zero, ref size) == ErrorFileNotFound &&
               !WindowsPowerPlanReader.HasSchemeBacking(ownedScheme);
    }

    public void RefreshActive(Guid activeScheme)
    {
        // Rejects the empty GUID and any plan that is not active now, before activating that same
        // plan again.
        if (activeScheme == Guid.Empty || ReadActiveScheme() != activeScheme)
            throw new InvalidDataException("Only the currently active plan may be refreshed.");
        new WindowsActivePowerSchemeController().Activate(activeScheme);
    }

    public IReadOnlyList<uint> ReadAcIndices(Guid scheme)
    {
        // Result order follows Scopes: the ProcessorIdle index first, then the Ahci index.
        return OwnedPowerSchemeProbeTargets.Scopes.Select(scope =>
        {
            var (subgroup, setting, _, _) = SelectedPowerSettingAcTargets.Get(scope);
            var status = PowerReadACValueIndex(IntPtr.Zero, in scheme, in subgroup, in setting, out var value);
            if (status != 0) throw new Win32Exception(unchecked((int)status), "A selected AC index could not be read.");
            return value;
        }).ToArray();
    }

    private void RequireOwned(Guid scheme)
    {
        if (!_owned.Contains(scheme))
            throw new InvalidDataException("Only the plan created by this probe may be selected.");
    }
}
