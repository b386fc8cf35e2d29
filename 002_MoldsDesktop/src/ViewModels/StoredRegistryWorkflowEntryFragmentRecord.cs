/*
 * Two internal enums: a selected mode and a pending action.
 */
namespace Molds.Desktop.ViewModels;

internal enum NvidiaProfileUiSelectedMode { Off, Smart }
internal enum NvidiaProfileUiPendingAction { ApplySmart, RestoreOriginal }
