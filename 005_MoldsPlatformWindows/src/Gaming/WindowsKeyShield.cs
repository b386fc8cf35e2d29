using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Blocks the left and right Windows keys while a window of one game process is in front. A
/// low-level keyboard hook runs on its own message-loop thread; every other key, and the Windows
/// keys over any other window, pass on unchanged. Nothing is written to Windows, so stopping the
/// hook leaves nothing behind.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsKeyShield
{
    private const int LowLevelKeyboardHook = 13;
    private const int LeftWindowsKey = 0x5B;
    private const int RightWindowsKey = 0x5C;
    private const uint QuitMessage = 0x0012;

    private readonly object _gate = new();
    private Thread? _thread;
    private uint _threadId;
    private int _processId;
    /// <summary>Held in a field so the delegate Windows calls is never collected while hooked.</summary>
    private HookProcedure? _callback;

    /// <summary>Shields the given process; a shield already running moves to it.</summary>
    public void Start(int processId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(processId);
        lock (_gate)
        {
            StopCore();
            Volatile.Write(ref _processId, processId);
            using var ready = new ManualResetEventSlim();
            var failure = new Win32Exception?[1];
            var thread = new Thread(() => RunHook(ready, failure))
            {
                IsBackground = true,
                Name = "MOLDS Windows key shield"
            };
            thread.Start();
            ready.Wait();
            // The hook thread records an install failure before it signals, so it is seen here.
            if (failure[0] is { } installFailure)
            {
                thread.Join();
                throw installFailure;
            }

            _thread = thread;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopCore();
        }
    }

    private void StopCore()
    {
        if (_thread is not { } thread)
        {
            return;
        }

        // The quit message ends the loop, and the hook is removed on the hook's own thread.
        PostThreadMessageW(_threadId, QuitMessage, UIntPtr.Zero, IntPtr.Zero);
        thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    /// <summary>Installs the hook and pumps messages until Stop; an install failure is recorded in <paramref name="failure"/>.</summary>
    private void RunHook(ManualResetEventSlim ready, Win32Exception?[] failure)
    {
        _threadId = GetCurrentThreadId();
        _callback = OnKeyboardEvent;
        var hook = SetWindowsHookExW(LowLevelKeyboardHook, _callback, GetModuleHandleW(null), 0);
        if (hook == IntPtr.Zero)
        {
            failure[0] = new Win32Exception(Marshal.GetLastPInvokeError(), "The Windows key shield could not install its keyboard hook.");
            ready.Set();
            return;
        }

        try
        {
            // The peek creates this thread's message queue, so the quit message of Stop always has
            // somewhere to arrive.
            PeekMessageW(out _, IntPtr.Zero, 0, 0, 0);
            ready.Set();
            while (GetMessageW(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(in message);
                DispatchMessageW(in message);
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
        }
    }

    private IntPtr OnKeyboardEvent(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            // vkCode is the first field of KBDLLHOOKSTRUCT.
            var key = Marshal.ReadInt32(data);
            if (key is LeftWindowsKey or RightWindowsKey && IsShieldedProcessInFront())
            {
                return 1;
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private bool IsShieldedProcessInFront()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero)
        {
            return false;
        }

        _ = GetWindowThreadProcessId(window, out var processId);
        return processId == (uint)Volatile.Read(ref _processId);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate IntPtr HookProcedure(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr Window;
        public uint Id;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr SetWindowsHookExW(int hookId, HookProcedure procedure, IntPtr module, uint threadId);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetMessageW(out Message message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessageW(out Message message, IntPtr window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(in Message message);

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr DispatchMessageW(in Message message);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessageW(uint threadId, uint message, UIntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GetModuleHandleW(string? moduleName);
}
