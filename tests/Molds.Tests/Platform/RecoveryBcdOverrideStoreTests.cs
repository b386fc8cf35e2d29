using Molds.Core.Domain;
using Molds.Platform.Windows.Recovery;

namespace Molds.Tests.Platform;

/// <summary>
/// Tests for parsing bcdedit output and for validating a saved selection of boot elements.
/// </summary>
public sealed class RecoveryBcdOverrideStoreTests
{
    [Fact]
    public void BcdeditEntryIsReadBelowItsHeaderWithContinuationRows()
    {
        var values = WindowsBcdOverrideStore.Parse(
            "Windows Boot Loader\r\n-------------------\r\nidentifier              {current}\r\n" +
            "numproc                 4\r\nrecoverysequence        {a}\r\n                        {b}\r\n");

        // Lookups ignore case, so "NUMPROC" finds numproc. Continuation rows are joined with ';'.
        Assert.Equal("4", values["NUMPROC"]);
        Assert.Equal("{a};{b}", values["recoverysequence"]);
    }

    [Fact]
    public void SavedSelectionOutsideTheRequestedElementsIsRejected()
    {
        var backup = new BackupArtifact
        {
            TweakId = "recovery.baseline.processor-limit",
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UnixEpoch,
            PayloadJson = """{"Values":{"numproc":"4","truncatememory":"1"}}""",
        };

        // A saved value outside the requested elements (truncatememory) is rejected. A subset is
        // accepted, and "NumProc" is read back as numproc.
        Assert.Throws<InvalidDataException>(() =>
            WindowsBcdOverrideStore.DeserializeValidatedBackup(backup, backup.TweakId, ["numproc", "onecpu"]));
        Assert.Equal("4", WindowsBcdOverrideStore.DeserializeValidatedBackup(
            backup with { PayloadJson = """{"Values":{"NumProc":"4"}}""" }, backup.TweakId, ["numproc"]).Values["numproc"]);
    }
}
