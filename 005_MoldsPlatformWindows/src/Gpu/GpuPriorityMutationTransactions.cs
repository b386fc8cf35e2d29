/*
 * Takes two reads of each adapter's descriptor and judges, from the pair and their timing, whether
 * an adapter enumeration was complete and consistent. GpuCapabilityObservation decides per adapter
 * whether both reads succeeded and agreed. GpuPreemptionCapabilityReport adds enumeration-wide
 * checks, each requiring the previous one: EnumerationComplete, then AllCapabilitiesAcquired, then
 * AllDomainsUnderstood. DiagnosticSummary flattens all of it into an anonymous object.
 */
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Gpu;

internal sealed record GpuCapabilityObservation(
    uint Index,
    GpuDescriptorRead First,
    GpuDescriptorRead? Second,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc)
{
    /// <summary>
    /// Both reads must return HResult 0 with a descriptor, so a missing second read leaves the
    /// adapter unacquired.
    /// </summary>
    internal bool Acquired => First.HResult == 0 && First.Descriptor.HasValue && Second is { HResult: 0, Descriptor: not null };
    /// <summary>
    /// Compares whole descriptor values, so any field that differs between the reads fails this;
    /// the null-forgiving access depends on Acquired having checked Second.
    /// </summary>
    internal bool Stable => Acquired && First.Descriptor == Second!.Value.Descriptor;
    internal bool IdentityAvailable => Stable && First.Descriptor!.Value.IdentityAvailable;
    internal bool DomainsUnderstood => Stable && First.Descriptor!.Value.DomainsUnderstood;
}

internal sealed record GpuPreemptionCapabilityReport
{
    internal const int NotFound = unchecked((int)0x887A0002);

    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset EndedUtc { get; init; }
    public double ElapsedMilliseconds { get; init; }
    public int AdapterLimit { get; init; }
    public int? FactoryHResult { get; init; }
    public string? ErrorKind { get; init; }
    public int? ManagedExceptionHResult { get; init; }
    public bool? FactoryCurrentBefore { get; init; }
    public bool? FactoryCurrentAfter { get; init; }
    public int? EnumerationHResult { get; init; }
    public bool LimitReached { get; init; }
    public IReadOnlyList<GpuCapabilityObservation> Adapters { get; init; } = Array.Empty<GpuCapabilityObservation>();

    /// <summary>
    /// Complete only when enumeration ended with the NotFound code rather than stopping at
    /// AdapterLimit or on another error, and the factory was current both before and after.
    /// </summary>
    public bool EnumerationComplete =>
        FactoryHResult == 0 &&
        ErrorKind is null &&
        FactoryCurrentBefore == true &&
        FactoryCurrentAfter == true &&
        EnumerationHResult == NotFound &&
        !LimitReached &&
        TimeEnvelopeValid;

    /// <summary>
    /// Adapters must be numbered 0, 1, 2 in list order, each inside the report window and starting
    /// no earlier than the previous one ended; adapter 1 starting at 5 ms after adapter 0 ended at
    /// 6 ms fails.
    /// </summary>
    private bool TimeEnvelopeValid =>
        StartedUtc != default &&
        EndedUtc >= StartedUtc &&
        double.IsFinite(ElapsedMilliseconds) &&
        ElapsedMilliseconds >= 0 &&
        AdapterLimit is >= 1 and <= 64 &&
        Adapters.Count <= AdapterLimit &&
        Adapters.Select((a, index) => a.Index == (uint)index &&
            a.StartedUtc >= StartedUtc &&
            a.EndedUtc >= a.StartedUtc &&
            a.EndedUtc <= EndedUtc &&
            (index == 0 || Adapters[index - 1].EndedUtc <= a.StartedUtc)).All(v => v);

    /// <summary>
    /// The .Value read is reached only after All confirms every adapter is IdentityAvailable; two
    /// adapters sharing one LUID give 1 distinct against a count of 2, so this fails.
    /// </summary>
    public bool AllCapabilitiesAcquired => EnumerationComplete && Adapters.Count > 0 &&
        Adapters.All(a => a.IdentityAvailable) &&
        Adapters.Select(a => a.First.Descriptor.Value.Luid).Distinct().Count() == Adapters.Count;

    public bool AllDomainsUnderstood => AllCapabilitiesAcquired && Adapters.All(a => a.DomainsUnderstood);
    /// <summary>
    /// These five are fixed to false whatever was observed.
    /// </summary>
    public bool Atomic => false;
    public bool MutationAuthorized => false;
    public bool RegistryBindingVerified => false;
    public bool RuntimePreemptionObserved => false;
    public bool PerformanceBenefitMeasured => false;

    public object DiagnosticSummary() => new
    {
        StartedUtc, EndedUtc, ElapsedMilliseconds, AdapterLimit, FactoryHResult, ErrorKind,
        ManagedExceptionHResult, FactoryCurrentBefore, FactoryCurrentAfter, EnumerationHResult,
        LimitReached, EnumerationComplete, AllCapabilitiesAcquired, AllDomainsUnderstood,
        Atomic, MutationAuthorized, RegistryBindingVerified, RuntimePreemptionObserved, PerformanceBenefitMeasured,
        Adapters = Adapters.Select(a => new
        {
            a.Index, a.StartedUtc, a.EndedUtc, a.Acquired, a.Stable, a.IdentityAvailable,
            First = a.First.HResult, FirstStage = a.First.Stage,
            Second = a.Second?.HResult, SecondStage = a.Second?.Stage,
            Descriptor = Summary(a.First), Repeated = a.Second is null ? null : Summary(a.Second.Value)
        }).ToArray(),
        Boundary = "Advertised adapter capability during this interval; not private Registry effect, ownership, restore or gaming benefit. Topology is not atomic; native calls are not forcibly cancellable."
    };

    /// <summary>
    /// Yields null for a failed read or one without a descriptor; enum fields appear both raw and
    /// as ToString text.
    /// </summary>
    private static object? Summary(GpuDescriptorRead read) => read.HResult == 0 && read.Descriptor.HasValue ? new
    {
        read.Descriptor.Value.IsSoftware,
        read.Descriptor.Value.Flags,
        read.Descriptor.Value.GraphicsRaw,
        read.Descriptor.Value.ComputeRaw,
        Graphics = read.Descriptor.Value.Graphics?.ToString(),
        Compute = read.Descriptor.Value.Compute?.ToString(),
        read.Descriptor.Value.DomainsUnderstood
    } : null;
}
