using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// The textual values of selected BCD elements of the running boot entry, keyed by element name
/// (case-insensitive); an element missing from Values was absent from the entry.
/// </summary>
internal sealed record BcdOverrideSnapshot(IReadOnlyDictionary<string, string> Values);

/// <summary>
/// Reads and restores selected elements of the running boot entry ({current}) with the system's
/// bcdedit. Only named, non-protected elements are ever read back or written.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsBcdOverrideStore
{
    private const int MaximumElements = 64;
    private readonly WindowsCommandRunner _runner = new();

    /// <summary>Every element of the running boot entry, as bcdedit reports them.</summary>
    public async ValueTask<BcdOverrideSnapshot> CaptureAllAsync(CancellationToken cancellationToken)
    {
        var result = await RunAsync(["/enum", "{current}"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"The running boot entry could not be read (bcdedit exit code {result.ExitCode}).");
        }
        return new BcdOverrideSnapshot(Parse(result.StandardOutput));
    }

    /// <summary>The selected elements only; an absent element is left out of the snapshot.</summary>
    public async ValueTask<BcdOverrideSnapshot> CaptureAsync(IReadOnlyCollection<string> elements, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var requested = elements.ToArray();
        ValidateRequestedElements(requested);
        var all = await CaptureAllAsync(cancellationToken).ConfigureAwait(false);
        var selected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in requested)
        {
            if (all.Values.TryGetValue(element, out var value))
            {
                selected[element] = value;
            }
        }
        return new BcdOverrideSnapshot(selected);
    }

    /// <summary>
    /// Writes each saved value back with /set and removes each element the snapshot records as
    /// absent with /deletevalue.
    /// </summary>
    public async ValueTask RestoreAsync(IReadOnlyCollection<string> elements, BcdOverrideSnapshot snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var requested = elements.ToArray();
        ValidateRequestedElements(requested);
        ValidateSnapshotScope(requested, snapshot);
        foreach (var element in requested)
        {
            string[] arguments = snapshot.Values.TryGetValue(element, out var value)
                ? ["/set", "{current}", element, value]
                : ["/deletevalue", "{current}", element];
            var result = await RunAsync(arguments, cancellationToken).ConfigureAwait(false);
            // Deleting an element that is already absent is reported as an error by bcdedit; the
            // final readback of the caller decides whether the saved state holds.
            if (result.ExitCode != 0 && arguments[0] == "/set")
            {
                throw new InvalidOperationException($"The boot element {element} could not be restored (bcdedit exit code {result.ExitCode}).");
            }
        }
    }

    internal static void ValidateRequestedElements(IReadOnlyCollection<string> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Count == 0 || elements.Count > MaximumElements ||
            elements.Any(element => string.IsNullOrWhiteSpace(element) ||
                !element.All(character => char.IsAsciiLetterOrDigit(character)) ||
                BootIntegrityGuard.IsProtectedBcdElement(element)) ||
            elements.Distinct(StringComparer.OrdinalIgnoreCase).Count() != elements.Count)
        {
            throw new ArgumentException("BCD elements must be named, unique and outside the protected boot path.", nameof(elements));
        }
    }

    /// <summary>A snapshot may hold only requested elements, each with a value.</summary>
    internal static void ValidateSnapshotScope(IReadOnlyCollection<string> elements, BcdOverrideSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (snapshot?.Values is null ||
            snapshot.Values.Any(pair => pair.Value is null || pair.Value.Any(char.IsControl) ||
                !elements.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)) ||
            snapshot.Values.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Values.Count)
        {
            throw new InvalidDataException("The BCD snapshot holds fields outside the selected elements.");
        }
    }

    /// <summary>A schema 1 backup of this tweak whose snapshot stays inside the selected elements.</summary>
    internal static BcdOverrideSnapshot DeserializeValidatedBackup(BackupArtifact backup, string tweakId, IReadOnlyCollection<string> elements)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (!string.Equals(backup.TweakId, tweakId, StringComparison.Ordinal) || backup.SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The BCD backup identity or schema is unsupported.");
        }
        BcdOverrideSnapshot? saved;
        try
        {
            saved = JsonSerializer.Deserialize<BcdOverrideSnapshot>(backup.PayloadJson);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The BCD backup is malformed.", exception);
        }
        if (saved?.Values is null)
        {
            throw new InvalidDataException("The BCD backup holds no selected values.");
        }
        ValidateSnapshotScope(elements, saved);
        return new BcdOverrideSnapshot(new Dictionary<string, string>(saved.Values, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads "name value" rows below the dashed header; an indented row continues the previous
    /// element's value (for example a list of objects).
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Parse(string output)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = (output ?? string.Empty).Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        var inEntry = false;
        string? previous = null;
        foreach (var line in lines)
        {
            if (!inEntry)
            {
                inEntry = line.Length > 0 && line.Trim().All(character => character == '-');
                continue;
            }
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            if (char.IsWhiteSpace(line[0]))
            {
                if (previous is not null)
                {
                    values[previous] = values[previous] + ";" + line.Trim();
                }
                continue;
            }
            var trimmed = line.Trim();
            var split = trimmed.IndexOfAny([' ', '\t']);
            previous = split < 0 ? trimmed : trimmed[..split];
            values[previous] = split < 0 ? string.Empty : trimmed[split..].Trim();
        }
        if (!inEntry)
        {
            throw new InvalidDataException("bcdedit returned no boot entry.");
        }
        return values;
    }

    private ValueTask<WindowsCommandResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken) =>
        _runner.RunAsync(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), arguments, cancellationToken);
}
