namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Read-only before and after view of one network interface. Every capability flag is fixed false,
/// so consumers cannot treat this report as proof of recovery or permission to change anything.
/// </summary>
public sealed record NetworkRepairScopeAuditReport(
    string ProbeStatus,
    string InterfaceIdDigest,
    NetworkRepairInterfaceState First,
    NetworkRepairInterfaceState Last,
    bool ObservedSelectedStateStable,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string? FailureCode)
{
    public string IdentityEncoding => "OPAQUE_ID_UTF8_SHA256_V1";
    public string AddressEncoding => "FAMILY_ADDRESS_SCOPE_LE_SHA256_V1";
    /// <summary>
    /// First and Last are separate reads, not one atomic snapshot; stability reflects only the
    /// selected observed state.
    /// </summary>
    public bool AtomicSnapshot => false;
    public bool PhysicalIncarnationKnown => false;
    public bool DnsCacheContentsAcquired => false;
    public bool DnsReachabilityKnown => false;
    public bool IPv6DhcpKnown => false;
    public bool ExactRecoveryQualified => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;
}

/// <summary>
/// The selected observed state of one interface in one read: its operational status, whether DHCP
/// for IPv4 is on, and digests of its unicast, gateway and DNS server addresses, each hashed with
/// its family and scope as named by AddressEncoding. No raw address is held.
/// </summary>
public sealed record NetworkRepairInterfaceState(
    string OperationalStatus,
    bool? Dhcpv4Enabled,
    IReadOnlyList<string> UnicastAddressDigests,
    IReadOnlyList<string> GatewayAddressDigests,
    IReadOnlyList<string> DnsServerAddressDigests);
