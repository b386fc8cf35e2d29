using Molds.Contracts.Presentation;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// State of the NVIDIA maximum card: whether it is on, whether MOLDS owns it, and
/// whether it can act.
/// </summary>
internal sealed record NvidiaMaximumCardState(bool IsOn, bool IsOwned, bool CanAct);
