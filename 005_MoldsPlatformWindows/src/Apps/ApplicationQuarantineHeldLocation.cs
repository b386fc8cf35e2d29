/*
 * Pairs an entered quarantine location with its trust information, and never authorizes mutation.
 */
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;
internal sealed record ApplicationQuarantineHeldLocation(
    ApplicationQuarantineEnteredLocation Location,
    WindowsTrustFileInformationRead Information)
{
    internal bool MutationAuthorized => false;
}
