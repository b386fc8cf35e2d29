/*
 * Record pairing a match flag and message with the current hardware identity.
 */
using Molds.Platform.Windows.Licensing;
using System;

namespace Molds.Desktop.Services;

/// <summary>
/// Record equality compares all three values, including Current.
/// </summary>
public sealed record MoldsHardwareCheck(
    bool Matched,
    string Message,
    MoldsHardwareIdentity Current);
