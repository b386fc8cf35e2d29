/*
 * Declares the enums that describe an NVIDIA DRS setting: its scope, class, value type,
 * visibility, classification, and a flags set of hardware and context compatibility conditions.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaDrsSettingScope
{
    GlobalCandidate,
    PerGameCandidate,
    Either,
    LabOnly,
    Rejected
}

internal enum NvidiaDrsSettingClass
{
    Absent,
    Predefined,
    User
}

internal enum NvidiaDrsSettingValueType
{
    Dword,
    Qword,
    Binary,
    String,
    AnsiString
}

/// <summary>
/// Each member is a distinct bit, so conditions combine. For example, Laptop | ACOnly is 1 + 8 = 9,
/// and None (0) sets no condition.
/// </summary>
[Flags]
internal enum NvidiaDrsSettingCompatibility
{
    None = 0,
    Laptop = 1 << 0,
    Desktop = 1 << 1,
    Hybrid = 1 << 2,
    ACOnly = 1 << 3,
    DisplayDependent = 1 << 4,
    ApiDependent = 1 << 5,
    ReflexDependent = 1 << 6,
    VrrDependent = 1 << 7,
    GameDependent = 1 << 8,
    BenchmarkRequired = 1 << 9
}

internal enum NvidiaDrsSettingVisibility
{
    Public,
    Hidden,
    Unknown
}

internal enum NvidiaDrsSettingClassification
{
    Recommended,
    Optional,
    Advanced,
    Experimental,
    Reject,
    Unresolved
}
