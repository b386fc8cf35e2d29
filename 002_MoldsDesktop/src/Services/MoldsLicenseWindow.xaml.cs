using Molds.Application.Licensing;
using Molds.Platform.Windows.Licensing;

namespace Molds.Desktop.Services;

public sealed record MoldsLicenseSnapshot(
    MoldsLicenseStatus Status,
    LicensePayload? Payload,
    MoldsHardwareIdentity? Hardware,
    string? FullLicenseKey = null,
    string? FullOrderId = null,
    string Message = "")
{
    public static MoldsLicenseSnapshot Checking { get; } = new(
        MoldsLicenseStatus.Checking,
        null,
        null,
        null,
        null,
        "Checking the licence of this PC…");

    /// <summary>
    /// The tier actually in effect: the certificate's tier while the licence is
    /// active, otherwise none.
    /// </summary>
    public MoldsTier Tier => Status is MoldsLicenseStatus.Active && CertificateTier is { } tier
        ? tier
        : MoldsTier.Free;

    public bool IsElite => Tier is MoldsTier.Elite;

    /// <summary>
    /// The tier named by the signed certificate, when it is one that can be
    /// licensed — read <see cref="Tier"/> for what the user may do.
    /// </summary>
    public MoldsTier? CertificateTier
    {
        get
        {
            // A missing payload, an unparseable tier or one that cannot be licensed all give null
            // here.
            var parsed = MoldsTiers.Parse(Payload?.Tier);
            return parsed is { } tier && MoldsTiers.IsLicensable(tier) ? tier : null;
        }
    }
}

/// <summary>
/// The snapshot travels with the result so the caller can show the state that followed, whether
/// activation succeeded or not.
/// </summary>
public sealed record MoldsActivationOutcome(
    bool Success,
    string Message,
    MoldsLicenseSnapshot Snapshot);


/// <summary>
/// The licence of this PC in a window of its own: activation, the active licence, its key and the
/// hardware passport. Its DataContext is the <see cref="ViewModels.AccountViewModel"/> that the
/// shell's Account page also shows.
/// </summary>
public sealed partial class MoldsLicenseWindow : System.Windows.Window
{
    public MoldsLicenseWindow(ViewModels.AccountViewModel account)
    {
        ArgumentNullException.ThrowIfNull(account);
        InitializeComponent();
        DataContext = account;
    }
}
