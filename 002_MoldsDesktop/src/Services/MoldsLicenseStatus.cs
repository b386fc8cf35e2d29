namespace Molds.Desktop.Services;

/// <summary>
/// Where the current PC and its Molds account stand.
/// </summary>
public enum MoldsLicenseStatus
{
    /// <summary>No answer has been received yet.</summary>
    Checking,
    /// <summary>
    /// The account holds a licence for this PC.
    /// </summary>
    Active,
    /// <summary>No account is signed in on this PC.</summary>
    SignedOut,
    /// <summary>Signed in, but the account has no licence for this PC.</summary>
    NoLicence,
    /// <summary>The account was not recognised.</summary>
    Invalid
}
