/*
 * Holds a driver package's directory and version, plus read-only lists of removed component and
 * folder names.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record NvidiaCleanDriverPackage(
    string Directory,
    string Version,
    IReadOnlyList<string> RemovedComponents,
    IReadOnlyList<string> RemovedFolders);
