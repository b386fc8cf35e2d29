/*
 * Opens and identifies HKLM registry keys through native calls and binds Services-branch key names
 * to the native name of an already opened root. OpenReadOnly opens a policy key with an explicit
 * 32- or 64-bit view, reads the acquired handle's native name through Read and Decode, then
 * reopens the key as a RegistryKey and returns it only if both native names match.
 * NativeSystemRegistryNameBinding records a Services root's native name once and then checks a
 * family root or a leaf against it by both its reported HKEY_LOCAL_MACHINE name and its native
 * name. The binding can also serialize that context to JSON, with or without account observations.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Domain;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.ComponentModel;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// Fixed description of the environment a WSUS policy read ran in; the machine name is kept only as
/// a SHA-256 value.
/// </summary>
internal sealed record WsusPolicyRuntimeObservation(
    string Transport,
    string MachineNameSha256,
    string WindowsVersion,
    string Architecture,
    bool Is64BitProcess,
    bool Is64BitOperatingSystem);

/// <summary>
/// Native open status paired with the handle, if any, that the open produced.
/// </summary>
internal sealed record WsusPolicyReadOpenResult(
    int NativeStatus,
    IWsusPolicyReadHandle? Handle);

/// <summary>
/// Result of one WSUS policy read: the context, the frozen state, the native open statuses and the
/// start and completion times. The trailing flags are constant false and are not set from
/// constructor input.
/// </summary>
internal sealed class WsusPolicyReadObservation
{
    private readonly LocalMachineRegistryPreferenceState _state;

    internal WsusPolicyReadObservation(
        LocalMachineRegistryPreferenceContext context,
        LocalMachineRegistryPreferenceState state,
        int leafOpenStatus,
        int? secondAbsenceOpenStatus,
        DateTimeOffset startedAtUtc,
        DateTimeOffset completedAtUtc)
    {
        Context = context;
        // The state goes through FreezeWsusReadState here and again in the State getter, so
        // callers never receive the stored instance as it was passed in.
        _state = NativeLocalMachineRegistryPreferenceContext.FreezeWsusReadState(state);
        LeafOpenStatus = leafOpenStatus;
        SecondAbsenceOpenStatus = secondAbsenceOpenStatus;
        StartedAtUtc = startedAtUtc;
        CompletedAtUtc = completedAtUtc;
    }

    internal LocalMachineRegistryPreferenceContext Context { get; }
    internal LocalMachineRegistryPreferenceState State =>
        NativeLocalMachineRegistryPreferenceContext.FreezeWsusReadState(_state);
    internal int LeafOpenStatus { get; }
    internal int? SecondAbsenceOpenStatus { get; }
    internal DateTimeOffset StartedAtUtc { get; }
    internal DateTimeOffset CompletedAtUtc { get; }
    internal bool NativeQualified => false;
    internal bool MutationAuthorized => false;
    internal bool PhysicalIdentityVerified => false;
    internal bool ConsumerVerified => false;
    internal bool AtomicSnapshot => false;
}

/// <summary>
/// Reads a registry key's full native name from its handle and opens HKLM policy keys so that the
/// object returned is bound to the handle that the native open checked.
/// </summary>
internal static class NativeRegistryKeyNameReader
{
    internal const int KeyNameInformation = 3;
    internal const int BufferTooSmall = unchecked((int)0xC0000023);
    internal const int BufferOverflow = unchecked((int)0x80000005);
    /// <summary>
    /// Upper bound, in bytes, on any reported name size; both the sizing result and the decoded
    /// result must fall within it.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024;
    private const int MaximumAttempts = 3;
    private const int Success = 0;
    private const int FileNotFound = 2;
    private const int PathNotFound = 3;
    /// <summary>
    /// Little-endian UTF-16 without a byte order mark that throws on invalid bytes, so malformed
    /// name data raises an error and is not replaced.
    /// </summary>
    private static readonly UnicodeEncoding StrictUnicode = new(
        bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegOpenKeyExW(
        SafeRegistryHandle parent, string path, uint options, uint access, out SafeRegistryHandle result);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("ntdll.dll", ExactSpelling = true)]
    private static extern int NtQueryKey(
        SafeRegistryHandle key,
        int informationClass,
        [Out] byte[]? buffer,
        uint length,
        out uint resultLength);

    internal static RegistryKey? OpenReadOnly(RegistryKey parent, string path, RegistryView view)
        => OpenReadOnly(parent, path, view, out _);

    /// <summary>
    /// Returns null only when the key is natively absent (status 2 or 3 with no usable handle);
    /// every other failure throws. nativeStatus is set to the raw status before validation, so the
    /// caller sees it even when the method then throws.
    /// </summary>
    internal static RegistryKey? OpenReadOnly(RegistryKey parent, string path, RegistryView view, out int nativeStatus)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Only HKEY_LOCAL_MACHINE\SOFTWARE\Policies and keys beneath it are accepted; a path such
        // as SOFTWARE\PoliciesX fails because it neither equals the root nor starts with the root
        // plus a backslash.
        if (!string.Equals(parent.Name, "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
            || (!path.Equals(
                "SOFTWARE\\Policies",
                StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith(
                    "SOFTWARE\\Policies\\",
                    StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The status-preserving opener is outside its reviewed local policy root.");
        }

        // Rejects paths over 2048 characters, empty segments (from leading, trailing or doubled
        // backslashes), "." or ".." segments, control characters, forward slashes, and any view
        // other than the explicit 64- or 32-bit registry views.
        var invalidPath = path.Length > 2048
            || path.Split('\\').Any(static part => part.Length == 0
                || part is "." or ".."
                || part.Any(static c => char.IsControl(c) || c == '/'))
            || view is not (RegistryView.Registry64 or RegistryView.Registry32);
        if (invalidPath)
        {
            throw new InvalidDataException("The selected Registry key path or view is invalid.");
        }

        const uint KEY_READ = 0x20019;
        const uint KEY_WOW64_64KEY = 0x0100;
        const uint KEY_WOW64_32KEY = 0x0200;
        // The WOW64 flag follows the requested view, so the native open reads the same view on 32-
        // and 64-bit processes.
        var access = KEY_READ | (view == RegistryView.Registry64 ? KEY_WOW64_64KEY : KEY_WOW64_32KEY);
        var status = RegOpenKeyExW(parent.Handle, path, 0, access, out var handle);

        // Any nonzero acquisition status other than absence, or a status/handle disagreement,
        // is fail-closed before any materialized RegistryKey can double as authority.
        nativeStatus = status;
        // The native handle is disposed when this block exits on every path; only the separately
        // reopened RegistryKey can leave the method.
        using (handle)
        {
            if (!ValidateOpenResult(status, handle is not null && !handle.IsInvalid && !handle.IsClosed))
            {
                return null;
            }

            // The acquired handle's name is read before the reopen, so the comparison below
            // measures the reopened key against a name taken from the status-checked handle.
            var acquiredName = Read(handle, CancellationToken.None);
            RegistryKey? reopened = null;
            try
            {
                // The independently reopened object is disposable; the acquired handle remains
                // private and is compared by exact canonical name before it may become authority.
                reopened = parent.OpenSubKey(path, false)
                    ?? throw new InvalidDataException("The status-confirmed Registry key could not be materialized read-only.");
                var reopenedName = Read(reopened.Handle, CancellationToken.None);
                // A mismatch throws, and the catch below disposes the reopened key before
                // rethrowing, so a key whose name differs never reaches the caller.
                RequireMatchingReopenedNames(acquiredName, reopenedName);
                return reopened;
            }
            catch
            {
                reopened?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Both names must be non-empty and free of control characters, the acquired name must start
    /// with a backslash, and the two must match ignoring case.
    /// </summary>
    internal static void RequireMatchingReopenedNames(string acquired, string reopened)
    {
        if (string.IsNullOrEmpty(acquired)
            || string.IsNullOrEmpty(reopened)
            || acquired[0] != '\\'
            || acquired.Any(char.IsControl)
            || reopened.Any(char.IsControl)
            || !string.Equals(acquired, reopened, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The independently reopened Registry name differs from the acquired read handle.");
        }
    }

    /// <summary>
    /// Truth table: success with a usable handle returns true; file- or path-not-found without a
    /// handle returns false; success without a handle, or a usable handle with any other status,
    /// throws InvalidDataException; every remaining status throws Win32Exception carrying that
    /// status.
    /// </summary>
    internal static bool ValidateOpenResult(int status, bool usableHandle)
    {
        bool nativeAbsence = status is FileNotFound or PathNotFound;
        if (status == Success && usableHandle)
        {
            return true;
        }
        if (nativeAbsence && !usableHandle)
        {
            return false;
        }
        if (status == Success || usableHandle)
        {
            throw new InvalidDataException("Registry open status and returned handle disagree.");
        }
        throw new Win32Exception(status, "The selected Registry key could not be opened.");
    }

    internal static string Read(SafeRegistryHandle key, CancellationToken token)
        => Read(key, NtQueryKey, token);

    /// <summary>
    /// Two-phase query through the injectable Query delegate: a sizing call with no buffer must
    /// report one of the two buffer-size statuses, then up to three filled calls follow. Each retry
    /// requires the reported size to grow strictly, so a size that repeats or shrinks stops the
    /// loop instead of spinning.
    /// </summary>
    internal static string Read(
        SafeRegistryHandle key,
        Query query,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(query);
        CheckHandle(key, token);
        // The call without a buffer has to report that a buffer is needed; a success here would
        // mean a name with no content and is rejected with the other unexpected statuses.
        var status = query(key, KeyNameInformation, null, 0, out var length);
        if (!NeedsBuffer(status))
        {
            throw new InvalidDataException($"Registry key name sizing was not confirmed (NTSTATUS 0x{status:X8}).");
        }
        ValidateSize(length);

        for (var attempt = 0; attempt < MaximumAttempts; ++attempt)
        {
            CheckHandle(key, token);
            // The size is checked before use, so this checked cast cannot overflow: length never
            // exceeds 64 KiB.
            var buffer = new byte[checked((int)length)];
            status = query(key, KeyNameInformation, buffer, length, out var returned);
            // The handle is checked again after the query, so a handle that was closed during the
            // call does not pass as a valid result.
            CheckHandle(key, token);
            if (status == Success)
            {
                return Decode(buffer, returned);
            }
            if (!NeedsBuffer(status))
            {
                throw new InvalidDataException($"Registry key name query failed (NTSTATUS 0x{status:X8}).");
            }
            ValidateSize(returned);
            // Example: a first size of 40 followed by a reported 40 throws here; 40 followed by 60
            // retries with a 60-byte buffer.
            if (returned <= length)
            {
                throw new InvalidDataException("Registry key name growth is inconsistent.");
            }
            length = returned;
        }
        throw new InvalidDataException("Registry key name did not stabilize within the acquisition bound.");
    }

    /// <summary>
    /// The buffer holds a 32-bit little-endian byte count followed by UTF-16 name data. Example:
    /// returned = 12 and a prefix of 8 give four characters; a prefix of 7 (odd) or 10 (more than
    /// 12 - 4) is rejected.
    /// </summary>
    internal static string Decode(ReadOnlySpan<byte> buffer, uint returned)
    {
        // At least the length prefix and one UTF-16 character must be present, and the reported
        // count cannot exceed the cap or the buffer actually supplied.
        if (returned < sizeof(uint) + sizeof(char) || returned > MaximumBytes || returned > buffer.Length)
        {
            throw new InvalidDataException("Registry key name result is incomplete.");
        }

        var byteLength = BinaryPrimitives.ReadUInt32LittleEndian(buffer);
        if (byteLength == 0 || (byteLength & 1) != 0 || byteLength > returned - sizeof(uint))
        {
            throw new InvalidDataException("Registry key name byte length is invalid.");
        }

        string value;
        try
        {
            // Decodes exactly the prefixed byte count, so trailing bytes in the buffer are
            // ignored.
            value = StrictUnicode.GetString(buffer.Slice(sizeof(uint), checked((int)byteLength)));
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Registry key name has invalid Unicode.", exception);
        }
        // A native key name is absolute, so it must start with a backslash; value[0] is safe
        // because byteLength is at least 2.
        if (value[0] != '\\' || value.Any(char.IsControl))
        {
            throw new InvalidDataException("Registry key name is not a complete native name.");
        }
        return value;
    }

    /// <summary>
    /// Both named statuses mean the same here: the buffer has to be larger.
    /// </summary>
    private static bool NeedsBuffer(int status) => status is BufferOverflow or BufferTooSmall;

    private static void ValidateSize(uint length)
    {
        if (length < sizeof(uint) + sizeof(char) || length > MaximumBytes)
        {
            throw new InvalidDataException("Registry key name exceeds the acquisition bound or is incomplete.");
        }
    }

    /// <summary>
    /// Cancellation is checked before handle state, so a cancelled token wins even when the handle
    /// is also closed.
    /// </summary>
    private static void CheckHandle(SafeRegistryHandle key, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (key.IsClosed || key.IsInvalid)
        {
            throw new InvalidDataException("Registry key handle is unavailable.");
        }
    }

    /// <summary>
    /// Matches the NtQueryKey signature, so Read can take a substitute query in place of the native
    /// call.
    /// </summary>
    internal delegate int Query(
        SafeRegistryHandle key,
        int informationClass,
        byte[]? buffer,
        uint length,
        out uint resultLength);
}

/// <summary>
/// Binds an opened Services root to its canonical native name; a selected leaf is only validated
/// relative to that already-held root and its family.
/// </summary>
internal sealed class NativeSystemRegistryNameBinding
{
    internal const string ServicesRoot = "SYSTEM\\CurrentControlSet\\Services";
    internal const string NetBtRoot =
        "SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces";
    private const string NativeSystem = "\\REGISTRY\\MACHINE\\SYSTEM\\";

    internal string Family { get; }
    internal string NativeServicesRoot { get; }

    /// <summary>
    /// Accepts only the two known families and a reported Services root, and requires the native
    /// root to have the form \REGISTRY\MACHINE\SYSTEM\&lt;branch&gt;\Services.
    /// </summary>
    internal NativeSystemRegistryNameBinding(
        string family,
        string reportedRoot,
        string nativeRoot)
    {
        if (family is not (ServicesRoot or NetBtRoot))
        {
            throw new InvalidDataException("Registry family is outside the acquired scope.");
        }
        if (!string.Equals(
                reportedRoot,
                "HKEY_LOCAL_MACHINE\\" + ServicesRoot,
                StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(nativeRoot)
            || !nativeRoot.StartsWith(
                NativeSystem,
                StringComparison.OrdinalIgnoreCase)
            || !nativeRoot.EndsWith("\\Services", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The opened Services root name is incompatible.");
        }
        // Takes the segment between the SYSTEM prefix and the trailing \Services; for
        // \REGISTRY\MACHINE\SYSTEM\X\Services it is "X", which must be one non-empty segment of at
        // most 255 characters with no separators.
        var mapping = nativeRoot[NativeSystem.Length..^"\\Services".Length];
        if (!NativeLeaf(mapping, 255))
        {
            throw new InvalidDataException("The returned SYSTEM branch name is incomplete or outside the bounded family.");
        }
        Family = family;
        NativeServicesRoot = nativeRoot;
    }

    /// <summary>
    /// The native name is read from the same handle the RegistryKey holds, so the binding describes
    /// the key the caller actually opened.
    /// </summary>
    internal static NativeSystemRegistryNameBinding Acquire(string family, RegistryKey services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new(
            family,
            services.Name,
            NativeRegistryKeyNameReader.Read(services.Handle, CancellationToken.None));
    }

    /// <summary>
    /// The leaf after the family must be one segment, up to 256 characters under the Services root
    /// or 255 under NetBT interfaces. The returned path is relative to the Services root, not to
    /// the family.
    /// </summary>
    internal string RelativeLeaf(string selected)
    {
        if (selected is null || !selected.StartsWith(
                Family + "\\",
                StringComparison.OrdinalIgnoreCase)
            || !NativeLeaf(selected[(Family.Length + 1)..], Family == ServicesRoot ? 256 : 255))
        {
            throw new InvalidDataException("Registry leaf selection is outside the acquired family.");
        }
        // Example: NetBT family with selected "…\Services\NetBT\Parameters\Interfaces\Tcpip_A"
        // returns "NetBT\Parameters\Interfaces\Tcpip_A".
        return selected[(ServicesRoot.Length + 1)..];
    }

    internal void ValidateServicesRoot(string reported, string native)
        => ValidateName(ServicesRoot, NativeServicesRoot, reported, native);

    /// <summary>
    /// The expected native name is the bound native Services root plus the family's suffix past the
    /// Services root; for the Services family itself the suffix is empty.
    /// </summary>
    internal void ValidateFamilyRoot(string reported, string native)
        => ValidateName(
            Family,
            NativeServicesRoot + Family[ServicesRoot.Length..],
            reported,
            native);

    /// <summary>
    /// The selected leaf must have the reported name HKEY_LOCAL_MACHINE\&lt;selected&gt; and the
    /// native name of the bound root plus the relative path that RelativeLeaf returns.
    /// </summary>
    internal void ValidateLeaf(string selected, string reported, string native)
    {
        var relative = RelativeLeaf(selected);
        ValidateName(selected, NativeServicesRoot + "\\" + relative, reported, native);
    }

    /// <summary>
    /// A 64-bit process on a 32-bit operating system is contradictory and is rejected before
    /// anything is written.
    /// </summary>
    internal string SerializeContext(bool process64, bool os64)
    {
        if (process64 && !os64)
        {
            throw new InvalidDataException("Registry execution architecture is inconsistent.");
        }
        // Writes a fixed-shape JSON record of the binding; the constant fields mark that only
        // opened key names serve as evidence and that object and account identity were not
        // acquired.
        return JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            Source = "Native",
            Hive = "HKLM",
            View = "Default",
            Process64 = process64,
            OperatingSystem64 = os64,
            Family,
            NativeServicesRoot,
            NameEvidence = "OpenedKeyNamesOnly",
            ObjectIdentity = "NotAcquired",
            AccountContext = "NotAcquired",
        });
    }

    /// <summary>
    /// Same record as the overload without accounts, plus hashed execution and account-domain SIDs;
    /// the account observation must pass Validate before the architecture check and serialization.
    /// </summary>
    internal string SerializeContext(
        bool process64,
        bool os64,
        RegistryAccountContextObservation accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        accounts.Validate();
        if (process64 && !os64)
        {
            throw new InvalidDataException("Registry execution architecture is inconsistent.");
        }
        return JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            AccountContextVersion = 1,
            Source = "Native",
            Hive = "HKLM",
            View = "Default",
            Process64 = process64,
            OperatingSystem64 = os64,
            Family,
            NativeServicesRoot,
            NameEvidence = "OpenedKeyNamesAndSidObservations",
            MachineIdentity = "NotProvenUnique",
            ExecutionIdentity = "ObservedExecutionSidHash",
            ObjectIdentity = "NotAcquired",
            AccountDomain = "SystemAccountDomain_NotUniqueMachine",
            accounts.ExecutionSidSha256,
            accounts.AccountDomainSidSha256,
        });
    }

    /// <summary>
    /// One path segment: non-empty, within the limit, not "." or "..", and containing no control
    /// character, forward slash or backslash.
    /// </summary>
    private static bool NativeLeaf(string text, int maximum)
        => text.Length > 0 && text.Length <= maximum
            && text != "." && text != ".."
            && !text.Any(
                static c => char.IsControl(c) || c == '/' || c == '\\');

    /// <summary>
    /// Both comparisons ignore case: the managed name must be HKEY_LOCAL_MACHINE\ followed by the
    /// logical path, and the native name must equal the expected native path.
    /// </summary>
    private static void ValidateName(string logical, string expected, string reported, string native)
    {
        if (!string.Equals(
                reported,
                "HKEY_LOCAL_MACHINE\\" + logical,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(native, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The held Registry key name differs from the acquired branch or selected leaf.");
        }
    }
}
