/*
 * Disposable session that reads the binding, the active scheme and the setting for one scope.
 * WriteAc and ActivateCurrentScheme return uint codes.
 */
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Power;

internal interface ISelectedPowerSettingAcSession : IDisposable
{
    ProcessorIdleAcResourceBinding ReadBinding();
    Guid ReadActiveSchemeGuid();
    PowerSettingIndices ReadSetting();
    uint WriteAc(uint value);
    uint ActivateCurrentScheme();
}

internal enum SelectedPowerSettingAcScope
{
    ProcessorIdle,
    Ahci,
}
