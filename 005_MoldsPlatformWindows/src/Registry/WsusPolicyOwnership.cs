/*
 * Handle contracts for the WSUS policy key. The read handle reports whether it is usable and its
 * names, and captures values. The write handle adds value writes and Flush, and both are
 * disposable.
 */
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Registry;

internal interface IWsusPolicyReadHandle : IDisposable
{
    bool IsUsable { get; }
    string ReportedName { get; }
    string ReadNativeName(CancellationToken token);
    RegistryValueSnapshot CaptureValue(string name, CancellationToken token);
}

internal interface IWsusPolicyWriteHandle : IWsusPolicyReadHandle
{
    void WriteValue(string name, RegistryValueSnapshot replacement, CancellationToken token);
    void Flush(CancellationToken token);
}
