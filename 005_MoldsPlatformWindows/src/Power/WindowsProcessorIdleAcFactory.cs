/*
 * Builds the processor idle AC tweak from a controller made with the constructor that takes no
 * scheme GUID, plus the PowerIndex qualification.
 */
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Power;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Power;

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsProcessorIdleAcFactory
{
    internal static ProcessorIdleAcTweak Create()
    {
        return new ProcessorIdleAcTweak(new WindowsProcessorIdleAcController(), NativeFamilyQualifications.PowerIndex);
    }
}
