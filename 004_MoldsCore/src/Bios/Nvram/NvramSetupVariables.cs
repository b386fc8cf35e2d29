namespace Molds.Core.Bios.Nvram;

/// <summary>
/// The firmware setup variables MOLDS reads, in the order they are read: the Intel reference-code
/// setup stores Setup, PchSetup, SaSetup and CpuSetup, all of which a live read requires.
/// </summary>
public static class NvramSetupVariables
{
    public static IReadOnlyList<NvramVariableId> All { get; } = Array.AsReadOnly(new NvramVariableId[]
    {
        new("Setup", new Guid("EC87D643-EBA4-4BB5-A1E5-3F3E36B20DA9")),
        new("PchSetup", new Guid("4570B7F1-ADE8-4943-8DC3-406472842384")),
        new("SaSetup", new Guid("72C5E28C-7783-43A1-8767-FAD73FCCAFA4")),
        new("CpuSetup", new Guid("B08F97FF-E6E8-4193-A997-5E9E9B0ADB32")),
    });
}
