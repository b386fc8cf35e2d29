/*
 * Declares two seams. One is a reserved storage reader whose initialize, close and shutdown calls
 * return int codes, and whose GetState and Close take a uint session. The other is a disposable
 * audio engine period session.
 */
namespace Molds.Platform.Windows.Diagnostics;

internal interface IReservedStorageReadApi
{
    int Initialize(string logFilePath, string scratchDirectory);

    ReservedStorageOpenReply OpenOnline();

    ReservedStorageQueryReply GetState(uint session);

    int Close(uint session);

    int Shutdown();
}

internal interface IAudioEnginePeriodSession : IDisposable
{
    AudioEndpointPeriodIdentity BoundIdentity { get; }

    AudioEndpointPeriodIdentity ReadDefaultIdentity();

    AudioMixFormatSummary ReadMixFormat();

    AudioEnginePeriodRange ReadPeriods();
}
