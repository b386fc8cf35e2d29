/*
 * Holds a probe identifier that may not be the empty GUID and builds a display name from it as 32
 * hexadecimal digits with no hyphens.
 */
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Power;

internal sealed class OwnedPowerSchemeProbePlan
{
    public OwnedPowerSchemeProbePlan(Guid probeId)
    {
        ProbeId = probeId == Guid.Empty
            ? throw new ArgumentException("A fresh probe identifier is required.", nameof(probeId))
            : probeId;
    }

    public Guid ProbeId { get; }

    public string FriendlyName => "MOLDS temporary power probe " + ProbeId.ToString("N");
}
