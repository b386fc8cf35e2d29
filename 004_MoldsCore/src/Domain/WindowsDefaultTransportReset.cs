/*
 * Immutable value pairing a tweak id with its reset transport, default label and evidence.
 */
namespace Molds.Core.Domain;

public sealed record WindowsDefaultTransportReset(string TweakId, WindowsDefaultResetTransport Transport, string DefaultLabel, string Evidence)
{
    /// <summary>
    /// Enum member name of Transport, computed via ToString on each read.
    /// </summary>
    public string TransportName => Transport.ToString();
}
