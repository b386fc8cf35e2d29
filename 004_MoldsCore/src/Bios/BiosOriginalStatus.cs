/*
 * How the original value of a BIOS setting is known; Verified is zero, so it is also the default.
 */
using System.Security.Cryptography;

namespace Molds.Core.Bios;

public enum BiosOriginalStatus
{
    Verified = 0,
    Declared = 1,
    ToConfirm = 2,
}
