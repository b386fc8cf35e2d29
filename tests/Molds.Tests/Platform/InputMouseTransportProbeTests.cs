using Microsoft.Win32;
using Molds.Platform.Windows.Input;
using Molds.Platform.Windows.Registry;

namespace Molds.Tests.Platform;

public sealed class InputMouseTransportProbeTests
{
    private static readonly string[] Names = ["MouseSpeed", "MouseThreshold1", "MouseThreshold2"];
    private static readonly CurrentUserRegistryPreferenceContext Context = new(
        "Synthetic", "TEST-PC", "10.0.26100", "X64", RegistryView.Registry64, 1, "S-1-5-21-1-2-3-1001", "S-1-5-21-1-2-3-1001");

    /// <summary>
    /// The logical state and the stored strings start in agreement: thresholds 6 and 10 with speed
    /// 1, matching "6", "10" and "1".
    /// </summary>
    private MouseAccelerationState _logical = new(6, 10, 1);
    private readonly Dictionary<string, string> _stored = new() { ["MouseSpeed"] = "1", ["MouseThreshold1"] = "6", ["MouseThreshold2"] = "10" };

    /// <summary>
    /// ignoredWrite names one value whose write is silently dropped, which models a write that
    /// reports no error but never lands.
    /// </summary>
    private MouseAccelerationMutationStore Store(string? ignoredWrite = null) => new(
        new MouseAccelerationNativeStateReader(
            () => Context,
            () => new MouseAccelerationCallerObservation("WinSta0", "Default"),
            () => _logical,
            _ => new CurrentUserRegistryStringPreferenceState(
            [
                new CurrentUserRegistryStringKeyState(@"Control Panel\Mouse", true,
                    [.. Names.Select(name => new CurrentUserRegistryStringValueState(name,
                        new RegistryValueSnapshot(true, RegistryValueKind.String, new(_stored[name], null, null, null, null))))]),
            ]),
            () => DateTimeOffset.UtcNow),
        logical => _logical = logical,
        (_, name, snapshot) =>
        {
            if (name != ignoredWrite)
            {
                _stored[name] = snapshot.Value!.StringValue!;
            }
        });

    [Fact]
    public void Every_round_trip_is_read_back_and_the_original_state_is_restored()
    {
        var result = MouseAccelerationTransportProbe.Run(Store(), (_, _) => { }, CancellationToken.None);

        Assert.True(result.Succeeded);
        // The logical state is probed first, then each registry value in the order of Names.
        Assert.Equal(["Logical", .. Names], result.Steps.Select(step => step.Name));
        Assert.Equal(new MouseAccelerationState(6, 10, 1), _logical);
        Assert.Equal(["1", "6", "10"], Names.Select(name => _stored[name]));
    }

    [Fact]
    public void A_write_that_does_not_land_fails_the_probe_and_leaves_the_original_in_place()
    {
        var result = MouseAccelerationTransportProbe.Run(Store(ignoredWrite: "MouseThreshold1"), (_, _) => { }, CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal("InvalidDataException", result.Failure);
        // The last recorded step is the value whose read-back failed.
        Assert.False(result.Steps[^1].RoundTripVerified);
        // Every value still holds its original string after the failed probe.
        Assert.Equal(["1", "6", "10"], Names.Select(name => _stored[name]));
    }
}
