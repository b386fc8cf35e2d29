using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// The account a registry operation runs under, as uppercase hex SHA-256 hashes of the binary
/// execution SID and of the system's account-domain SID (not a unique machine identity).
/// </summary>
internal sealed record RegistryAccountContextObservation(
    string ExecutionSidSha256,
    string AccountDomainSidSha256)
{
    /// <summary>True for exactly 64 uppercase hexadecimal characters.</summary>
    internal static bool Hash(string? value) =>
        value is { Length: 64 } && value.All(static c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'));

    internal void Validate()
    {
        if (!Hash(ExecutionSidSha256) || !Hash(AccountDomainSidSha256))
        {
            throw new InvalidDataException("The registry account context is incomplete.");
        }
    }
}

/// <summary>The SID of the token the calling thread runs under (its impersonation token, else the process token).</summary>
internal sealed record RegistryExecutionIdentity(byte[] UserSid);

/// <summary>
/// Reads the execution account and the local account domain. The execution SID is read on both
/// sides of the domain read, so an impersonation change in between fails the acquisition.
/// </summary>
internal static class RegistryAccountContextReader
{
    internal static RegistryAccountContextObservation AcquireNative() => Acquire(NativeTransport.Instance);

    internal static RegistryAccountContextObservation Acquire(IRegistryAccountContextTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        var before = HashSid(transport.ReadExecutionIdentity()?.UserSid);
        var domain = HashSid(transport.ReadAccountDomainSid());
        // The second read must hash to the same value as the first. A null identity or an
        // out-of-range SID has already thrown inside HashSid.
        var after = HashSid(transport.ReadExecutionIdentity()?.UserSid);
        if (before != after)
        {
            throw new InvalidDataException("The execution account changed while the account context was read.");
        }

        var observation = new RegistryAccountContextObservation(before, domain);
        // Convert.ToHexString emits uppercase, and 32 SHA-256 bytes give the 64 characters that
        // Validate demands.
        observation.Validate();
        return observation;
    }

    /// <summary>
    /// This always reads the real token, never a transport passed to Acquire.
    /// </summary>
    internal static string ReadExecutionSidSha256() => HashSid(NativeTransport.Instance.ReadExecutionIdentity().UserSid);

    /// <summary>Throws unless the thread still runs under the account whose SID hash was acquired.</summary>
    internal static void RequireExecutionSid(string expected)
    {
        // The expected value must have the hash shape first, so a malformed value fails even if
        // the current hash would match it.
        if (!RegistryAccountContextObservation.Hash(expected) || ReadExecutionSidSha256() != expected)
        {
            throw new InvalidDataException("The execution account differs from the acquired account.");
        }
    }

    /// <summary>Copies the account-domain SID through the LSA policy, releasing every native resource.</summary>
    internal static byte[] ReadAccountDomainSid(IAccountDomainPolicyApi api)
    {
        ArgumentNullException.ThrowIfNull(api);
        const uint PolicyViewLocalInformation = 0x1;
        var status = api.OpenLocal(PolicyViewLocalInformation, out var policy);
        if (status != 0)
        {
            throw new InvalidDataException($"The local security policy could not be opened (NTSTATUS 0x{status:X8}).");
        }

        try
        {
            status = api.QueryAccountDomain(policy, out var buffer);
            // Success with a zero buffer is treated as failure too, so the message can show a zero
            // status.
            if (status != 0 || buffer == 0)
            {
                throw new InvalidDataException($"The account domain could not be queried (NTSTATUS 0x{status:X8}).");
            }

            try
            {
                // The SID lives inside the LSA buffer, so it is copied before the buffer is freed.
                var sid = api.SidPointer(buffer);
                if (sid == 0 || !api.ValidSid(sid))
                {
                    throw new InvalidDataException("The account domain has no valid SID.");
                }

                var length = api.SidLength(sid);
                // A binary SID is an 8-byte header plus 4 bytes per sub-authority, with at most 15
                // sub-authorities: 8 + 15 * 4 = 68.
                if (length is < 8 or > 68)
                {
                    throw new InvalidDataException("The account domain SID length is invalid.");
                }

                return api.CopySid(sid, (int)length);
            }
            finally
            {
                // The LSA buffer is freed before the policy handle is closed. Each finally block
                // runs even when a check above throws.
                api.Free(buffer);
            }
        }
        finally
        {
            api.Close(policy);
        }
    }

    /// <summary>
    /// The raw binary SID is hashed, not its string form. Example: a 28-byte SID becomes 32 hash
    /// bytes, which is 64 hex characters.
    /// </summary>
    private static string HashSid(byte[]? sid)
    {
        if (sid is not { Length: >= 8 and <= 68 })
        {
            throw new InvalidDataException("An account SID was not acquired.");
        }

        return Convert.ToHexString(SHA256.HashData(sid));
    }

    private sealed class NativeTransport : IRegistryAccountContextTransport
    {
        internal static readonly NativeTransport Instance = new();

        public RegistryExecutionIdentity ReadExecutionIdentity()
        {
            // The identity is disposed after the SID bytes are copied into a new array, so the
            // returned bytes outlive the token handle.
            using var identity = WindowsIdentity.GetCurrent();
            var user = identity.User ?? throw new InvalidDataException("The execution token has no user SID.");
            var sid = new byte[user.BinaryLength];
            user.GetBinaryForm(sid, 0);
            return new RegistryExecutionIdentity(sid);
        }

        public byte[] ReadAccountDomainSid() => RegistryAccountContextReader.ReadAccountDomainSid(NativePolicyApi.Instance);
    }

    private sealed class NativePolicyApi : IAccountDomainPolicyApi
    {
        internal static readonly NativePolicyApi Instance = new();
        private const int PolicyAccountDomainInformation = 5;

        public int OpenLocal(uint access, out nint policy)
        {
            // Only Length is set and the rest stays zero. A zero system name opens the local
            // machine's policy.
            var attributes = new NativeLsaObjectAttributes { Length = (uint)Marshal.SizeOf<NativeLsaObjectAttributes>() };
            return LsaOpenPolicy(0, ref attributes, access, out policy);
        }

        public int QueryAccountDomain(nint policy, out nint buffer) =>
            LsaQueryInformationPolicy(policy, PolicyAccountDomainInformation, out buffer);

        public nint SidPointer(nint buffer) => Marshal.PtrToStructure<NativeLsaAccountDomainInfo>(buffer).DomainSid;

        public bool ValidSid(nint sid) => IsValidSid(sid);

        public uint SidLength(nint sid) => GetLengthSid(sid);

        public byte[] CopySid(nint sid, int length)
        {
            var copy = new byte[length];
            Marshal.Copy(sid, copy, 0, length);
            return copy;
        }

        public int Free(nint buffer) => LsaFreeMemory(buffer);

        public int Close(nint policy) => LsaClose(policy);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int LsaOpenPolicy(nint systemName, ref NativeLsaObjectAttributes attributes, uint access, out nint policy);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int LsaQueryInformationPolicy(nint policy, int informationClass, out nint buffer);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int LsaFreeMemory(nint buffer);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int LsaClose(nint policy);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsValidSid(nint sid);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint GetLengthSid(nint sid);
    }
}
