/*
 * Reads NVIDIA ECC devices and context, and sets the stored ECC flag for one device identity,
 * returning an int.
 */
using Molds.Core.Gpu;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Molds.Platform.Windows.Gpu;

internal interface INvidiaEccConfigurationPort
{
    IReadOnlyList<NvidiaEccDevice> Read();
    int SetStored(string identity, bool enabled);
    string ReadContext();
}
