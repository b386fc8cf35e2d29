using Molds.Platform.Windows.Networking;

namespace Molds.Tests.Platform;

public sealed class NetworkingTcpAutoTuningStoreTests
{
    [Fact]
    public void CaptureIsNormalizedAndTheEffectiveLevelFollowsTheWinningSource()
    {
        // The first entry shows normalizing: "disabled" becomes "Disabled", an empty policy level
        // becomes "NotConfigured" and the source becomes "Local". In the second, group policy
        // wins, so the effective level is Normal, not Restricted.
        var snapshot = TcpAutoTuningStore.ParseSnapshot("""
            {"complete":true,"settings":[
              {"settingName":"Internet","localLevel":"disabled","groupPolicyLevel":"","effectiveSource":"local"},
              {"settingName":"Datacenter","localLevel":"Restricted","groupPolicyLevel":"Normal","effectiveSource":"GroupPolicy"}]}
            """);

        Assert.Equal(new TcpAutoTuningSetting("Internet", "Disabled", "NotConfigured", "Local", "Disabled"), snapshot.Settings[0]);
        Assert.Equal("Normal", snapshot.Settings[1].EffectiveLevel);
    }

    /// <summary>
    /// Rejected: an incomplete capture, an unknown level, and two setting names that differ only in
    /// case.
    /// </summary>
    [Theory]
    [InlineData("""{"complete":false,"settings":[]}""")]
    [InlineData("""{"complete":true,"settings":[{"settingName":"Internet","localLevel":"Turbo","groupPolicyLevel":"","effectiveSource":"Local"}]}""")]
    [InlineData("""{"complete":true,"settings":[{"settingName":"A","localLevel":"Normal","effectiveSource":"Local"},{"settingName":"a","localLevel":"Normal","effectiveSource":"Local"}]}""")]
    public void IncompleteUnknownOrDuplicateCapturesAreRejected(string json) =>
        Assert.Throws<InvalidDataException>(() => TcpAutoTuningStore.ParseSnapshot(json));
}
