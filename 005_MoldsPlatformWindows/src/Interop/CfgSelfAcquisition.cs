/*
 * Holds one self-read attempt: process identity before and after, policy, buffer size, and
 * optional flags or native error.
 */
namespace Molds.Platform.Windows.Interop;

internal sealed record CfgSelfAcquisition(
    CfgSelfReadStage Stage,
    uint ProcessIdBefore,
    long CreationBefore,
    uint ProcessIdAfter,
    long CreationAfter,
    int Policy,
    int BufferBytes,
    uint? Flags,
    int? NativeError);
