using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Application.Bios;
using Molds.Core.Bios;
using Molds.Infrastructure.Storage;

namespace Molds.Infrastructure.Bios;

/// <summary>
/// Keeps each firmware change plan as one JSON file named by its plan id. Saves follow the same
/// revision rule as the in-memory store: the caller must hold the stored revision, and the file is
/// written with revision + 1, through a temporary file that replaces the old one.
/// </summary>
public sealed class FileBiosPlanStore : IBiosPlanStore
{
    /// <summary>
    /// Web defaults read and write camelCase names and match them case-insensitively; enums are
    /// stored by name, so a renamed enum member makes older plan files fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = CreateOptions();
    /// <summary>
    /// One save at a time within this instance; a second store on the same directory is not covered
    /// by this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileBiosPlanStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Resolved once, so a later change of the working directory does not move the store.
        Directory = Path.GetFullPath(directory);
    }

    /// <summary>Plans live under the per-user workflow state folder, in Bios.</summary>
    public static FileBiosPlanStore FromLayout(DefaultApplicationDataLayoutProvider layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return new FileBiosPlanStore(Path.Combine(layout.GetLayout().WorkflowStateDirectory, "Bios"));
    }

    public string Directory { get; }

    public async Task SaveAsync(BiosChangePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan id is checked before the gate is taken, so a bad id never waits on another
        // save.
        var path = PathFor(plan.PlanId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A new plan must carry revision 0; a stored plan at revision 3 accepts only a plan
            // holding 3, and the file is written as 4.
            var existing = File.Exists(path) ? await ReadAsync(path, cancellationToken).ConfigureAwait(false) : null;
            if ((existing is null && plan.Revision != 0) || (existing is not null && existing.Revision != plan.Revision))
                throw new BiosPlanStoreException("Stale plan revision.");

            // Serialized before any file is touched, so a serialization failure leaves the stored
            // plan as it was.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(plan with { Revision = plan.Revision + 1 }, Json);
            System.IO.Directory.CreateDirectory(Directory);
            // A unique ".tmp" name keeps two writers apart, and LoadAllAsync never lists it
            // because it does not end in ".json".
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails instead of reusing a file that already has this name.
                await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                // The finished file replaces the plan in one step, so a reader sees either the old
                // or the new content.
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // Reached with the temp file still present only when the write or the move failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Cancellation is not in this filter and reaches the caller unwrapped.
            throw new BiosPlanStoreException("The firmware plan could not be saved: " + exception.Message, exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<BiosPlanStoreLoadResult> LoadAllAsync(CancellationToken cancellationToken)
    {
        // A store that has never saved reads as empty, with nothing unreadable.
        if (!System.IO.Directory.Exists(Directory))
            return new BiosPlanStoreLoadResult(Array.Empty<BiosChangePlan>(), Array.Empty<string>());

        var plans = new List<BiosChangePlan>();
        var unreadable = new List<string>();
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file name is the plan id that the content must repeat.
            var name = Path.GetFileNameWithoutExtension(path);
            try
            {
                // A file whose content names another plan is treated as unreadable, not trusted.
                if (await ReadAsync(path, cancellationToken).ConfigureAwait(false) is { } plan && plan.PlanId == name)
                    plans.Add(plan);
                else
                    unreadable.Add(name);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                unreadable.Add(name);
            }
        }

        // Oldest plan first; the unreadable names keep the enumeration order.
        return new BiosPlanStoreLoadResult(plans.OrderBy(p => p.CreatedUtc).ToArray(), unreadable);
    }

    private string PathFor(string planId)
    {
        // Plan ids are used as file names, so only letters, digits and '-' are accepted.
        if (string.IsNullOrWhiteSpace(planId) || planId.Length > 64 || planId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new BiosPlanStoreException("The plan id cannot name a plan file.");
        // Only letters, digits and '-' reach here, so the id cannot leave the directory.
        return Path.Combine(Directory, planId + ".json");
    }

    private static async Task<BiosChangePlan?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file holding only the JSON literal null yields null instead of throwing.
        return await JsonSerializer.DeserializeAsync<BiosChangePlan>(stream, Json, cancellationToken).ConfigureAwait(false);
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
