/*
 * The two ways a BIOS setting can be bound; NativeOffsetBound is zero and so the default.
 */
using Molds.Core.Domain;

namespace Molds.Core.Bios.Nvram;

public enum BiosBindingMode
{
    NativeOffsetBound = 0,
    ScewinScriptBound = 1,
}
