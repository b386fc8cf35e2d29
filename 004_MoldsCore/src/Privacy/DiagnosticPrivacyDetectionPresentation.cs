/*
 * Turns raw, already-read Registry probe results into one user-facing sentence each, for the
 * diagnostic-data policy and for Windows Error Reporting. Both methods are pure: callers pass
 * existence, DWORD-type and value flags, and the checks run in a fixed order so the first matching
 * case decides the text.
 */
namespace Molds.Core.Privacy;

/// <summary>Pure human interpretation of read-only diagnostic privacy policy probes.</summary>
public static class DiagnosticPrivacyDetectionPresentation
{
  /// <summary>Formats the collected Windows diagnostic-data setting without implying undocumented editions are covered.</summary>
  public static string FormatDiagnosticData(bool valueExists, bool isDword, int? value)
  {
    // Absence is tested first, so a missing value is never reported as unreadable.
    if (!valueExists)
    {
      return "Allow Diagnostic Data is not configured; Windows may permit Optional diagnostic data.";
    }

    if (!isDword || value is null)
    {
      return "AllowTelemetry exists with a non-DWORD or unreadable value; the documented policy is not verified.";
    }

    // Only 0 through 3 have fixed wording; any other DWORD, such as 7, reaches the catch-all
    // branch and is reported with its raw number as not applied.
    return value.Value switch
    {
      0 => "AllowTelemetry = 0. MOLDS preserves this raw restrictive value; its effective meaning depends on the Windows edition.",
      1 => "AllowTelemetry = 1 — Required diagnostic data.",
      2 => "AllowTelemetry = 2 — legacy Enhanced diagnostic data; the Required target is not applied.",
      3 => "AllowTelemetry = 3 — Optional diagnostic data.",
      var raw => $"AllowTelemetry = {raw}; the documented Required target is not applied.",
    };
  }

  /// <summary>Formats the effective Windows Error Reporting state read by this phase without adding an external guard here.</summary>
  public static string FormatWindowsErrorReporting(
      bool policyValueExists,
      bool policyValueIsDword,
      int? policyValue,
      bool externalPolicyDisablesReporting)
  {
    // The policy's own DWORD 1 is tested before the external policy, so when both disable
    // reporting, this message wins.
    if (policyValueExists && policyValueIsDword && policyValue == 1)
    {
      return "Windows Error Reporting is disabled by the documented Disabled policy (DWORD 1).";
    }

    if (externalPolicyDisablesReporting)
    {
      return "Windows Error Reporting is already disabled by the separate Internet Communication policy.";
    }

    // Only values other than 1 reach this branch, so 0 gets the "does not turn reporting off" text
    // and any other number, such as 2, gets the "not verified" text.
    if (policyValueExists && policyValueIsDword && policyValue is not null)
    {
      return policyValue.Value == 0
          ? "Windows Error Reporting policy Disabled = 0; this policy does not turn reporting off. Effective reporting also depends on other policies and WER preferences."
          : $"Windows Error Reporting policy Disabled = {policyValue.Value}; the documented disabled state is not verified.";
    }

    // Reached when the value is missing, is not a DWORD, or was read as null.
    return policyValueExists
        ? "The Disable Windows Error Reporting policy exists with a non-DWORD or unreadable value."
        : "The Disable Windows Error Reporting policy is not configured.";
  }
}
