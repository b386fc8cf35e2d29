/*
 * Reads the WinHttp policy values under the local machine hive in a chosen registry view and wraps
 * them in immutable records. The reader takes an acquisition function and a clock, defaulting to
 * ReadNative and the system UTC time. ReadNative opens the key read-only, captures each name in
 * Names in order, and records per-value failures instead of throwing. The snapshot and observation
 * records expose fixed false flags for atomicity, authorization and backup qualification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

internal sealed record WinHttpPolicyAcquisition(
    RegistryHive Hive,
    RegistryView View,
    string KeyPath,
    bool KeyExisted,
    IReadOnlyList<WinHttpPolicyValueRead> Values);

internal sealed record WinHttpPolicyObservation(
    string Name,
    WinHttpPolicyValueState State,
    RegistryValueSnapshot? Snapshot,
    int? NativeError,
    string? Error)
{
    public bool EffectiveStateKnown => false;

    public bool MutationAuthorized => false;

    public bool BackupQualified => false;

    /// <summary>
    /// True only for the "DisableProxySort" name; every other name gives false.
    /// </summary>
    public bool RequiresServiceRestartForDocumentedActivation => Name == "DisableProxySort";
}

internal sealed record WinHttpPolicySnapshot(
    RegistryHive Hive,
    RegistryView View,
    string KeyPath,
    bool KeyExisted,
    IReadOnlyList<WinHttpPolicyObservation> Values,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc)
{
    public bool Atomic => false;

    public bool ConsumerViewQualified => false;

    /// <summary>
    /// True when no value is Unavailable, so an empty Values list also counts as complete.
    /// </summary>
    public bool Complete => Values.All(value => value.State != WinHttpPolicyValueState.Unavailable);
}

internal sealed record WinHttpPolicyReadResult(
    WinHttpPolicySnapshot Snapshot,
    string? Error,
    int? NativeError = default);

internal sealed class WinHttpPolicyConfigurationReader
{
    internal const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp";

    /// <summary>
    /// The order of this list sets both the read order and the order of values in each acquisition.
    /// </summary>
    internal static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(["DisableWpad", "DisableProxySort"]);

    private readonly Func<RegistryView, CancellationToken, WinHttpPolicyAcquisition> _acquire;
    private readonly Func<DateTimeOffset> _utcNow;

    internal WinHttpPolicyConfigurationReader()
        : this(ReadNative, () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>
    /// Lets callers substitute the acquisition and the clock; both delegates are required and null
    /// throws.
    /// </summary>
    internal WinHttpPolicyConfigurationReader(
        Func<RegistryView, CancellationToken, WinHttpPolicyAcquisition> acquire,
        Func<DateTimeOffset> utcNow)
    {
        _acquire = acquire ?? throw new ArgumentNullException(nameof(acquire));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    /// <summary>
    /// Takes the code from the exception itself or its direct inner exception; deeper nesting or
    /// other types give null.
    /// </summary>
    private static int? NativeCode(Exception exception)
    {
        return exception is Win32Exception win32 ? win32.NativeErrorCode :
            exception.InnerException is Win32Exception inner ? inner.NativeErrorCode : null;
    }

    private static WinHttpPolicyAcquisition ReadNative(RegistryView view, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using RegistryKey? key = local.OpenSubKey(KeyPath, false);
        var values = new List<WinHttpPolicyValueRead>();
        foreach (string name in Names)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // With no key, an absent snapshot (false, null, null) is built without reading the
                // registry.
                RegistryValueSnapshot snapshot = key is null
                    ? new RegistryValueSnapshot(false, null, null)
                    : ExactRegistryValueStore.CaptureRoundTripChecked(key, name);
                values.Add(new(name, snapshot, null, null));
            }
            catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException or
                                              SecurityException or
                                              Win32Exception or
                                              InvalidDataException)
            {
                // Rechecked so that a cancellation arriving during a failed read surfaces as
                // cancellation instead of being stored as a value error.
                cancellationToken.ThrowIfCancellationRequested();
                // The name is kept with no snapshot, any native code and the fixed
                // "ValueAcquisition" tag; exception types outside the filter propagate.
                values.Add(new(name, null, NativeCode(exception), "ValueAcquisition"));
            }
        }
        // KeyExisted records whether the subkey could be opened.
        return new(RegistryHive.LocalMachine, view, KeyPath, key is not null, values);
    }
}
