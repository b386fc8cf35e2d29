namespace Molds.Core.Bios.Nvram;

/// <summary>
/// Outcome of one variable write: whether the firmware accepted it and the native error code it
/// returned (0 when accepted; 5 is access denied, 19 is write protection).
/// </summary>
public sealed record NvramWriteResult(bool Accepted, int NativeError);
