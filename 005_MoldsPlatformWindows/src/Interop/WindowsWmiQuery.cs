/*
 * Runs WQL queries against local WMI through the late-bound WbemScripting.SWbemLocator COM object.
 * Each result object comes back as a case-insensitive dictionary holding only the requested
 * properties. The static Execute opens a WindowsWmiSession, runs one query and disposes the
 * session. The session connects to the namespace, tries to raise COM security, and enumerates
 * results forward-only. Every COM object it touches (result set, item, property set, property) is
 * released in a finally block. NormalizeComValue turns DBNull into null and non-byte arrays into
 * object?[]. AsString, AsBoolean and AsInt32 read values from the rows and return null instead of
 * throwing when a value is missing or cannot be converted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace Molds.Platform.Windows.Interop;

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsWmiQuery
{
    /// <summary>
    /// The caller owns the returned session and must dispose it to release the locator and services
    /// COM objects.
    /// </summary>
    public static WindowsWmiSession OpenSession(string namespacePath) =>
        new(namespacePath);

    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> Execute(
        string namespacePath,
        string wql,
        IReadOnlyCollection<string> propertyNames,
        CancellationToken cancellationToken)
    {
        // The using releases the session's COM objects even when the query throws or is cancelled.
        using var session = OpenSession(namespacePath);
        return session.Execute(wql, propertyNames, cancellationToken);
    }

    /// <summary>
    /// Returns null for a missing, null, empty or whitespace value and trims the rest, so "  Intel
    /// " becomes "Intel".
    /// </summary>
    public static string? AsString(IReadOnlyDictionary<string, object?> row, string propertyName) =>
        row.TryGetValue(propertyName, out var value) && value is not null && Convert.ToString(value, CultureInfo.InvariantCulture) is { } text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;

    public static bool? AsBoolean(IReadOnlyDictionary<string, object?> row, string propertyName)
    {
        if (!row.TryGetValue(propertyName, out var value) || value is null)
        {
            return null;
        }

        if (value is bool booleanValue)
        {
            return booleanValue;
        }

        // Text such as "True" or "false" is parsed first; otherwise a number decides, so 1 gives
        // true, 0 gives false and "abc" fails conversion and gives null.
        if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed))
        {
            return parsed;
        }

        try
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    public static int? AsInt32(IReadOnlyDictionary<string, object?> row, string propertyName)
    {
        if (!row.TryGetValue(propertyName, out var value) || value is null)
        {
            return null;
        }

        try
        {
            // A value that cannot fit, such as a uint of 4294967295, raises OverflowException and
            // yields null rather than throwing.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    internal static object? NormalizeComValue(object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return null;
            // Byte arrays pass through unchanged. Other arrays are copied in enumeration order
            // into a flat object?[], so a multidimensional array is flattened row by row.
            case Array array when value is not byte[]:
            {
                var list = new object?[array.Length];
                var index = 0;
                foreach (var element in array)
                {
                    list[index++] = element;
                }

                return list;
            }
            default:
                return value;
        }
    }

    /// <summary>
    /// Null and non-COM values are ignored, so finally blocks can pass whatever they hold. A COM
    /// object whose wrapper is already detached raises InvalidComObjectException, which is
    /// swallowed.
    /// </summary>
    internal static void ReleaseComObject(object? value)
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
        }
    }
}

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsWmiSession : IDisposable
{
    /// <summary>
    /// Both references are owned by the session, released in Dispose, and set to null afterwards.
    /// </summary>
    private object? _locator;
    private object? _services;
    private bool _disposed;

    /// <summary>
    /// Combined, these flags give 0x30, which requests a forward-only, semi-synchronous
    /// enumeration.
    /// </summary>
    private const int WbemFlagReturnImmediately = 0x10;
    private const int WbemFlagForwardOnly = 0x20;

    public WindowsWmiSession(string namespacePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(namespacePath);

        // With throwOnError false, a missing ProgID surfaces as PlatformNotSupportedException
        // rather than a type-loading error.
        var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator", throwOnError: false);
        if (locatorType is null)
        {
            throw new PlatformNotSupportedException("The Windows WMI scripting provider is unavailable.");
        }

        _locator = Activator.CreateInstance(locatorType)
            ?? throw new InvalidOperationException("The WMI locator could not be created.");
        try
        {
            // "." targets the local computer.
            _services = (object?)((dynamic)_locator).ConnectServer(".", namespacePath)
                ?? throw new InvalidOperationException("The requested WMI namespace could not be opened.");
            ConfigureLocalComSecurity(_services);
        }
        catch
        {
            // A failing constructor means Dispose will never be called, so whatever was already
            // created is released here before the exception is rethrown.
            WindowsWmiQuery.ReleaseComObject(_services);
            WindowsWmiQuery.ReleaseComObject(_locator);
            _services = null;
            _locator = null;
            throw;
        }
    }

    private static void ConfigureLocalComSecurity(object? services)
    {
        if (services is null)
        {
            return;
        }

        try
        {
            // If the security object cannot be reached or set, the error is swallowed and queries
            // run with the default levels.
            dynamic securityObject = ((dynamic)services).Security_;
            // 3 is the Impersonate level and 6 is packet-privacy authentication.
            securityObject.ImpersonationLevel = 3;
            securityObject.AuthenticationLevel = 6;
        }
        catch (Exception exception) when (
            exception is COMException or
            RuntimeBinderException)
        {
        }
    }

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Execute(
        string wql,
        IReadOnlyCollection<string> propertyNames,
        CancellationToken cancellationToken)
    {
        // _services is nulled on Dispose, so this check guards the non-null assumption made below.
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WindowsWmiSession));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(wql);
        ArgumentNullException.ThrowIfNull(propertyNames);
        cancellationToken.ThrowIfCancellationRequested();

        object? results = null;
        var rows = new List<IReadOnlyDictionary<string, object?>>();

        try
        {
            // _services is non-null here because the constructor either set it or threw.
            results = ((dynamic)_services!).ExecQuery(
                wql,
                "WQL",
                WbemFlagForwardOnly | WbemFlagReturnImmediately);

            if (results is not IEnumerable enumerable)
            {
                throw new InvalidOperationException("The WMI query returned an unrecognized collection.");
            }

            foreach (var item in enumerable)
            {
                // Cancellation is checked before each item; throwing discards the rows gathered so
                // far.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Case-insensitive keys let the AsString, AsBoolean and AsInt32 lookups match
                    // regardless of the casing the caller uses.
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    object? properties = null;
                    try
                    {
                        properties = ((dynamic)item).Properties_;

                        foreach (var propertyName in propertyNames)
                        {
                            object? property = null;

                            try
                            {
                                property = ((dynamic)properties!).Item(propertyName);

                                row[propertyName] = WindowsWmiQuery.NormalizeComValue(((dynamic)property!).Value);
                            }
                            catch (COMException)
                            {
                                // A property that WMI cannot supply becomes a null entry, so each
                                // row holds every requested name.
                                row[propertyName] = null;
                            }
                            finally
                            {
                                WindowsWmiQuery.ReleaseComObject(property);
                            }
                        }
                    }
                    finally
                    {
                        WindowsWmiQuery.ReleaseComObject(properties);
                    }

                    rows.Add(row);
                }
                finally
                {
                    WindowsWmiQuery.ReleaseComObject(item);
                }
            }

            return rows;
        }
        finally
        {
            // The result set is released once enumeration ends, whether rows are returned or an
            // exception escapes.
            WindowsWmiQuery.ReleaseComObject(results);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag first makes repeated Dispose calls return early and later Execute calls
        // throw ObjectDisposedException.
        _disposed = true;
        WindowsWmiQuery.ReleaseComObject(_services);
        WindowsWmiQuery.ReleaseComObject(_locator);
        _services = null;
        _locator = null;
    }
}
