/*
 * Reads GPU adapter descriptors from DXGI through raw COM vtable calls and packs them into a
 * report. Capture gets a factory from a delegate, native by default, and walks its adapters,
 * reading each descriptor twice. It records HRESULTs, error kinds and timing along the way. The
 * listed exceptions end the walk but still return the adapters read so far. ComReference wraps
 * every COM pointer, so each pointer is released once on dispose and stays alive during each
 * vtable call made by NativeFactory and NativeAdapter.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Gpu;

internal static partial class WindowsGpuPreemptionCapabilitiesReader
{
    /// <summary>
    /// Production uses the native factory with a limit of 16 adapters.
    /// </summary>
    internal static GpuPreemptionCapabilityReport Capture(CancellationToken cancellationToken = default) =>
        Capture(
            NativeFactory.Create,
            cancellationToken,
            16);

    /// <summary>
    /// Walks the factory's adapters one after another, reading each descriptor twice, until the
    /// not-found result, an error or the adapter limit. The factory must be current before and
    /// after the walk; every step is timed so the report can prove the reads did not overlap.
    /// </summary>
    internal static GpuPreemptionCapabilityReport Capture(
        Func<GpuFactoryCreation> createFactory,
        CancellationToken cancellationToken,
        int adapterLimit)
    {
        ArgumentNullException.ThrowIfNull(createFactory);
        // The limit must lie between 1 and 64, or the method throws before doing any work.
        ArgumentOutOfRangeException.ThrowIfLessThan(adapterLimit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(adapterLimit, 64);
        var started = DateTimeOffset.UtcNow;
        // Start and end are recorded in wall-clock time, while the elapsed figure comes from the
        // stopwatch, which is not affected by changes to the system clock.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var report = new GpuPreemptionCapabilityReport { StartedUtc = started, AdapterLimit = adapterLimit };
        var adapters = new List<GpuCapabilityObservation>();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var creation = createFactory();
            // The factory's HRESULT is kept even when creation failed, so a failing report still
            // shows why.
            report = report with { FactoryHResult = creation.HResult };
            if (creation.UnexpectedNativeOutput)
            {
                report = report with { ErrorKind = "UnexpectedNativeOutput" };
            }

            // Adapters are walked only when creation succeeded, returned a factory and raised no
            // unexpected-output flag; otherwise the report has an empty adapter list.
            if (creation.HResult == 0 && creation.Factory is { } factory && !creation.UnexpectedNativeOutput)
            {
                using (factory)
                {
                    report = report with { FactoryCurrentBefore = factory.IsCurrent() };
                    // This stays true only if the loop ends by reaching the limit. With a limit of
                    // 16 and two adapters, indexes 0 and 1 are read, index 2 fails, and the flag
                    // becomes false with the failing HRESULT recorded. With 16 or more adapters,
                    // the flag stays true and no enumeration HRESULT is set.
                    var limitReached = true;
                    for (var index = 0u; index < (uint)adapterLimit; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var adapterStarted = DateTimeOffset.UtcNow;
                        var enumeration = factory.Enumerate(index);
                        if (enumeration.HResult != 0 || enumeration.Adapter is null || enumeration.UnexpectedNativeOutput)
                        {
                            // Any adapter that came with a failed enumeration is disposed so that
                            // its COM reference is not held.
                            enumeration.Adapter?.Dispose();
                            report = report with
                            {
                                EnumerationHResult = enumeration.HResult,
                                ErrorKind = enumeration.UnexpectedNativeOutput ? "UnexpectedNativeOutput" : report.ErrorKind,
                            };
                            limitReached = false;
                            break;
                        }

                        using (enumeration.Adapter)
                        {
                            var first = Read(enumeration.Adapter);
                            var second = Read(enumeration.Adapter);
                            // Both reads fall between adapterStarted and the end stamp taken here,
                            // which lets the report show that each adapter's reads did not overlap
                            // another's.
                            adapters.Add(new GpuCapabilityObservation(index, first, second, adapterStarted, DateTimeOffset.UtcNow));
                        }
                    }

                    report = report with
                    {
                        LimitReached = limitReached,
                        FactoryCurrentAfter = factory.IsCurrent(),
                    };
                }
            }
        }
        catch (Exception exception) when (exception is COMException or PlatformNotSupportedException
            or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or OperationCanceledException)
        {
            report = report with { ErrorKind = exception.GetType().Name, ManagedExceptionHResult = exception.HResult };
        }

        // The adapters read before any error are always included.
        return report with
        {
            Adapters = adapters.ToArray(),
            EndedUtc = DateTimeOffset.UtcNow,
            ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds,
        };
    }

    /// <summary>
    /// A failed read keeps its HRESULT but drops any descriptor. A COMException becomes a read with
    /// the exception's HRESULT and type name, so one bad adapter does not end the walk.
    /// </summary>
    private static GpuDescriptorRead Read(IGpuCapabilityAdapter adapter)
    {
        try
        {
            GpuDescriptorRead read = adapter.ReadDescriptor();
            return read.HResult == 0
                ? read
                : read with { Descriptor = null };
        }
        catch (COMException exception)
        {
            return new GpuDescriptorRead(
                exception.HResult,
                nameof(COMException),
                Descriptor: null);
        }
    }

    /// <summary>
    /// The library is looked up only in System32.
    /// </summary>
    [LibraryImport("dxgi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int CreateDXGIFactory1(
        in Guid iid,
        out nint factory);

    /// <summary>
    /// The field layout must match the native descriptor exactly; Create checks the size before any
    /// native call.
    /// </summary>
    internal unsafe struct NativeDescriptor
    {
        public fixed ushort Description[128];
        public uint Vendor;
        public uint Device;
        public uint SubSystem;
        public uint Revision;
        public nuint DedicatedVideo;
        public nuint DedicatedSystem;
        public nuint SharedSystem;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
        public uint Graphics;
        public uint Compute;

        /// <summary>
        /// The two LUID parts become one 64-bit value; for example, high 1 and low 5 give
        /// 0x0000000100000005. The description text is not carried into the managed descriptor.
        /// </summary>
        internal readonly GpuCapabilityDescriptor Managed() =>
            new(
                Vendor,
                Device,
                SubSystem,
                Revision,
                ((ulong)(uint)LuidHigh << 32) | LuidLow,
                DedicatedVideo,
                DedicatedSystem,
                SharedSystem,
                Flags,
                Graphics,
                Compute);
    }

    /// <summary>
    /// The wrapper owns one COM reference. A zero or -1 pointer counts as invalid, so ReleaseHandle
    /// is never called for it.
    /// </summary>
    internal sealed class ComReference : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal ComReference(nint pointer) : base(ownsHandle: true)
        {
            SetHandle(pointer);
        }

        protected override bool ReleaseHandle()
        {
            // Exactly one COM reference is dropped per handle, and the safe handle ensures this
            // runs at most once.
            _ = Marshal.Release(handle);
            return true;
        }

        /// <summary>
        /// The added reference keeps the handle from being released by a concurrent Dispose while
        /// the action uses the raw pointer. The reference is dropped again only if it was taken.
        /// </summary>
        internal T Invoke<T>(Func<nint, T> action)
        {
            bool referenced = false;
            try
            {
                DangerousAddRef(ref referenced);
                return action(DangerousGetHandle());
            }
            finally
            {
                if (referenced)
                {
                    DangerousRelease();
                }
            }
        }
    }

    internal sealed class NativeFactory : IGpuCapabilityFactory
    {
        private readonly ComReference _factory;

        internal NativeFactory(nint ownedPointer)
        {
            _factory = new ComReference(ownedPointer);
        }

        internal static unsafe GpuFactoryCreation Create()
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            // The struct size must be 320 bytes in a 64-bit process or 304 in a 32-bit one. Any
            // other size throws before dxgi.dll is called.
            if (sizeof(NativeDescriptor) !=
                (IntPtr.Size == 8 ? 320 : 304))
            {
                throw new PlatformNotSupportedException(
                    "DXGI descriptor ABI is unsupported.");
            }

            var iidFactory1 = new Guid(
                "770aae78-f26f-4dba-a829-253c83d1b387");
            int result = CreateDXGIFactory1(
                iidFactory1,
                out nint factory);
            // A factory object is built only on success with a non-zero pointer. The third flag
            // marks a failed call that still returned a non-zero pointer.
            return new GpuFactoryCreation(
                result,
                result == 0 && factory != 0 ? new NativeFactory(factory) : null,
                result != 0 && (nuint)factory > 0);
        }

        /// <summary>
        /// Slot 13 of the factory's vtable is called, and any nonzero return means current.
        /// </summary>
        public bool IsCurrent() => _factory.Invoke(static pointer =>
        {
            unsafe
            {
                var isCurrent = (delegate* unmanaged[Stdcall]<nint, int>)(*(void***)pointer)[13];
                return isCurrent(pointer) != 0;
            }
        });

        /// <summary>
        /// Slot 12 is called with the index. A new NativeAdapter takes ownership only on success
        /// with a non-zero pointer. The third flag is set only when the call returns 0x887A0002.
        /// </summary>
        public GpuAdapterEnumeration Enumerate(uint index)
        {
            return _factory.Invoke(pointer =>
            {
                unsafe
                {
                    nint adapter = 0;
                    var enumAdapters1 = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(void***)pointer)[12];
                    int result = enumAdapters1(
                        pointer,
                        index,
                        &adapter);
                    return new GpuAdapterEnumeration(
                        result,
                        result == 0 && adapter != 0 ? new NativeAdapter(adapter) : null,
                        result == unchecked((int)0x887A0002u));
                }
            });
        }

        public void Dispose() => _factory.Dispose();
    }

    /// <summary>
    /// Owns one adapter COM reference; each descriptor read goes through that reference, so the
    /// adapter stays alive during the call.
    /// </summary>
    private sealed class NativeAdapter : IGpuCapabilityAdapter
    {
        private readonly ComReference _adapter;

        internal NativeAdapter(nint ownedPointer)
        {
            _adapter = new ComReference(ownedPointer);
        }

        public GpuDescriptorRead ReadDescriptor()
        {
            return _adapter.Invoke(static pointer =>
            {
                unsafe
                {
                    NativeDescriptor native = default;
                    // Slot 11 of the IDXGIAdapter2 vtable fills the descriptor with the preemption
                    // fields; where that interface is missing, slot 10 of the adapter's vtable fills
                    // the older descriptor. It is read only when the call returns zero.
                    var iidAdapter2 = new Guid("0aa1ae0a-fa0e-4b84-8644-e05ff8e5acb5");
                    int result;
                    // QueryInterface adds a reference to the second interface, which the finally
                    // block releases whether or not the call throws.
                    if (Marshal.QueryInterface(pointer, ref iidAdapter2, out nint adapter2) == 0 && adapter2 != 0)
                    {
                        try
                        {
                            var getDesc2 = (delegate* unmanaged[Stdcall]<nint, NativeDescriptor*, int>)(*(void***)adapter2)[11];
                            result = getDesc2(adapter2, &native);
                        }
                        finally
                        {
                            _ = Marshal.Release(adapter2);
                        }
                    }
                    else
                    {
                        var getDesc1 = (delegate* unmanaged[Stdcall]<nint, NativeDescriptor*, int>)(*(void***)pointer)[10];
                        result = getDesc1(pointer, &native);
                    }
                    // The descriptor is converted only when the call returned zero, so a failed
                    // call never exposes a partly filled struct.
                    return new GpuDescriptorRead(
                        result,
                        null,
                        result == 0 ? native.Managed() : null);
                }
            });
        }

        public void Dispose() => _adapter.Dispose();
    }
}
