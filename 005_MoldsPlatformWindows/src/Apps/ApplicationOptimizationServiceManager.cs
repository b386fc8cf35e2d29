namespace Molds.Platform.Windows.Apps;

using System.Security.Principal;
using Microsoft.Win32;

/// <summary>
/// Keeps one registry value as it stood before the change. When Existed is false, undoing deletes
/// the value.
/// </summary>
internal sealed record ApplicationRegistrySnapshot
{
    public required RegistryHive Hive { get; init; }

    public required string KeyPath { get; init; }

    public required string ValueName { get; init; }

    public required int DesiredValue { get; init; }

    public required bool Existed { get; init; }

    /// <summary>
    /// Only the field matching Kind is expected to hold the prior data.
    /// </summary>
    public RegistryValueKind Kind { get; init; }

    public string? StringValue { get; init; }

    public IReadOnlyList<string>? StringArrayValue { get; init; }

    public long? IntegerValue { get; init; }

    public string? BinaryBase64 { get; init; }
}

internal sealed record ApplicationServiceSnapshot
{
    public required string ServiceName { get; init; }

    /// <summary>
    /// When this is false, undo removes the Start value instead of writing StartValue back.
    /// </summary>
    public required bool StartValueExisted { get; init; }

    public required int StartValue { get; init; }

    public required bool WasRunning { get; init; }
}

internal sealed record ApplicationTaskSnapshot
{
    public required string TaskPath { get; init; }

    public required bool WasEnabled { get; init; }
}

internal sealed record ApplicationIniFileSnapshot
{
    public required string FilePath { get; init; }

    public required IReadOnlyList<string> Preferences { get; init; }

    /// <summary>
    /// The original file bytes as Base64, so undo restores the file exactly.
    /// </summary>
    public required string OriginalBase64 { get; init; }

    public required string DesiredBase64 { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationIniFileBinding? FileBinding { get; init; }
}
