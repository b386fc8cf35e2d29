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

    /// <summary>
    /// True while the captured value still differs from the requested DWORD, so a write is
    /// pending. Not serialized.
    /// </summary>
    internal bool Exists =>
        !(Existed && Kind == RegistryValueKind.DWord && IntegerValue == DesiredValue);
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

    /// <summary>
    /// True unless the service was captured already disabled (Start 4) and stopped, the state
    /// Apply leaves behind. Not serialized.
    /// </summary>
    internal bool Exists => !(StartValueExisted && StartValue == 4 && !WasRunning);
}

internal sealed record ApplicationTaskSnapshot
{
    public required string TaskPath { get; init; }

    public required bool WasEnabled { get; init; }

    /// <summary>True while the task was captured enabled, so disabling it is pending. Not serialized.</summary>
    internal bool Exists => WasEnabled;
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

    /// <summary>True while the desired bytes differ from the original bytes. Not serialized.</summary>
    internal bool Exists => OriginalBase64 != DesiredBase64;
}
