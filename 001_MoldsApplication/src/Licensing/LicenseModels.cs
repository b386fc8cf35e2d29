/*
 * Declares the licensing value sets: three product tiers, three license server sources, and eight
 * certificate check outcomes, with Valid listed first.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Molds.Application.Licensing;

public enum MoldsTier
{
    Free,
    Premium,
    Elite,
}

public enum LicenseServerSource
{
    Configured,
    Official,
    LocalWebsite,
}

public enum LicenseCertificateStatus
{
    Valid,
    Malformed,
    UnknownSigningKey,
    BadSignature,
    Expired,
    WrongMachine,
    WrongKey,
    WrongTier
}
