namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Describes an NVIDIA device and the state of its error-correction setting.
/// </summary>
internal sealed record NvidiaEccDevice(
    string Identity,
    string Name,
    bool Supported,
    int ConfigurationOptions,
    bool Active,
    bool Stored,
    bool FactoryDefault)
{
    /// <summary>
    /// Indicates whether error correction is supported and the configuration options allow it to be switched.
    /// </summary>
    public bool Switchable => Supported && (ConfigurationOptions is 1 or 2);
}
