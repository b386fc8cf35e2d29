using Molds.Platform.Windows.Licensing;
using System;

namespace Molds.Desktop.Services;

/// <summary>
/// Current holds this computer's hardware even when it does not match.
/// </summary>
public sealed record MoldsHardwareCheck(
    bool Matched,
    string Message,
    MoldsHardwareIdentity Current);

public sealed record MoldsLicenseServerNotice(
    string Status,
    string Message,
    DateTimeOffset At)
{
    /// <summary>
    /// Any other status, including unknown or differently cased text, leaves the plan in force.
    /// </summary>
    public bool EndsThePlan => Status is "revoked" or "wrong_machine" or "expired";
}
