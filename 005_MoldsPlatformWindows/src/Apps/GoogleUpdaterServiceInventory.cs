/*
 * Immutable result of listing Google Updater services, with root-existence and completeness flags.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record GoogleUpdaterServiceInventory(
    bool RootExisted, bool Complete, IReadOnlyList<string> Names);
