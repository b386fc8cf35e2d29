namespace Molds.Core.Domain;

/// <summary>Exact folder and registration-name prefix scope for startup-task tweaks.</summary>
public sealed record ApplicationTaskPattern(string Folder, string NamePrefix);
