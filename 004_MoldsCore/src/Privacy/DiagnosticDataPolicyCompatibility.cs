namespace Molds.Core.Privacy;

/// <summary>Advisory-only compatibility finding for the documented diagnostic-data policy Registry target.</summary>
/// <remarks>
/// This type deliberately carries no exact-state mutation material. The Required policy is in scope only for a
/// Windows build 10240 or later. Applicability does not prove that the
/// current Registry value may be overwritten; Apply must continue to use the normal compare-before-mutate and
/// Restore model before any change is allowed.
/// </remarks>
public sealed record DiagnosticDataPolicyCompatibilityResult(bool IsSupported, string Message);

/// <summary>Pure compatibility rules for the documented Group Policy diagnostic-data target.</summary>
public static class DiagnosticDataPolicyCompatibility
{
  /// <summary>Determines whether the Required Registry target is applicable to the audited OS baseline.</summary>
  /// <param name="editionId">Existing raw Windows <c>EditionID</c> value, or null/empty if unknown.</param>
  /// <param name="build">Decimal <c>CurrentBuild</c> value already present in the locally audited Advisory report.</param>
  /// <param name="currentPolicyValue">Existing raw policy DWORD, if any.</param>
  public static DiagnosticDataPolicyCompatibilityResult Evaluate(string? editionId, int build, int? currentPolicyValue)
  {
    // An existing value of 0 or 1 is accepted before the build check, so a machine that already
    // has the restrictive policy reports supported even on a build below 10240, and value 0 is
    // never raised to 1.
    if (currentPolicyValue is 0 or 1)
    {
      return new DiagnosticDataPolicyCompatibilityResult(
          true,
          "The existing Allow Diagnostic Data policy is value 0 or 1. MOLDS treats it as no less restrictive than its Required target and preserves value 0; the effective meaning of value 0 depends on the Windows edition.");
    }

    // For example, build 9600 reaches this branch whenever the current value is null, 2, 3 or any
    // other number, and is reported as unsupported with no Registry write.
    if (build < 10240)
    {
      return new DiagnosticDataPolicyCompatibilityResult(
          false,
          "The documented Allow Diagnostic Data policy requires Windows build 10240 or later. No Registry value will be written.");
    }

    // A null, empty or whitespace-only edition still counts as supported; it only changes the
    // wording. For example, " Professional " is shown as "Professional".
    string editionSummary = string.IsNullOrWhiteSpace(editionId) ? "unreported edition" : editionId.Trim();
    return new DiagnosticDataPolicyCompatibilityResult(
        true,
        $"The documented Allow Diagnostic Data Registry policy can be set to Required on this Windows build ({editionSummary}). MOLDS writes value 1 for consistent Required-level behavior and never claims that this disables all telemetry.");
  }
}
