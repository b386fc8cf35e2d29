using Molds.Core.Bios.Nvram;
using Molds.Core.Domain;

namespace Molds.Tests.Core;

public sealed class NvramTweakTests
{
    private static readonly NvramVariableId Setup = NvramSetupVariables.All[0];

    /// <summary>
    /// Binds one byte at offset 2 of a 4-byte variable. 01 is the target and only 00 and 01 are
    /// allowed.
    /// </summary>
    private static readonly NvramOffsetBinding Binding = new(
        "univ_legacy_io_low_latency", "context-a", Setup, VariableLength: 4, Offset: 2,
        TargetHex: "01", AllowedHex: ["00", "01"], Attributes: 7u, EvidenceReference: "reviewed IFR dump");

    private static NvramVariableSnapshot Read(params byte[] bytes) =>
        new(Setup, NvramReadStatus.Readable, 7u, Convert.ToBase64String(bytes), NvramVariableSnapshot.Hash(bytes));

    /// <summary>
    /// Bytes beside the offset are ignored. A value outside the allowed set is Unmapped but reports
    /// its hex. A wrong length or another context reads as Unmapped with no hex.
    /// </summary>
    [Theory]
    [InlineData("context-a", new byte[] { 9, 9, 1, 9 }, "Enabled", null)]
    [InlineData("context-a", new byte[] { 9, 9, 0, 9 }, "Disabled", null)]
    [InlineData("context-a", new byte[] { 9, 9, 5, 9 }, "Unmapped", "05")]
    [InlineData("context-a", new byte[] { 9, 9, 1 }, "Unmapped", null)]
    [InlineData("context-b", new byte[] { 9, 9, 1, 9 }, "Unmapped", null)]
    public void Offset_policy_interprets_only_a_reviewed_scalar_in_the_reviewed_context(
        string context, byte[] stored, string state, string? storedHex)
    {
        NvramOffsetPolicy.ValidateBinding(Binding);

        var evaluation = NvramOffsetPolicy.Evaluate(Binding, context, Read(stored));

        Assert.Equal(state, evaluation.State);
        Assert.Equal(storedHex, evaluation.StoredHex);
    }

    [Fact]
    public void Offset_policy_infers_nothing_from_an_edited_or_missing_read()
    {
        // Replacing Base64 without its hash makes the snapshot incomplete. The edited bytes are
        // then never read; Unreadable is reported, as for no read at all.
        var edited = Read(9, 9, 1, 9) with { Base64 = Convert.ToBase64String(new byte[] { 9, 9, 0, 9 }) };

        Assert.False(edited.IsComplete);
        Assert.Equal("Unreadable", NvramOffsetPolicy.Evaluate(Binding, "context-a", edited).State);
        Assert.Equal("Unreadable", NvramOffsetPolicy.Evaluate(Binding, "context-a", null).State);
    }

    private sealed class MemoryPort(byte[] stored) : INvramVariablePort
    {
        /// <summary>
        /// Write stores a copy, so a caller changing its array later does not alter Stored.
        /// </summary>
        public byte[] Stored = stored;
        public string ReadContextIdentity() => "context-a";
        public NvramVariableSnapshot Read(NvramVariableId variable) =>
            new(variable, NvramReadStatus.Readable, 7u, Convert.ToBase64String(Stored), NvramVariableSnapshot.Hash(Stored));
        public NvramWriteResult Write(NvramVariableId variable, byte[] bytes, uint attributes)
        {
            Stored = (byte[])bytes.Clone();
            return new NvramWriteResult(true, 0);
        }
    }

    private static TweakExecutionContext Context() => new(Guid.NewGuid(), DateTimeOffset.UtcNow, new SystemProfile
    {
        OperatingSystem = "Windows", OperatingSystemVersion = new Version(10, 0, 26100), Architecture = "X64",
        IsElevated = true, CpuName = "CPU", LogicalProcessorCount = 8, PhysicalMemoryBytes = 1UL << 34,
    }, new Dictionary<string, string>());

    [Fact]
    public void Without_the_bundled_read_map_every_row_evaluates_as_unmapped()
    {
        // IsBundled is false here, so every definition evaluates as Unmapped whatever the bytes
        // read.
        Assert.False(NvramHistoricalReadMap.IsBundled);

        var states = NvramTweakCatalog.All.Select(definition =>
            NvramHistoricalReadMap.Evaluate(definition, "GU605CX", "GU605CX.311", [Read(1, 0, 1, 0)]).State);

        Assert.All(states, state => Assert.Equal("Unmapped", state));
    }

    [Fact]
    public async Task Writes_only_the_bound_scalar_verifies_it_and_restores_the_full_original()
    {
        var port = new MemoryPort([9, 8, 0, 7]);
        var tweak = new NvramVariableTweak(Binding, port, () => true);
        var context = Context();

        var detection = await tweak.DetectAsync(context, default);
        Assert.Equal(Applicability.Applicable, detection.Applicability);
        var backup = await tweak.CaptureBackupAsync(context, detection, default);
        Assert.True((await tweak.ApplyAsync(context, detection, default)).Success);
        // Only offset 2 changes, 0 to 1; the other three bytes stay as read.
        Assert.Equal([9, 8, 1, 7], port.Stored);
        Assert.True((await tweak.VerifyAsync(context, detection, default)).Success);

        Assert.True((await tweak.RollbackAsync(context, backup, default)).Success);
        // Rollback writes back the whole original, not just the scalar.
        Assert.Equal([9, 8, 0, 7], port.Stored);
    }

    [Fact]
    public async Task Rollback_preserves_a_variable_changed_outside_its_receipt()
    {
        var port = new MemoryPort([9, 8, 0, 7]);
        var tweak = new NvramVariableTweak(Binding, port, () => true);
        var context = Context();
        var detection = await tweak.DetectAsync(context, default);
        var backup = await tweak.CaptureBackupAsync(context, detection, default);
        await tweak.ApplyAsync(context, detection, default);
        // Byte 0 changes outside the tweak while the target is still applied. Rollback must refuse
        // before writing and leave this value in place.
        port.Stored = [5, 8, 1, 7];

        var result = await tweak.RollbackAsync(context, backup, default);

        Assert.False(result.Success);
        Assert.True(result.BlockedBeforeMutation);
        Assert.Equal([5, 8, 1, 7], port.Stored);
    }
}
