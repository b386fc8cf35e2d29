/*
 * Pins down the PS_MMAgent WMI provider, the sysmain.dll it registers and the WMI host process
 * that has loaded it, and reports them as two evidence hashes. The constructor gathers the
 * baseline in order: it reads and checks the WMI and registry registration, opens the DLL
 * read-only, hashes it and records its signer, then resolves the single host PID and holds that
 * process. Observe compares every one of these against the baseline and returns a snapshot of a
 * registration hash and a host hash. Any mismatch, gap or cancellation throws, and a failed
 * construction releases whatever was already acquired.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Execution;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Security;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Memory;

[SupportedOSPlatform("windows")]
internal sealed class WindowsMMAgentProviderLease : IMMAgentNativeProviderLease
{
    private const string Namespace = @"root\Microsoft\Windows\PS_MMAgent";
    private const string Provider = "PS_MMAgent"; private const string ClassId = "{382AC1B5-9C16-4CCD-9D00-D5053977B8D6}";
    private WindowsTrustFileOpenResult? _file; private SafeProcessHandle? _retained; private Process? _process;
    /// <summary>
    /// Records have value equality, so Observe compares a freshly read Registration with the stored
    /// one field by field with `!=`.
    /// </summary>
    private sealed record Registration(string ProviderName, string Clsid, string HostingModel, RegistryView View,
        RegistryValueKind PathKind, string RawPath, string ThreadingModel);
    private Registration? _registration; private WindowsTrustFileState? _fileState;
    private string? _digest, _signerSha256; private int _pid; private long _created; private bool _disposed;
    internal static IMMAgentNativeProviderLease OpenNative(CancellationToken token) =>
        new WindowsMMAgentProviderLease(token);
    private WindowsMMAgentProviderLease(CancellationToken token)
    {
        try
        {
            // The registry is read through the 64-bit view, and the module list is taken from the
            // host process.
            if (!Environment.Is64BitProcess) throw new InvalidDataException("MMAgent provider architecture is not qualified.");
            token.ThrowIfCancellationRequested();
            _registration = ReadRegistration(token);
            _file = WindowsTrustVerifier.OpenReadOnlyFile(LibraryPath, WindowsTrustVerifier.QueryDriveTypeNative,
                WindowsTrustVerifier.OpenReadFileNative, WindowsTrustVerifier.QueryFinalPathNative,
                WindowsTrustVerifier.QueryFileInformationNative, token);
            // Without a held lease, the digest and signer observations below could not be tied to
            // the same open file.
            if (_file.Lease is null) throw new InvalidDataException("MMAgent registered file cannot be held read-only.");
            var digest = _file.Lease.ObserveDigest(WindowsTrustVerifier.QueryFileInformationNative,
                WindowsTrustVerifier.ReadFileRangeNative, token);
            // The hash counts only if it covered the whole file, read a positive number of bytes,
            // and the file state before hashing matches the state recorded when the file was
            // opened.
            if (!digest.CompleteFileObserved || digest.RequestedBytes <= 0 || digest.Before?.State !=
                _file.Report.InitialInformation?.State) throw new InvalidDataException("MMAgent registered file content/identity is incomplete.");
            _fileState = digest.After.State; _digest = digest.Sha256;
            var signer = _file.Lease.ObserveNativeSignerPolicies(token);
            // The signer observation must also see the file unchanged before and after (both equal
            // to _fileState), and it must yield a certificate SHA-256, which becomes the stored
            // commitment.
            if (!signer.SelectedSignerPoliciesObserved || signer.File.Before != _fileState ||
                signer.File.After != _fileState || signer.Signer?.CertificateCandidate?.Sha256 is not { } commitment)
                throw new InvalidDataException("MMAgent selected signature and Microsoft-root observations are incomplete.");
            _signerSha256 = commitment;
            // Both a retained process handle and a Process object are kept, and Observe checks
            // that the handle is still open and valid.
            _pid = ReadHost(token); _retained = WindowsProcessImagePathResolver.RetainIdentity(_pid);
            _process = Process.GetProcessById(_pid);
            // The UTC start time identifies this incarnation, so a later process that reuses the
            // same PID shows up as a different start time in Observe.
            _created = _process.StartTime.ToUniversalTime().Ticks;
            // This first Observe runs every consistency check once, so construction fails unless
            // the baseline is consistent. Its snapshot is discarded.
            Observe(token);
        }
        catch (Exception failure) { try { Dispose(); } catch (Exception cleanup) { throw new AggregateException("MMAgent provider acquisition and cleanup failed.", failure, cleanup); } throw; }
    }
    private static string LibraryPath => Path.Combine(Environment.SystemDirectory, "sysmain.dll");
    public MMAgentNativeProviderSnapshot Observe(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this); token.ThrowIfCancellationRequested();
        // The WMI registration and the host PID are queried again on every call, so a
        // re-registration or a switch to a different host fails here before any file or process
        // checks.
        if (_retained is null || _retained.IsClosed || _retained.IsInvalid || _process is null || _file?.Lease is null ||
            _file.Lease.IsClosed || ReadRegistration(token) != _registration || ReadHost(token) != _pid)
            throw new InvalidDataException("MMAgent provider registration, file or selected host changed.");
        var information = _file.Lease.ObserveInformation(WindowsTrustVerifier.QueryFileInformationNative, token);
        if (information.State is null || information.State != _fileState) throw new InvalidDataException("MMAgent registered file changed during the held observation.");
        // Refresh discards cached process data so that the start time and module list are read
        // fresh. The host must still be running, have the same start ticks and run the system wbem
        // WmiPrvSE.exe image.
        _process.Refresh(); if (_process.HasExited || _process.StartTime.ToUniversalTime().Ticks != _created ||
            !string.Equals(WindowsProcessImagePathResolver.Resolve(_pid), Path.Combine(Environment.SystemDirectory,
            "wbem", "WmiPrvSE.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("MMAgent provider host incarnation is unavailable.");
        // An empty module list, or more than 512 modules, counts as an incomplete observation.
        var modules = _process.Modules; if (modules.Count > 512 || modules.Count == 0)
            throw new InvalidDataException("MMAgent provider module selection is incomplete.");
        long? baseAddress = null; int? size = null;
        foreach (ProcessModule module in modules)
        {
            // Each ProcessModule is disposed after it is inspected, whether or not it matches.
            using (module)
            {
                token.ThrowIfCancellationRequested();
                if (!string.Equals(module.FileName, LibraryPath, StringComparison.OrdinalIgnoreCase)) continue;
                // Exactly one loaded module may match the library path. A second match, a zero
                // base address or a non-positive size all throw.
                if (baseAddress.HasValue || module.BaseAddress == IntPtr.Zero || module.ModuleMemorySize <= 0)
                    throw new InvalidDataException("MMAgent registered module is ambiguous.");
                baseAddress = module.BaseAddress.ToInt64(); size = module.ModuleMemorySize;
            }
        }
        if (!baseAddress.HasValue || _process.HasExited)
            throw new InvalidDataException("MMAgent registered module was not observed in its selected host.");
        // The registration hash combines a versioned prefix, the registration and file state as
        // JSON, the file digest and the signer hash. If any of these changes, the hash changes.
        var registration = BoundResourceMutationEvidence.Hash("MMAgent.RegisteredProvider/1:" +
            System.Text.Json.JsonSerializer.Serialize(_registration!) + ":" +
            System.Text.Json.JsonSerializer.Serialize(_fileState!) + ":" + _digest + ":" + _signerSha256);
        // The host hash binds PID, start ticks, module base and size. For example, the same PID
        // with a new start time or a module reloaded at another base gives a different value.
        var host = BoundResourceMutationEvidence.Hash(FormattableString.Invariant(
            $"MMAgent.ProviderHostInterval/1:{_pid}:{_created}:{baseAddress}:{size}"));
        return new MMAgentNativeProviderSnapshot(registration, host);
    }
    private static Registration ReadRegistration(CancellationToken token) => ManagementThreadTokenGuard.Run(() => ReadRegistrationUnguarded(token));
    private static Registration ReadRegistrationUnguarded(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var provider = new ManagementClass(new ManagementScope(Namespace), new ManagementPath(Provider), null);
        provider.Get();
        var qualifier = provider.Qualifiers["Provider"]?.Value as string ?? throw new InvalidDataException("MMAgent class provider qualifier is unavailable.");
        // The query is capped at one row. A non-empty reason marks a failed query, and
        // ValidateProviderRows rejects it.
        var rows = WindowsCimDcomQuery.ExecuteBounded(Namespace, "SELECT Name,CLSID,HostingModel,ClientLoadableCLSID,DefaultMachineName FROM __Win32Provider WHERE Name='PS_MMAgent'", ["Name", "CLSID", "HostingModel", "ClientLoadableCLSID", "DefaultMachineName"], 1, token, out var reason);
        ValidateProviderRows(qualifier, rows, reason);
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Classes\CLSID\{382AC1B5-9C16-4CCD-9D00-D5053977B8D6}\InprocServer32", false)
            ?? throw new InvalidDataException("MMAgent registered binary is unavailable.");
        // The value names are checked here before any value is read: exactly the default value and
        // ThreadingModel must be present.
        var names = key.GetValueNames(); if (names.Length != 2 || !names.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(["", "ThreadingModel"]))
            throw new InvalidDataException("MMAgent registered binary selection changed.");
        // DoNotExpandEnvironmentNames keeps %SystemRoot% unexpanded, so the comparison below runs
        // against the literal registered text.
        var raw = ValidateRegisteredValues(names.ToDictionary(n => n, n => (key.GetValueKind(n), key.GetValue(n,
            null, RegistryValueOptions.DoNotExpandEnvironmentNames)), StringComparer.Ordinal), key.GetSubKeyNames());
        token.ThrowIfCancellationRequested();
        // Apart from the qualifier and the raw path, the fields are constants that
        // ValidateProviderRows and ValidateRegisteredValues have already checked.
        return new Registration(qualifier, ClassId, "NetworkServiceHost", RegistryView.Registry64,
            RegistryValueKind.ExpandString, raw, "Both");
    }
    internal static void ValidateProviderRows(string qualifier, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, string reason)
    {
        ArgumentNullException.ThrowIfNull(rows); ArgumentNullException.ThrowIfNull(reason);
        // Taking at most two rows is enough to tell one row from more than one. The class
        // qualifier must also name this provider, and the query reason must be empty.
        var values = rows.Take(2).ToArray(); if (qualifier != Provider || reason.Length != 0 || values.Length != 1 || values[0] is null) throw new InvalidDataException("MMAgent provider registration was not acquired.");
        var r = values[0];
        // A missing Name or CLSID reads as an empty string and fails. ClientLoadableCLSID and
        // DefaultMachineName must be present as keys, with empty or null values.
        if (ReadString(r, "Name") != Provider || !Guid.TryParse(ReadString(r, "CLSID"), out var id) ||
            id != Guid.Parse(ClassId) || ReadString(r, "HostingModel") != "NetworkServiceHost" ||
            !r.TryGetValue("ClientLoadableCLSID", out var ignored) || ignored is not ("" or null) ||
            !r.TryGetValue("DefaultMachineName", out var local) || local is not ("" or null))
            throw new InvalidDataException("MMAgent registered provider layout is not the reviewed local scope.");
    }
    internal static string ValidateRegisteredValues(IReadOnlyDictionary<string, (RegistryValueKind Kind, object? Value)> values,
        IReadOnlyCollection<string> subkeys)
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(subkeys);
        // Taking at most three entries is enough to tell exactly two from more than two. Any
        // subkey also fails the check.
        var entries = values.Take(3).ToArray();
        if (subkeys.Take(1).Any() || entries.Length != 2 || entries.Select(e => e.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 ||
            !entries.Select(e => e.Key).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(["", "ThreadingModel"]))
            throw new InvalidDataException("MMAgent registered binary selection is incomplete or additional.");
        var path = entries.Single(e => e.Key.Length == 0).Value; var threading = entries.Single(e => e.Key.Equals("ThreadingModel", StringComparison.OrdinalIgnoreCase)).Value;
        // The path must be an expandable string equal to the system32 sysmain.dll template,
        // ignoring case, and ThreadingModel must be the plain string "Both".
        if (path.Kind != RegistryValueKind.ExpandString || path.Value is not string raw ||
            !string.Equals(raw, @"%SystemRoot%\system32\sysmain.dll", StringComparison.OrdinalIgnoreCase) ||
            threading.Kind != RegistryValueKind.String || threading.Value as string != "Both")
            throw new InvalidDataException("MMAgent registered binary content differs from the delimited source.");
        return raw;
    }
    private static int ReadHost(CancellationToken token) => SelectHost(WindowsCimDcomQuery.ExecuteBounded("root\\cimv2",
        "SELECT Provider,Namespace,HostProcessIdentifier FROM MSFT_Providers WHERE Provider='PS_MMAgent'",
        ["Provider", "Namespace", "HostProcessIdentifier"], 8, token, out var reason), reason);
    internal static int SelectHost(IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, string reason)
    {
        ArgumentNullException.ThrowIfNull(rows); ArgumentNullException.ThrowIfNull(reason);
        // At most nine rows are taken, so more than eight is detected. Zero rows or a failed query
        // mean no host is running.
        var values = rows.Take(9).ToArray(); if (reason.Length != 0 || values.Length is 0 or > 8) throw new InvalidDataException("No running MMAgent provider host was acquired.");
        var pids = new HashSet<int>();
        foreach (var row in values)
            if (row is null || !row.TryGetValue("Provider", out var provider) || provider is not Provider || !row.TryGetValue("Namespace", out var ns) || ns is not string n || !string.Equals(n.Replace('/', '\\'), Namespace, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The selected MMAgent host row is foreign.");
            else { int pid = row.TryGetValue("HostProcessIdentifier", out var raw) && raw is uint u && u <= int.MaxValue
                    ? (int)u : (raw is int i ? i : 0); if (pid <= 0) throw new InvalidDataException("The selected MMAgent host identifier was not acquired."); pids.Add(pid); }
        // Several rows with the same PID collapse to one host, but two different PIDs throw.
        return pids.Count == 1 ? pids.Single() : throw new InvalidDataException("More than one MMAgent provider host remains possible.");
    }
    public void Dispose()
    {
        // The flag is set before release, so Dispose runs cleanup at most once, even if that
        // cleanup throws.
        if (_disposed) return; _disposed = true;
        DisposeAcquiredResources(_process, _retained, _file);
    }
    internal static void DisposeAcquiredResources(IDisposable? process, IDisposable? retained, IDisposable? file)
    {
        var exceptions = new List<Exception>();
        // Every resource is disposed in order, process then handle then file, even if an earlier
        // one throws.
        foreach (var resource in new[] { process, retained, file }) try { resource?.Dispose(); } catch (Exception e) { exceptions.Add(e); }
        // A single failure is rethrown with its original stack trace, while several failures are
        // wrapped in an AggregateException.
        if (exceptions.Count == 1) ExceptionDispatchInfo.Capture(exceptions[0]).Throw();
        if (exceptions.Count > 1) throw new AggregateException("MMAgent acquired resource cleanup failed.", exceptions);
    }
    /// <summary>
    /// Returns an empty string for a missing key or a non-string value, so callers can compare it
    /// without null checks.
    /// </summary>
    internal static string ReadString(IReadOnlyDictionary<string, object?> r, string name) =>
        r.TryGetValue(name, out var value) && value is string s ? s : "";
}
