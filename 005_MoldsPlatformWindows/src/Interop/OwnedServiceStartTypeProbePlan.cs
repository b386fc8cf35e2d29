namespace Molds.Platform.Windows.Interop;

/// <summary>One own probe service, named after its probe id so it can never be a real service.</summary>
internal sealed class OwnedServiceStartTypeProbePlan
{
    internal OwnedServiceStartTypeProbePlan(Guid probeId)
    {
        ProbeId = probeId == Guid.Empty
            ? throw new ArgumentException("A fresh probe identifier is required.", nameof(probeId))
            : probeId;
    }

    internal Guid ProbeId { get; }

    /// <summary>Format "N" gives 32 hex digits without hyphens.</summary>
    internal string ServiceName => "MoldsStartTypeProbe" + ProbeId.ToString("N");
}

/// <summary>Whether the probe service is absent, with the native status of the check or why it failed.</summary>
internal sealed record OwnedServiceStartTypeAbsenceObservation(
    bool Absent,
    int? NativeStatus,
    string? Failure = null);
