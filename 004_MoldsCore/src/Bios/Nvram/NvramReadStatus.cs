/*
 * Status of an NVRAM variable read, with Readable at zero and five failure reasons after it.
 */
namespace Molds.Core.Bios.Nvram;

public enum NvramReadStatus
{
    Readable = 0,
    Absent = 1,
    AccessDenied = 2,
    NotUefi = 3,
    TooLarge = 4,
    Error = 5,
}
