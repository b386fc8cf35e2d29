/*
 * Runs the post-tweak audit and system detection at the same time, maps both results into an
 * assessment input, assesses it, and derives recommended benchmark experiments from the
 * assessment. The report is Succeeded only when both the audit status and the assessment status
 * are exactly "Succeeded"; otherwise it is Partial. WindowsConfigurationChangesMade is always set
 * to false here.
 */
using System.Runtime.Versioning;
using Molds.Core.Assessment;
using Molds.Core.Benchmarking;
using Molds.Platform.Windows.Detection;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record WindowsPerformanceAnalysisReport
{
    public required string Status { get; init; }

    public required PerformanceAssessmentReport Assessment { get; init; }

    public required IReadOnlyList<BenchmarkExperimentDefinition> RecommendedExperiments { get; init; }

    public bool WindowsConfigurationChangesMade { get; init; }
}

[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsPerformanceAnalyzer
{
    public async ValueTask<WindowsPerformanceAnalysisReport> AnalyzeAsync(
        CancellationToken cancellationToken = default)
    {
        Task<PostTweakAuditReport> auditTask = new WindowsPostTweakAuditor().AuditAsync(cancellationToken).AsTask();
        Task<Molds.Core.Domain.SystemProfile> systemTask = new Molds.Platform.Windows.Detection.WindowsSystemDetector()
            .DetectAsync(cancellationToken).AsTask();
        // Both tasks are started before anything is awaited, so they overlap. If either task
        // faults, awaiting WhenAll rethrows, so a failed probe ends the analysis instead of
        // producing a Partial report.
        await Task.WhenAll(auditTask, systemTask);

        PostTweakAuditReport audit = await auditTask;
        Molds.Core.Domain.SystemProfile system = await systemTask;
        PerformanceAssessmentInput input = WindowsPerformanceAssessmentMapper.Map(audit, system);
        PerformanceAssessmentReport assessment = new PerformanceAssessmentEngine().Assess(input);
        IReadOnlyList<BenchmarkExperimentDefinition> experiments = new BenchmarkExperimentCatalog().CreateRecommended(assessment);
        string status = audit.Status.Equals("Succeeded", StringComparison.Ordinal)
            && assessment.Status.Equals("Succeeded", StringComparison.Ordinal)
                ? "Succeeded"
                : "Partial";
        return new WindowsPerformanceAnalysisReport
        {
            Status = status,
            Assessment = assessment,
            RecommendedExperiments = experiments,
            WindowsConfigurationChangesMade = false
        };
    }
}
