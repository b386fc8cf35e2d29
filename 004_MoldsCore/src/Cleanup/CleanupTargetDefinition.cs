namespace Molds.Core.Cleanup;

/// <summary>
/// One cleanup location: the folders it covers (environment variables allowed), how old a file
/// must be before it is listed, and the text the shell shows for it.
/// </summary>
/// <param name="Id">Stable id such as "cleanup.user-temp"; a scan preview is accepted only for the same id.</param>
/// <param name="Name">Short name shown on the cleanup card.</param>
/// <param name="Description">What the location holds.</param>
/// <param name="Consequence">What the user may notice after the files are deleted.</param>
/// <param name="Paths">Folders to scan, expanded and checked again before every scan and delete.</param>
/// <param name="MinimumAge">Files written more recently than this are kept.</param>
/// <param name="RequiresAdministrator">True when the folders can be read only from an elevated process.</param>
public sealed record CleanupTargetDefinition(
    string Id,
    string Name,
    string Description,
    string Consequence,
    IReadOnlyList<string> Paths,
    TimeSpan MinimumAge,
    bool RequiresAdministrator);
