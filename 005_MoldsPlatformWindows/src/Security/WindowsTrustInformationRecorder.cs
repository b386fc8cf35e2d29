/*
 * Value records hold a file's timestamps, attributes, sizes, link count and delete-pending and
 * directory flags, alongside a record of one information query step's result, error, exception
 * type and timing.
 */
namespace Molds.Platform.Windows.Security;

internal readonly record struct WindowsTrustBasicInformation(
    long CreationTime,
    long LastAccessTime,
    long LastWriteTime,
    long ChangeTime,
    uint Attributes);

internal readonly record struct WindowsTrustStandardInformation(
    long AllocationSize,
    long EndOfFile,
    uint NumberOfLinks,
    byte DeletePending,
    byte Directory);

/// <summary>
/// NativeResult and Win32Error are nullable, so a step can show that no such value was captured.
/// </summary>
internal sealed record WindowsTrustInformationStep(
    int InformationClass,
    int? NativeResult,
    int? Win32Error,
    string ExceptionType,
    bool BufferIntact,
    long StartedTimestamp,
    long EndedTimestamp);
