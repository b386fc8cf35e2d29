/*
 * Declares the native power API seam used by game power recipes. It reads context, the active
 * scheme, scheme existence, content and security, and writes friendly names, AC index values,
 * activation, deletion and duplication. The write calls return uint codes. Duplicate takes the
 * source by in and the destination pointer by ref.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Power;
using System.Buffers.Binary;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Gaming;

internal interface IGamePowerNativePort
{
    GamePowerNativeContext ReadContext(CancellationToken token);

    Guid ReadActiveScheme();

    bool SchemeExists(Guid scheme);

    PowerSchemeContentObservation ReadContent(Guid scheme, CancellationToken token);

    string? ReadSecurity(Guid scheme, CancellationToken token);

    uint WriteFriendlyName(Guid scheme, byte[] nullTerminatedUtf16);

    uint WriteAcIndex(Guid scheme, Guid subgroup, Guid setting, uint value);

    uint SetActive(Guid scheme);

    uint Delete(Guid scheme);

    uint Duplicate(nint rootPowerKey, in Guid source, ref nint destination);

    bool AcValueAllowed(Guid subgroup, Guid setting, uint value);
}
