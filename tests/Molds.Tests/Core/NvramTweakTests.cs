using Molds.Core.Bios.Nvram;

namespace Molds.Tests.Core;

public sealed class NvramTweakTests
{
    private static readonly NvramVariableId Setup = NvramSetupVariables.All[0];

    private static readonly NvramOffsetBinding Binding = new(
        "univ_legacy_io_low_latency", "context-a", Setup, VariableLength: 4, Offset: 2,
        TargetHex: "01", AllowedHex: ["00", "01"], Attributes: 7u, EvidenceReference: "reviewed IFR dump");

    private static NvramVariableSnapshot Read(params byte[] bytes) =>
        new(Setup, NvramReadStatus.Readable, 7u, Convert.ToBase64String(bytes), NvramVariableSnapshot.Hash(bytes));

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
        var edited = Read(9, 9, 1, 9) with { Base64 = Convert.ToBase64String(new byte[] { 9, 9, 0, 9 }) };

        Assert.False(edited.IsComplete);
        Assert.Equal("Unreadable", NvramOffsetPolicy.Evaluate(Binding, "context-a", edited).State);
        Assert.Equal("Unreadable", NvramOffsetPolicy.Evaluate(Binding, "context-a", null).State);
    }
}
