namespace Molds.Core.Bios.Nvram;

/// <summary>Identifies one NVRAM variable by name and GUID.</summary>
public sealed record NvramVariableId(string Name, Guid VendorGuid);
