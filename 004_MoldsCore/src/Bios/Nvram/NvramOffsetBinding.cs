namespace Molds.Core.Bios.Nvram;

/// <summary>
/// An owner-reviewed binding of one catalogue tweak to one scalar inside one NVRAM variable, valid
/// only in the firmware context it was reviewed in. TargetHex is the stored value that turns the
/// tweak on; AllowedHex lists every stored value the reviewed option domain knows, the target
/// included. Offsets only count against a variable of exactly VariableLength bytes.
/// </summary>
public sealed record NvramOffsetBinding(
    string TweakId,
    string ContextIdentity,
    NvramVariableId Variable,
    int VariableLength,
    int Offset,
    string TargetHex,
    IReadOnlyList<string> AllowedHex,
    uint Attributes,
    string EvidenceReference);
