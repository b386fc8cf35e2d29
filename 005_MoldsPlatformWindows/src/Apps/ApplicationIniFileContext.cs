/*
 * Pairs the machine and actor hashes that identify an account file context.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationIniFileContext(string MachineSha256, string ActorSha256);
