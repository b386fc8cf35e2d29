/*
 * Three NVRAM tweak enums: a tweak's state, the direction of a patch, and the processor vendor,
 * which defaults to Unknown at zero.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Core.Bios.Nvram;

public enum NvramTweakState
{
    Enabled = 0,
    Disabled = 1,
    UnsupportedGreyedOut = 2,
}

public enum NvramPatchDirection
{
    LowLatency = 0,
    FirmwareDefault = 1,
}

public enum NvramProcessorVendor
{
    Unknown = 0,
    Intel = 1,
    Amd = 2,
}
