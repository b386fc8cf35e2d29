/*
 * Synchronous access to NVRAM variables: read the context identity, read a variable snapshot, or
 * write bytes with attribute flags.
 */
using System.Security.Cryptography;

namespace Molds.Core.Bios.Nvram;

public interface INvramVariablePort
{
    string ReadContextIdentity();

    NvramVariableSnapshot Read(NvramVariableId variable);

    NvramWriteResult Write(NvramVariableId variable, byte[] bytes, uint attributes);
}
