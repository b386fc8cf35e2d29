using System.Runtime.Versioning;
using Molds.Application.Bios;
using Molds.Core.Bios.Nvram;
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Bios;

/// <summary>
/// Wires the firmware tweaks to this machine: one SCEWIN transport for the whole process (its
/// process gate and export cache are static), the live UEFI variable port, and the schema export
/// source the firmware page discovers question maps through.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsBiosRuntime
{
    /// <summary>
    /// The one machine and firmware context the pinned native recipes were reviewed on. Native
    /// recipe writes are admitted only where the live context equals it.
    /// </summary>
    internal const string ReviewedRecipeContext = "8247C40DAAE54BA3923DB3A1894F39E86FC3F52899BE4933FF38572AB98D4F90";

    private static readonly ScewinCliTransport Transport = new();

    /// <summary>Read-only SCEWIN export of the firmware's question script.</summary>
    public static IBiosQualifiedSchemaExportSource ExportSource { get; } = new BiosScewinSchemaExportSource(Transport);

    /// <summary>
    /// One dual-mode tweak per catalogue question. Each drives the SCEWIN question script, and
    /// where a pinned native recipe exists for the question it can also write the mapped bytes
    /// directly. Script writes are admitted by the reviewed OEM tool approval the export reports
    /// (ImportAvailable); native writes by the reviewed context above. The tweaks of one call
    /// share one export per startup detection pass.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll()
    {
        var batch = new ScewinDetectionBatch(Transport);
        return NvramTweakCatalog.All
            .Select(definition =>
            {
                var script = new ScewinQuestionTweak(definition, Transport, ScriptAdmitted, detectRead: batch.ReadAsync);
                // The pinned recipe table is looked up when the native mapping is first needed, so
                // building the catalogue reads no firmware evidence; no recipe means no native mode.
                var recipeId = "bios.nvram." + definition.Id;
                return (ITweak)new BiosDualModeTweak(script, () => NvramRecipeDefinitions.Find(recipeId) is { } recipe ? CreateNative(recipe) : null!);
            })
            .ToArray();
    }

    /// <summary>
    /// A script write needs no further admission here: the export's ImportAvailable flag, which
    /// the tweak checks, already carries the OEM tool approval.
    /// </summary>
    private static bool ScriptAdmitted() => true;

    private static NvramRecipeTweak CreateNative(NvramRecipeDefinition recipe)
    {
        var port = new WindowsNvramVariablePort();
        return new NvramRecipeTweak(recipe, port, ReviewedRecipeContext, () => true);
    }
}
