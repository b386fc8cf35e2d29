using System.Text.Json.Serialization;

namespace Molds.Application.Licensing;

/// <summary>The <c>error</c> object inside a license API response.</summary>
public sealed record LicenseApiError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// The <c>machine</c> object a client attaches to license calls. <see cref="Hwid"/> is the raw
/// fingerprint string; <see cref="Components"/> optionally carries the raw identifier components.
/// </summary>
public sealed record LicenseMachine(
    [property: JsonPropertyName("hwid")] string Hwid,
    [property: JsonPropertyName("hwidDisplay")] string HwidDisplay,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("os")] string? Os,
    [property: JsonPropertyName("appVersion")] string? AppVersion,
    [property: JsonPropertyName("components")] LicenseMachineComponents? Components = null);

/// <summary>Raw Windows identifier components.</summary>
public sealed record LicenseMachineComponents(
    [property: JsonPropertyName("machineGuid")] string? MachineGuid,
    [property: JsonPropertyName("smbiosUuid")] string? SmbiosUuid,
    [property: JsonPropertyName("boardSerial")] string? BoardSerial,
    [property: JsonPropertyName("cpuId")] string? CpuId);
