using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Storage;

/// <summary>
/// File-backed restore report store: one JSON file per restore transaction, named by its id as 32
/// hex digits, written once through a flushed temporary file and a rename, as transaction reports
/// are. Files that do not open or validate are counted as unreadable by the scans.
/// </summary>
public sealed class FileRestoreReportStore : IRestoreReportStore
{
    private const int ConcurrentReportReads = 16;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        WriteIndented = true,
    };

    private readonly string _rootPath;

    public FileRestoreReportStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _rootPath = Path.GetFullPath(rootPath);
    }

    public async ValueTask SaveAsync(TweakRestoreReport report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        ValidateReport(report);
        Directory.CreateDirectory(_rootPath);

        string destinationPath = GetPath(report.RestoreTransactionId);
        string temporaryPath = Path.Combine(
            _rootPath,
            $".{report.RestoreTransactionId:N}.{Guid.NewGuid():N}.tmp");

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(report, JsonOptions);
        try
        {
            await using (FileStream stream = new(
                temporaryPath,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.Asynchronous | FileOptions.WriteThrough,
                }))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }

            // A restore report is written once: an existing report is never replaced.
            File.Move(temporaryPath, destinationPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public async ValueTask<TweakRestoreReport> LoadAsync(
        Guid restoreTransactionId,
        CancellationToken cancellationToken)
    {
        ValidateTransactionId(restoreTransactionId);
        byte[] bytes = LegacyTweakIds.NormalizeJson(
            await File.ReadAllBytesAsync(GetPath(restoreTransactionId), cancellationToken));
        TweakRestoreReport? report = JsonSerializer.Deserialize<TweakRestoreReport>(bytes, JsonOptions);
        if (report is null)
        {
            throw new InvalidDataException("The restore report could not be deserialized.");
        }

        if (report.RestoreTransactionId != restoreTransactionId)
        {
            throw new InvalidDataException("The restore report has an unexpected identity.");
        }

        ValidateReport(report);
        return report;
    }

    public async ValueTask<IReadOnlyList<TweakRestoreReport>> LoadRecentAsync(
        int maximumCount,
        CancellationToken cancellationToken)
    {
        if (maximumCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCount), "At least one restore report must be requested.");
        }

        ReportStoreScan<TweakRestoreReport> scan = await ScanAsync(maximumCount, cancellationToken);
        return scan.Reports;
    }

    public ValueTask<ReportStoreScan<TweakRestoreReport>> LoadAllAsync(
        CancellationToken cancellationToken) =>
        ScanAsync(maximumCount: null, cancellationToken);

    private async ValueTask<ReportStoreScan<TweakRestoreReport>> ScanAsync(
        int? maximumCount,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_rootPath))
        {
            return ReportStoreScan<TweakRestoreReport>.Empty;
        }

        FileInfo[] files = Directory
            .EnumerateFiles(_rootPath, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToArray();

        int limit = maximumCount ?? int.MaxValue;
        List<TweakRestoreReport> reports = new(Math.Min(limit, files.Length));
        int unreadable = 0;
        for (int offset = 0; offset < files.Length && reports.Count < limit; offset += ConcurrentReportReads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (TweakRestoreReport? Report, bool Unreadable)[] read = await Task.WhenAll(files
                .Skip(offset)
                .Take(ConcurrentReportReads)
                .Select(async file =>
                {
                    // Files not named by a restore id belong to no report and are skipped.
                    if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "N", out Guid id))
                    {
                        return (Report: (TweakRestoreReport?)null, Unreadable: false);
                    }

                    try
                    {
                        return (Report: (TweakRestoreReport?)await LoadAsync(id, cancellationToken), Unreadable: false);
                    }
                    catch (Exception exception) when (
                        exception is ArgumentException or InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
                    {
                        return (Report: (TweakRestoreReport?)null, Unreadable: true);
                    }
                })
                .ToArray());

            foreach ((TweakRestoreReport? report, bool unreadableReport) in read)
            {
                if (unreadableReport)
                {
                    unreadable++;
                }

                if (report is not null)
                {
                    reports.Add(report);
                    if (reports.Count >= limit)
                    {
                        break;
                    }
                }
            }
        }

        return new ReportStoreScan<TweakRestoreReport>(
            reports.OrderByDescending(report => report.FinishedAtUtc).ToArray(),
            unreadable);
    }

    private string GetPath(Guid restoreTransactionId) => Path.Combine(_rootPath, $"{restoreTransactionId:N}.json");

    private static void ValidateTransactionId(Guid restoreTransactionId)
    {
        if (restoreTransactionId == Guid.Empty)
        {
            throw new ArgumentException("The restore transaction GUID cannot be empty.", nameof(restoreTransactionId));
        }
    }

    private static void ValidateReport(TweakRestoreReport report)
    {
        ValidateTransactionId(report.RestoreTransactionId);
        if (report.SourceTransactionId == Guid.Empty)
        {
            throw new InvalidDataException("The restore report is missing its source transaction.");
        }

        if (string.IsNullOrWhiteSpace(report.TweakId))
        {
            throw new InvalidDataException("The restore report contains a missing tweak identity.");
        }

        if (!Enum.IsDefined(report.Status))
        {
            throw new InvalidDataException("The restore report contains an undefined status.");
        }
    }
}
