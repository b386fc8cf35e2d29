using System.Text;
using Molds.Core.Bios.Nvram;

namespace Molds.Tests.Core;

public sealed class NvramScriptTests
{
    private const string Header = "// AMISCE Utility. Ver 5.05\r\nHIICrc32= 1A2B3C4D\r\n\r\n";

    /// <summary>
    /// "*" marks the selected option; lines end in CRLF as in the dump.
    /// </summary>
    private static string Question(string name, string disabled, string enabled) =>
        $"Setup Question\t= {name}\r\nToken\t=11\t// Do NOT change this line\r\n" +
        $"Options\t={disabled}[00]Disabled\t// Move \"*\" to the desired Option\r\n         {enabled}[01]Enabled";

    [Fact]
    public void A_dump_reads_one_row_per_question_and_a_row_patch_selects_its_target_in_the_dump_line_endings()
    {
        // Both questions have Disabled selected, so both rows evaluate as Disabled.
        var dump = Header + Question("Legacy IO Low Latency", "*", "") + "\r\n\r\n" + Question("PCI Delay Optimization", "*", "");
        var script = AmiHiiScriptParser.Parse(Encoding.UTF8.GetBytes(dump));

        var rows = NvramTweakCatalog.ForVendor(NvramProcessorVendor.Unknown)
            .Where(definition => NvramTweakEvaluator.Evaluate(script, definition).State == NvramTweakState.Disabled)
            .ToArray();
        Assert.Equal(["univ_legacy_io_low_latency", "univ_pci_delay_opt"], rows.Select(row => row.Id));

        // The patch holds only the second row: header plus that question with "*" moved to
        // Enabled, in the dump's CRLF endings.
        var patch = NvramMicroPatchGenerator.Generate(script, [rows[1]], NvramPatchDirection.LowLatency, NvramMicroPatchGenerator.FileNameFor(rows[1].Id));

        Assert.NotNull(patch);
        Assert.Equal(
            Encoding.UTF8.GetBytes(Header + Question("PCI Delay Optimization", "", "*") + "\r\n"),
            script.Encode(patch.Text));
        // A block without a Setup Question line is refused.
        Assert.Throws<InvalidDataException>(() => AmiHiiScriptParser.Parse(Encoding.UTF8.GetBytes(Header + "Help String\t= no question here\r\n")));
    }
}
