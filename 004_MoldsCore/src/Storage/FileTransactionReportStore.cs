/*
 * Keeps transaction reports as one indented JSON file per transaction under a root directory, each
 * named by its GUID in "N" form. Saving validates the report, writes it to a uniquely named
 * temporary file, flushes it to disk and moves it into place without overwriting, so an existing
 * report is never replaced. Loading passes the raw bytes through LegacyTweakIds.NormalizeJson,
 * deserializes them, and checks the embedded identity plus the same rules used on save. Scans read
 * the JSON files newest-first by write time in batches, count the unreadable ones, and sort the
 * results by finish time.
 */
using System.Text.Json;

using System.Text.Json.Serialization.Metadata;



using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Storage;

public sealed class FileTransactionReportStore : ITransactionReportStore
{
    /// <summary>
    /// Each batch is awaited as a whole before the next one starts, so at most this many reads are
    /// in flight at once.
    /// </summary>
    private const int ConcurrentReportReads = 16;

    /// <summary>
    /// Web defaults give camelCase names, so the modifier's "tweaks" matches a Tweaks member;
    /// marking it required makes a document without it fail with JsonException. Single throws when
    /// the type info is built if no such property exists.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                typeInfo =>
                {
                    if (typeInfo.Type == typeof(TransactionReport))
                    {
                        typeInfo.Properties.Single(property => property.Name == "tweaks").IsRequired = true;
                    }
                },
            },
        },
    };

    private readonly string _rootPath;

    public FileTransactionReportStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // The path is resolved once, so later changes to the working directory do not move the
        // store.
        _rootPath = Path.GetFullPath(rootPath);
    }

    public async ValueTask SaveAsync(TransactionReport report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        ValidateReport(report);
        Directory.CreateDirectory(_rootPath);

        string destinationPath = GetPath(report.TransactionId);
        // The leading dot and .tmp extension keep this file out of the "*.json" scan, and the
        // extra GUID stops concurrent saves of one transaction from colliding under CreateNew.
        string temporaryPath = Path.Combine(
            _rootPath,
            $".{report.TransactionId:N}.{Guid.NewGuid():N}.tmp");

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
                // FlushAsync hands buffered bytes to the operating system, and the flushToDisk
                // call then asks it to persist them before the rename, so the final file is
                // complete once it appears.
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }

            // Throws IOException when a report for this transaction already exists; the finally
            // block then removes the temporary file. After a successful move the temporary path is
            // gone and nothing is deleted.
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

    public async ValueTask<TransactionReport> LoadAsync(
        Guid transactionId,
        CancellationToken cancellationToken)
    {
        ValidateTransactionId(transactionId);
        byte[] bytes = LegacyTweakIds.NormalizeJson(
            await File.ReadAllBytesAsync(GetPath(transactionId), cancellationToken));
        TransactionReport? report = JsonSerializer.Deserialize<TransactionReport>(bytes, JsonOptions);
        if (report is null)
        {
            throw new InvalidDataException("The transaction report could not be deserialized.");
        }

        // Rejects a file whose contents belong to a different transaction than its name claims.
        if (report.TransactionId != transactionId)
        {
            throw new InvalidDataException("The transaction report has an unexpected identity.");
        }

        ValidateReport(report);
        return report;
    }

    public async ValueTask<IReadOnlyList<TransactionReport>> LoadRecentAsync(
        int maximumCount,
        CancellationToken cancellationToken)
    {
        // LoadAllAsync skips this check by passing null, which the scan treats as no limit.
        if (maximumCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCount), "At least one transaction report must be requested.");
        }

        ReportStoreScan<TransactionReport> scan = await ScanAsync(maximumCount, cancellationToken);
        return scan.Reports;
    }

    public ValueTask<ReportStoreScan<TransactionReport>> LoadAllAsync(
        CancellationToken cancellationToken) =>
        ScanAsync(maximumCount: null, cancellationToken);

    private async ValueTask<ReportStoreScan<TransactionReport>> ScanAsync(
        int? maximumCount,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_rootPath))
        {
            return ReportStoreScan<TransactionReport>.Empty;
        }

        // Write-time order decides which files are read first, so a limit keeps the most recently
        // written ones; the output is re-sorted by FinishedAtUtc afterwards.
        FileInfo[] files = Directory
            .EnumerateFiles(_rootPath, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToArray();

        int limit = maximumCount ?? int.MaxValue;
        List<TransactionReport> reports = new(Math.Min(limit, files.Length));
        int unreadable = 0;
        // The last batch may read more files than needed. With a limit of 5 and 40 files, the
        // first batch reads 16, keeps the first 5 readable reports, and breaks; unreadable files
        // after the break are not counted.
        for (int offset = 0; offset < files.Length && reports.Count < limit; offset += ConcurrentReportReads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (TransactionReport? Report, bool Unreadable)[] read = await Task.WhenAll(files
                .Skip(offset)
                .Take(ConcurrentReportReads)
                .Select(async file =>
                {
                    // Files whose names are not a 32-hex-digit GUID are skipped and not counted as
                    // unreadable.
                    if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "N", out Guid id))
                    {
                        return (Report: (TransactionReport?)null, Unreadable: false);
                    }

                    try
                    {
                        return (Report: (TransactionReport?)await LoadAsync(id, cancellationToken), Unreadable: false);
                    }
                    catch (Exception exception) when (
                        exception is ArgumentException or InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
                    {
                        // Only these exception types mark a file unreadable; others, such as
                        // cancellation, fault Task.WhenAll and end the scan. An all-zero GUID name
                        // reaches here through the ArgumentException from ValidateTransactionId.
                        return (Report: (TransactionReport?)null, Unreadable: true);
                    }
                })
                .ToArray());

            foreach ((TransactionReport? report, bool unreadableReport) in read)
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

        return new ReportStoreScan<TransactionReport>(
            reports.OrderByDescending(report => report.FinishedAtUtc).ToArray(),
            unreadable);
    }

    /// <summary>
    /// Matches the "N" format parsed back by the scan, so saved files are recognised as reports.
    /// </summary>
    private string GetPath(Guid transactionId) => Path.Combine(_rootPath, $"{transactionId:N}.json");

    private static void ValidateTransactionId(Guid transactionId)
    {
        if (transactionId == Guid.Empty)
        {
            throw new ArgumentException("The transaction GUID cannot be empty.", nameof(transactionId));
        }
    }

    private static void ValidateReport(TransactionReport report)
    {
        // This policy check runs first on both save and load, before the structural checks below.
        Network.DnsCacheRepairReportPolicy.Validate(report);
        ValidateTransactionId(report.TransactionId);
        if (!Enum.IsDefined(report.Status))
        {
            throw new InvalidDataException("The transaction report contains an undefined status.");
        }

        if (report.Tweaks is null)
        {
            throw new InvalidDataException("The transaction report tweak collection is missing.");
        }

        foreach (TweakExecutionResult tweak in report.Tweaks)
        {
            if (tweak is null)
            {
                throw new InvalidDataException("The transaction report contains a missing tweak result.");
            }

            if (string.IsNullOrWhiteSpace(tweak.TweakId))
            {
                throw new InvalidDataException("The transaction report contains a missing tweak identity.");
            }

            if (!Enum.IsDefined(tweak.Applicability)
                || !Enum.IsDefined(tweak.ApplyOutcome)
                || !Enum.IsDefined(tweak.VerificationOutcome)
                || !Enum.IsDefined(tweak.RollbackOutcome))
            {
                throw new InvalidDataException("The transaction report contains an undefined tweak state.");
            }

            // An applied tweak must carry the backup reference needed for rollback.
            if (tweak.ApplyOutcome == StepOutcome.Succeeded && tweak.Backup is null)
            {
                throw new InvalidDataException("A successful tweak result is missing its backup reference.");
            }

            // Any backup reference present must point back to this transaction and to the same
            // tweak ID, compared ordinally.
            if (tweak.Backup is not null
                && (tweak.Backup.TransactionId != report.TransactionId
                    || !string.Equals(tweak.Backup.TweakId, tweak.TweakId, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("A backup reference does not match its transaction report.");
            }
        }
    }
}
