using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Live processor and memory load of this PC, sampled once a second while the shell window is
/// shown. Start and Stop follow the window; the first processor value appears after the second
/// sample, because a load is the difference between two readings.
/// </summary>
public sealed class SystemPulseViewModel : ObservableObject
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private (ulong Idle, ulong Kernel, ulong User)? _previousTimes;
    private double? _processorLoadPercent;
    private double? _memoryLoadPercent;

    public SystemPulseViewModel()
    {
        _timer.Tick += (_, _) => Sample();
    }

    /// <summary>Processor load over the last second, 0 to 100; null until two readings exist.</summary>
    public double? ProcessorLoadPercent
    {
        get => _processorLoadPercent;
        private set
        {
            if (SetProperty(ref _processorLoadPercent, value))
            {
                OnPropertyChanged(nameof(ProcessorLoadLabel));
            }
        }
    }

    /// <summary>Share of physical memory in use, 0 to 100; null while it cannot be read.</summary>
    public double? MemoryLoadPercent
    {
        get => _memoryLoadPercent;
        private set
        {
            if (SetProperty(ref _memoryLoadPercent, value))
            {
                OnPropertyChanged(nameof(MemoryLoadLabel));
            }
        }
    }

    public string ProcessorLoadLabel => _processorLoadPercent is { } load ? $"CPU {load:0}%" : "CPU –";

    public string MemoryLoadLabel => _memoryLoadPercent is { } load ? $"Memory {load:0}%" : "Memory –";

    public bool IsRunning => _timer.IsEnabled;

    public void Start()
    {
        if (_timer.IsEnabled)
        {
            return;
        }

        _previousTimes = null;
        Sample();
        _timer.Start();
        OnPropertyChanged(nameof(IsRunning));
    }

    public void Stop()
    {
        if (!_timer.IsEnabled)
        {
            return;
        }

        _timer.Stop();
        OnPropertyChanged(nameof(IsRunning));
    }

    private void Sample()
    {
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            var current = (Idle: idle, Kernel: kernel, User: user);
            if (_previousTimes is { } previous)
            {
                ProcessorLoadPercent = ProcessorLoad(previous, current);
            }

            _previousTimes = current;
        }

        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        MemoryLoadPercent = GlobalMemoryStatusEx(ref memory) ? memory.MemoryLoad : null;
    }

    /// <summary>
    /// Kernel time includes idle time, so the busy share is (kernel + user - idle) over
    /// (kernel + user). A sample with no elapsed time keeps the previous value's meaning: 0.
    /// </summary>
    internal static double ProcessorLoad((ulong Idle, ulong Kernel, ulong User) previous, (ulong Idle, ulong Kernel, ulong User) current)
    {
        var idle = current.Idle - previous.Idle;
        var total = (current.Kernel - previous.Kernel) + (current.User - previous.User);
        return total == 0 ? 0 : Math.Clamp((total - Math.Min(idle, total)) * 100d / total, 0, 100);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
