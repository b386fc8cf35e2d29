using Microsoft.Win32;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Diagnostics;

namespace Molds.Tests.Platform;

public sealed class DiagnosticsAuditProbeTests
{
    private const string Queue = "MouseDataQueueSize";

    /// <summary>
    /// Rows: no key, or a key without the value, reads as Absent. A DWord of -1 reads back as
    /// uint.MaxValue. A QWord is refused. A value listed under a key reported missing is an
    /// inconsistent snapshot.
    /// </summary>
    [Theory]
    [InlineData(false, new string[0], null, null, InputQueueReadStatus.Absent, null, null)]
    [InlineData(true, new[] { "Other" }, null, null, InputQueueReadStatus.Absent, null, null)]
    [InlineData(true, new[] { Queue }, RegistryValueKind.DWord, -1, InputQueueReadStatus.Acquired, uint.MaxValue, null)]
    [InlineData(true, new[] { Queue }, RegistryValueKind.QWord, 5L, InputQueueReadStatus.Invalid, null, "ExpectedDword")]
    [InlineData(false, new[] { Queue }, null, null, InputQueueReadStatus.Invalid, null, "InconsistentSnapshot")]
    public void An_input_queue_value_is_acquired_only_as_a_consistent_dword(
        bool keyExists, string[] names, RegistryValueKind? kind, object? raw, InputQueueReadStatus status, uint? value, string? error)
    {
        var read = WindowsBaselineIntegrityAuditor.CaptureInputQueue(() => new(keyExists, names, kind, raw), Queue);

        Assert.Equal((status, value, error), (read.Status, read.Value, read.Error));
    }

    /// <summary>
    /// A throwing read leaves the state unknown, so it must not be reported as Absent.
    /// </summary>
    [Fact]
    public void An_unreadable_input_queue_is_unavailable_rather_than_absent() =>
        Assert.Equal(InputQueueReadStatus.Unavailable,
            WindowsBaselineIntegrityAuditor.CaptureInputQueue(() => throw new IOException("denied"), Queue).Status);

    /// <summary>
    /// Only an absent value or 1 completes the probe. 2 is a DWord but not a boolean, so the probe
    /// is Partial and the flag stays null.
    /// </summary>
    [Theory]
    [InlineData(null, "Succeeded")]
    [InlineData(1, "Succeeded")]
    [InlineData(2, "Partial")]
    public void The_kernel_mitigation_probe_is_complete_only_for_absent_or_boolean_values(int? exceptionValue, string probeStatus)
    {
        // The other two mitigation values are always absent, so the third alone decides the
        // status.
        InputQueueRegistrySnapshot Absent() => new(true, [], null, null);
        var exception = exceptionValue is { } raw
            ? new InputQueueRegistrySnapshot(true, ["DisableExceptionChainValidation"], RegistryValueKind.DWord, raw)
            : Absent();

        var profile = WindowsPostTweakAuditor.CaptureKernelMitigations(Absent, Absent, () => exception);

        Assert.Equal(probeStatus, profile.ProbeStatus);
        Assert.Equal(exceptionValue == 1 ? true : null, profile.DisableExceptionChainValidation);
    }

    /// <summary>
    /// Rows: a show-only list of two ids. "hide:" with no ids is Partial. An ExpandString is not
    /// interpreted. A key without the value is a clean absence. A value reported under a missing
    /// key is a read error.
    /// </summary>
    [Theory]
    [InlineData(true, true, "String", "showonly:display;Home", "Succeeded", "ShowOnly", 2)]
    [InlineData(true, true, "String", "hide:", "Partial", "Hide", 0)]
    [InlineData(true, true, "ExpandString", null, "Partial", null, null)]
    [InlineData(true, false, null, null, "Succeeded", null, null)]
    [InlineData(false, true, null, null, "ReadError", null, null)]
    public void A_settings_page_list_is_interpreted_only_from_a_consistent_string(
        bool keyPresent, bool valuePresent, string? kind, string? text, string status, string? mode, int? count)
    {
        // Every hive gets the same answer. kind! passes null through for rows without a kind.
        var scopes = WindowsPostTweakAuditor.CaptureSettingsPageVisibility(
            _ => new SettingsPageVisibilityValueRead(keyPresent, valuePresent, kind!, text));

        // One scope per hive, with HKLM first.
        Assert.Equal(["HKLM", "HKCU"], scopes.Select(scope => scope.Hive));
        Assert.All(scopes, scope => Assert.Equal((status, mode, count), (scope.ProbeStatus, scope.ConfiguredMode, scope.IdentifierCount)));
    }

    /// <summary>
    /// The five calls are Initialize, OpenOnline, GetState, Close and Shutdown. An unknown state
    /// value still closes everything, while a failing Initialize stops after its own call.
    /// </summary>
    [Theory]
    [InlineData(0, 1u, "Success", 5)]
    [InlineData(0, 7u, "UnknownValue", 5)]
    [InlineData(-2147467259, 1u, "InitializationFailed", 1)]
    public async Task The_reserved_storage_read_maps_each_outcome_and_closes_what_it_opened(
        int initialize, uint value, string status, int calls)
    {
        var api = new ReservedStorageApi(initialize, value);
        var reader = new WindowsReservedStorageReader(api, new ReservedStorageReadScope(), () => DateTimeOffset.UtcNow);

        var result = await reader.CaptureAsync(new ReservedStorageReadOptions("/tmp/molds-dism.log", "/tmp/molds-scratch"), default);

        Assert.Equal(status, result.Status.ToString());
        Assert.Equal(calls, result.Calls.Count);
        Assert.Equal(value == 1 && initialize == 0, result.QueriedState == ReservedStorageState.Enabled);
    }

    [Fact]
    public async Task A_missing_dism_library_is_unavailable_without_cleanup_calls()
    {
        // A missing library surfaces as DllNotFoundException from Initialize, and only that call
        // is recorded.
        var reader = new WindowsReservedStorageReader(new ReservedStorageApi(0, 0) { Missing = true }, new ReservedStorageReadScope(), () => DateTimeOffset.UtcNow);

        var result = await reader.CaptureAsync(new ReservedStorageReadOptions("/tmp/molds-dism.log", "/tmp/molds-scratch"), default);

        Assert.Equal((ReservedStorageReadStatus.Unavailable, 1), (result.Status, result.Calls.Count));
    }

    private sealed class ReservedStorageApi(int initialize, uint value) : IReservedStorageReadApi
    {
        public bool Missing { get; init; }

        public int Initialize(string logFilePath, string scratchDirectory) =>
            Missing ? throw new DllNotFoundException("dismapi.dll") : initialize;

        /// <summary>
        /// Session 7 is what GetState and Close receive.
        /// </summary>
        public ReservedStorageOpenReply OpenOnline() => new(0, 7);

        public ReservedStorageQueryReply GetState(uint session) => new(0, value);

        public int Close(uint session) => 0;

        public int Shutdown() => 0;
    }
}
