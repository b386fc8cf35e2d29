/*
 * Runs one product-type query for version 10.0 with service pack 0.0 and turns it into a status
 * record. Observe reads a start time, calls the query, reads an end time, and checks the interval
 * and the native result before classifying the product code. Each outcome is encoded in Status and
 * ErrorKind. Listed exceptions become "Unavailable" with whatever was gathered so far, while any
 * other exception propagates. ObserveNative binds Observe to kernel32's GetProductInfo and the
 * system UTC clock.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Interop;

internal sealed record WindowsProductRoleObservation(
    string Status,
    int? NativeResult,
    uint? ProductType,
    bool? IsWindowsClient,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? EndedAtUtc,
    string? ErrorKind)
{
    /// <summary>
    /// Stays false unless set; it is set on every return after the query call, and the catch path
    /// copies the attempted flag.
    /// </summary>
    public bool QueryAttempted { get; init; }

    /// <summary>
    /// The Requested* values repeat the fixed arguments Observe passes, so even a record built
    /// before the query shows what would have been asked.
    /// </summary>
    public uint RequestedMajorVersion => WindowsProductRoleReader.TargetMajorVersion;

    public uint RequestedMinorVersion => WindowsProductRoleReader.TargetMinorVersion;

    public uint RequestedServicePackMajor => 0;

    public uint RequestedServicePackMinor => 0;

    /// <summary>
    /// Both flags are constant false on every instance, whatever Status reports.
    /// </summary>
    public bool NativeQualified => false;

    public bool MutationAuthorized => false;
}

internal static class WindowsProductRoleReader
{
    /// <summary>
    /// Passed as the major and minor version arguments on every query.
    /// </summary>
    internal const uint TargetMajorVersion = 10;
    internal const uint TargetMinorVersion = 0;
    internal const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getproductinfo";

    /// <summary>
    /// Matches GetProductInfo's shape, so Observe can run against the native entry point or any
    /// delegate with the same parameters.
    /// </summary>
    internal delegate int QueryCall(
        uint majorVersion,
        uint minorVersion,
        uint servicePackMajor,
        uint servicePackMinor,
        out uint productType);

    /// <summary>
    /// Loading is limited to System32, and with SetLastError false no last-error code is kept after
    /// the call.
    /// </summary>
    [DllImport(
        "kernel32.dll",
        EntryPoint = "GetProductInfo",
        ExactSpelling = true,
        SetLastError = false)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetProductInfo(
        uint majorVersion,
        uint minorVersion,
        uint servicePackMajor,
        uint servicePackMinor,
        out uint productType);

    internal static WindowsProductRoleObservation Observe(
        QueryCall query,
        Func<DateTimeOffset> clock)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(clock);

        // Nullable locals hold partial progress so that the catch block can report how far the
        // observation got.
        DateTimeOffset? startedAtUtc = null;
        DateTimeOffset? endedAtUtc = null;
        int? nativeResult = null;
        uint? productType = null;
        var attempted = false;
        try
        {
            // A clock value equal to default(DateTimeOffset) counts as no start time, and the
            // query is never called.
            startedAtUtc = clock().ToUniversalTime();
            if (startedAtUtc == default(DateTimeOffset))
            {
                return new WindowsProductRoleObservation(
                    Status: "OutputRejected",
                    NativeResult: null,
                    ProductType: null,
                    IsWindowsClient: null,
                    StartedAtUtc: startedAtUtc,
                    EndedAtUtc: null,
                    ErrorKind: "MissingObservationStart");
            }

            // Set before the call, so an exception thrown by the query still reports
            // QueryAttempted as true.
            attempted = true;
            nativeResult = query(
                TargetMajorVersion,
                TargetMinorVersion,
                servicePackMajor: 0,
                servicePackMinor: 0,
                out var nativeProductType);
            productType = nativeProductType;
            endedAtUtc = clock().ToUniversalTime();
            // An end time that is default or earlier than the start is rejected. For example, a
            // start at 5 s and an end at 3 s gives InvalidObservationInterval, keeping the native
            // result but leaving IsWindowsClient null.
            if (endedAtUtc == default(DateTimeOffset) ||
                (startedAtUtc is { } start &&
                 endedAtUtc is { } end && end < start))
            {
                return new WindowsProductRoleObservation(
                    Status: "OutputRejected",
                    NativeResult: nativeResult,
                    ProductType: productType,
                    IsWindowsClient: null,
                    StartedAtUtc: startedAtUtc,
                    EndedAtUtc: endedAtUtc,
                    ErrorKind: "InvalidObservationInterval")
                {
                    QueryAttempted = true
                };
            }

            // A zero return means failure; this check comes after the interval check, so a bad
            // interval takes precedence.
            if (nativeResult == 0)
            {
                return new WindowsProductRoleObservation(
                    Status: "QueryFailed",
                    NativeResult: nativeResult,
                    ProductType: productType,
                    IsWindowsClient: null,
                    StartedAtUtc: startedAtUtc,
                    EndedAtUtc: endedAtUtc,
                    ErrorKind: "GetProductInfoFailed")
                {
                    QueryAttempted = true
                };
            }

            // A null classification yields UnknownProduct with ErrorKind
            // ProductRoleNotEstablished; true or false yields Observed with a null ErrorKind.
            var classification = ClassifyProduct(nativeProductType);
            return new WindowsProductRoleObservation(
                Status: classification is null ? "UnknownProduct" : "Observed",
                NativeResult: nativeResult,
                ProductType: productType,
                IsWindowsClient: classification,
                StartedAtUtc: startedAtUtc,
                EndedAtUtc: endedAtUtc,
                ErrorKind: classification is null ? "ProductRoleNotEstablished" : null)
            {
                QueryAttempted = true
            };
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or
                BadImageFormatException or NotSupportedException or
                Win32Exception or IOException or InvalidDataException or
                InvalidOperationException or System.Security.SecurityException)
        {
            // ErrorKind carries the exception's type name, such as DllNotFoundException when the
            // native library cannot be loaded.
            return new WindowsProductRoleObservation(
                Status: "Unavailable",
                NativeResult: nativeResult,
                ProductType: productType,
                IsWindowsClient: null,
                StartedAtUtc: startedAtUtc,
                EndedAtUtc: endedAtUtc,
                ErrorKind: exception.GetType().Name)
            {
                QueryAttempted = attempted
            };
        }
    }

    [SupportedOSPlatform("windows10.0.19041")]
    internal static WindowsProductRoleObservation ObserveNative() =>
        Observe(GetProductInfo, static () => DateTimeOffset.UtcNow);

    /// <summary>
    /// Only the listed codes map to true or false; for example, 7 gives false, 98 gives true, and
    /// any unlisted value, including 0, gives null.
    /// </summary>
    internal static bool? ClassifyProduct(uint product) =>
        product switch
        {
            98 or 99 or 100 or 101 => true,
            48 or 49 or 161 or 162 or 164 => true,
            4 or 27 or 72 or 84 or 125 or 126 or 129 or 130 => true,
            121 or 122 => true,
            7 or 8 or 42 => false,
            _ => null,
        };
}
