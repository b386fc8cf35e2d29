using Molds.Core.Domain;

namespace Molds.Tests;

/// <summary>The elevated Windows 11 machine that the transaction tests run their tweaks on.</summary>
internal static class TestSystem
{
    public static SystemProfile Profile() => new()
    {
        OperatingSystem = "Windows",
        OperatingSystemVersion = new Version(10, 0, 26100),
        Architecture = "X64",
        IsElevated = true,
        CpuName = "Test CPU",
        LogicalProcessorCount = 8,
        PhysicalMemoryBytes = 16UL << 30,
    };
}
