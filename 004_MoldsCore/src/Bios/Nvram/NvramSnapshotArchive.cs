namespace Molds.Core.Bios.Nvram;

/// <summary>
/// Read-only export of the selected setup variables as observed in one context, with the read
/// window and a plain statement of what the archive does not cover.
/// </summary>
public sealed record NvramSnapshotArchive(
    int SchemaVersion,
    string ContextIdentity,
    DateTimeOffset ReadStartedUtc,
    DateTimeOffset ReadEndedUtc,
    IReadOnlyList<NvramVariableSnapshot> Variables,
    string Limitations);
