using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Copied journal publication was not acknowledged.  An interruption may have
/// written valid pre-mutation evidence, so callers must retain this session
/// unchanged and fail closed until an exact reload proves absence or restores
/// the bound checkpoint.
/// </summary>
internal sealed class PowerCheckpointPublicationException
    (GameModeProcessSession session, Exception failure)
    : IOException("Power checkpoint publication was not acknowledged;retain the current bound evidence without claiming persistence.", failure)
{
    /// <summary>
    /// The session is kept as it was bound so callers can hold it unchanged until a reload settles
    /// the outcome.
    /// </summary>
    internal GameModeProcessSession BoundSession { get; } = session;
    internal Exception PublicationFailure { get; } = failure;

    /// <summary>
    /// Always false: this exception only represents a publication that was never acknowledged.
    /// </summary>
    internal bool Acknowledged => false;
}
