/*
 * Records an admission outcome: refusals with suggested alternatives, plus notices.
 */
namespace Molds.Core.Bios;

public sealed record BiosRefusal(BiosRefusalCode Code, string Message,
  BiosAlternative Alternative, string? AlternativeText);

public sealed record BiosAdmissionDecision(
  IReadOnlyList<BiosRefusal> Refusals,
  IReadOnlyList<string> Notices)
{
  /// <summary>
  /// Notices never block admission.
  /// </summary>
  public bool IsAdmitted => Refusals.Count == 0;

  public static BiosAdmissionDecision Admitted(IReadOnlyList<string>? notices = null) =>
    new([], notices ?? Array.Empty<string>());
}
