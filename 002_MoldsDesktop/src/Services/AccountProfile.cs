using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Desktop.Services;

/// <summary>
/// The ONE persisted account document. This file was the last pure-mock
/// island in the product: the TopBar read its name/plan/ActivatedOn from the
/// compile-time <c>MockData.Account</c>, so a signed-in user's real tier was
/// not even stored anywhere. Now a sign-in / license activation resolves the
/// account from the LEMON-LICENSE-SIGNED grant (ActivatedOn = the signed
/// activation TIME the verified key carries, not "today"; OrderId = the
/// signed CustomerId), persists this document, and boot restores the real
/// account — so the header identity and the MOLDS ID plan card both read the
/// same persisted truth across restarts.
///
/// Shape deliberately mirrors <c>DesktopPreferences</c>: a versioned
/// <c>{userProfile}/AppData/Local/MOLDS</c> JSON document, written atomically
/// via <c>.tmp</c> + move. The legal owner must never see a dead card — every
/// read re-derives from signed facts, every write is best-effort (a failed
/// write degrades to session-only behavior, never an exception that breaks
/// the Account page).
///
/// Honest scope: these facts come from lease verification; MOLDS has no
/// transaction ledger, so OrderId is the signed CustomerId (the durable local
/// id) — not a checkout order number. SignedIn is local desktop ownership
/// state for the optional MOLDS ID email sign-in path; a lemon license key is
/// still a separate signed license/update entitlement.
/// </summary>
public sealed class AccountProfileStore
{
    /// <summary>
    /// Bump only when the document's shape changes incompatibly. Load rejects any file whose
    /// version differs, so older and newer files both read as no stored account.
    /// </summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so a hand-edited file with
    /// different casing still loads. Indented output keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    /// <summary>
    /// A null path selects the per-user location. Passing an explicit path lets a caller point the
    /// store at any directory instead.
    /// </summary>
    public AccountProfileStore(string? path = null) => _path = path ?? DefaultPath;

    /// <summary>The shipped per-user location: {userProfile}/AppData/Local/MOLDS/Account/profile.json.</summary>
    public static string DefaultPath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MOLDS", "Account", "profile.json");

    public string Path => _path;

    /// <summary>The absent / corrupt / future-version document means NO stored
    /// account — the caller falls back to the preview catalog (there is no
    /// fake account anymore; synthesizing one is what a consumer
    /// app that hadn't enforced anything did).</summary>
    public AccountProfile? Load()
    {
        try
        {
            // A missing file is the normal first-run state, so it returns null without an
            // exception.
            if (!File.Exists(_path))
            {
                return null;
            }

            // Deserialize returns null for a literal "null" document. The pattern check that
            // follows covers that case along with a wrong version.
            var profile = JsonSerializer.Deserialize<AccountProfile>(File.ReadAllText(_path), JsonOptions);
            // A blank DisplayName counts as no account, so a partly written or hand-cleared file
            // can never produce an anonymous profile.
            return profile is { SchemaVersion: SchemaVersion } && !string.IsNullOrWhiteSpace(profile.DisplayName) ? profile : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and parse failures are absorbed. Any other exception still
            // propagates, so an unexpected fault is not mistaken for "signed out".
            return null;
        }
    }

    /// <summary>Best-effort atomic write; success is never required for the
    /// account to take effect in this session.</summary>
    public bool TrySave(AccountProfile profile)
    {
        // A null profile is a caller error rather than a storage failure, so it throws instead of
        // returning false.
        ArgumentNullException.ThrowIfNull(profile);

        try
        {
            // Creating the directory is a no-op when it already exists. It is needed on first save
            // because Account/ is not created anywhere else.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            // The temp file sits beside the target so the move stays on one volume and replaces
            // the target in a single step. Readers see either the old file or the new one, never a
            // half-written file.
            var temp = _path + ".tmp";
            // The current version is stamped here whatever the caller passed, so a profile loaded
            // from disk or built with 0 still saves as a readable version-1 document.
            File.WriteAllText(temp, JsonSerializer.Serialize(profile with { SchemaVersion = SchemaVersion }, JsonOptions));
            // If an earlier failed save left a .tmp file behind, the next write overwrites it. A
            // crash between the two calls leaves the old profile intact.
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // JsonException is not caught here, so a serialization failure still throws. Only
            // storage failures degrade to false.
            return false;
        }
    }
}

/// <summary>Versioned persisted account identity (Load/TrySave mirror
/// <see cref="DesktopPreferences"/>). Materializes into the immutable
/// <c>Account</c> domain record via <c>AccountResolver</c>.</summary>
/// <param name="DisplayName">Non-blank; resolved accounts are never anonymous.</param>
/// <param name="Email">Stored for future sign-in support; empty while signed out.</param>
/// <param name="Provider">Signed-in provider, e.g. "MOLDS ID" or "Local email"; empty when signed out.</param>
/// <param name="Tier">Matches MockData.Account.Tier — "Pro"/"Team" are the
/// verified-grant resolutions; there is no third-party SKU name.</param>
/// <param name="Plan">e.g. "MOLDS Pro · 2026-01" / "MOLDS Team · 2026-09".</param>
/// <param name="ActivatedOn">The signed activation TIME from the grant —
/// never a synthesized/editable "today". Null when the Pro facts hadn't
/// resolved when the document was written (the card then omits the row).</param>
/// <param name="OrderId">The signed lemon CustomerId (durable local account
/// id). Null when the outcome declared signed-but-unreadable.</param>
/// <param name="SignedIn">Whether the user explicitly signed in with a
/// MOLDS ID email profile. This is ownership/identity state; it is not
/// derived from lemon, StoreLicense, or any I/O.</param>
/// <param name="LicenseKey">The lemon license key entered for optional
/// license/update verification. Null means update checks stay Unconfigured.</param>
/// <param name="BoundMachine">Store-issued machine label from the MOLDS ID
/// profile. This remains separate from the full update lease label so the
/// card seals the human-facing MOLDS ID machine name.</param>
/// <param name="BoundMachineFingerprint">Store-issued seat fingerprint used
/// as the stable update identity for the MOLDS ID profile path.</param>
/// <param name="Language"><see cref="LanguageCatalog"/> persisted as a
/// stable field that intentionally only spans this item; null until the
/// preference exists so unrelated account writes never rewrite it.</param>
/// <param name="Theme">The segregated selectable theme, persisted inside this existing item.</param>
public sealed record AccountProfile(
    int SchemaVersion,
    string DisplayName,
    string Email,
    string Provider,
    string Tier,
    string Plan,
    DateOnly? ActivatedOn,
    string? OrderId,
    bool SignedIn = true,
    string? LicenseKey = null,
    string? BoundMachine = null,
    string? BoundMachineFingerprint = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Language = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Theme = null);
