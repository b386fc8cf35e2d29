using System.IO;
using System.Text.Json;
using Molds.Application.Licensing;
using Molds.Platform.Windows.Licensing;
using Molds.Platform.Windows.Security;

namespace Molds.Desktop.Services;

/// <summary>
/// The local half of the MOLDS licence model: a signed offline certificate issued by the
/// licence server (<see cref="MoldsLicenseApiClient"/>) and bound to this PC's hardware
/// signature (<see cref="MoldsHardwareId"/>), checked together with the local account profile.
/// </summary>
public sealed class MoldsLicenseService
{
    /// <summary>
    /// How far the wall clock must move past the on-disk high-water clock fence before the
    /// fence is persisted again.
    /// </summary>
    private static readonly TimeSpan ClockGuardWriteThreshold = TimeSpan.FromHours(1);
    private readonly AccountProfileStore _profiles;
    private readonly LicenseVaultStore _vault;
    private readonly Func<MoldsHardwareIdentity> _currentHwid;
    private readonly Func<MoldsHardwareIdentity> _liveHwid;
    private readonly IReadOnlyList<LicenseTrustAnchor> _anchors;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<CancellationToken, Task<MoldsLicenseApiClient?>> _api;
    private readonly bool _persistClockGuard;

    public MoldsLicenseService(
        AccountProfileStore profiles,
        LicenseVaultStore? vault = null,
        Func<MoldsHardwareIdentity>? currentHwid = null,
        Func<MoldsHardwareIdentity>? liveHwid = null,
        IReadOnlyList<LicenseTrustAnchor>? anchors = null,
        Func<DateTimeOffset>? now = null,
        Func<MoldsLicenseApiClient?>? api = null,
        bool persistClockGuard = false)
    {
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _currentHwid = currentHwid ?? MoldsHardwareId.ComputeCurrent;
        // The live signature prefers a freshly computed one. An injected current delegate is
        // reused for both, so a caller that supplies only one gets a consistent signature.
        _liveHwid = liveHwid ?? currentHwid ?? MoldsHardwareId.ComputeFresh;
        // The default vault is keyed by the current hardware digest, so a vault file copied from
        // another PC loads as something other than Active.
        _vault = vault ?? new LicenseVaultStore(null, () => _currentHwid().Digest);
        _anchors = anchors ?? LicenseTrustAnchors.ForProduct;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // A synchronous api delegate is wrapped into the async shape. A null result means no
        // server, which every caller treats as offline.
        _api = api is null
            ? DefaultApiAsync
            : _ => Task.FromResult<MoldsLicenseApiClient?>(api());
        _persistClockGuard = persistClockGuard;
    }

    /// <summary>
    /// Clock-rollback tolerance: the effective clock is the greater of today's wall clock and
    /// the vault's high-water <see cref="LicenseVaultRecord.LastSeenUtc"/>.
    /// </summary>
    private DateTimeOffset EffectiveNow(LicenseVaultRecord record)
    {
        var current = _now();
        // Taking the later of the two means setting the wall clock back can't make an expired
        // certificate look valid. With a fence at 12 March and a clock set to 1 March, expiry is
        // judged on 12 March.
        return record.LastSeenUtc is { } lastSeen && lastSeen > current ? lastSeen : current;
    }

    /// <summary>
    /// Pushes the on-disk fence forward when persistence is enabled, outside test-runner
    /// contexts, and only when the wall clock has moved past the fence by more than
    /// <see cref="ClockGuardWriteThreshold"/>. Never throws.
    /// </summary>
    private void AdvanceClockGuard(LicenseVaultRecord record)
    {
        if (!_persistClockGuard || MoldsSecurityShield.AllowTestRunnerContext)
        {
            return;
        }

        var current = _now();
        // Writes only when the wall clock is more than an hour past the fence. With a fence at
        // 10:00, a check at 10:40 writes nothing and one at 11:05 saves 11:05. An empty fence
        // always writes.
        if (record.LastSeenUtc is { } lastSeen && current <= lastSeen + ClockGuardWriteThreshold)
        {
            return;
        }

        // The fence never moves backwards: a record already ahead of the wall clock keeps its own
        // value, so a rolled-back clock can't lower it. A failed save is ignored and retried on
        // the next verified evaluation.
        _ = _vault.TrySave(record with
        {
            LastSeenUtc = record.LastSeenUtc is { } persisted && persisted > current
                ? persisted
                : current,
        });
    }

    /// <summary>The account profile store.</summary>
    public AccountProfileStore Profiles => _profiles;

    /// <summary>True when there is anything licensed to re-check. Never reads the clock.</summary>
    public bool LooksLicensed() => ProvisionalTier() != MoldsTier.Free;

    /// <summary>
    /// The tier the account <em>claims</em> before <see cref="ReverifyAsync"/> has proven it:
    /// <see cref="MoldsTier.Free"/> unless the vault file exists and the profile is signed in
    /// with a licensable tier. Unlike <see cref="Evaluate"/> this never reads the hardware.
    /// </summary>
    public MoldsTier ProvisionalTier()
    {
        // This checks only for the file and never decrypts it, which keeps the provisional answer
        // cheap. A tampered vault still reports the profile's tier until Evaluate runs.
        if (!File.Exists(_vault.FilePath))
        {
            return MoldsTier.Free;
        }

        var profile = _profiles.Load();
        return profile is { SignedIn: true } && MoldsTiers.Parse(profile.Tier) is { } tier &&
               MoldsTiers.IsLicensable(tier)
            ? tier
            : MoldsTier.Free;
    }

    /// <summary>
    /// The offline licence check: the vault's certificate must be valid for today's PC and
    /// the signed-in account profile must match the signed payload.
    /// </summary>
    public MoldsLicenseSnapshot Evaluate()
    {
        var hwid = _currentHwid();
        var profile = _profiles.Load();
        var vault = _vault.Load();

        if (vault.State == LicenseVaultState.Missing)
        {
            return new MoldsLicenseSnapshot(
                MoldsLicenseStatus.NoLicence, null, hwid,
                Message: "No MOLDS Premium or Elite licence is activated on this PC.");
        }

        // Any state other than Missing or Active with a record ends up here, including a vault
        // that can't be opened on this PC.
        if (vault is not { State: LicenseVaultState.Active, Record: { } record })
        {
            return new MoldsLicenseSnapshot(
                MoldsLicenseStatus.Invalid, null, hwid,
                Message: "The licence saved on this PC can't be opened here (copied from another PC or changed) · activate it again.");
        }

        var check = Check(record, hwid.Digest);
        if (!check.IsValid)
        {
            return new MoldsLicenseSnapshot(
                MoldsLicenseStatus.Invalid, check.Payload, hwid,
                Message: $"{check.Message} · activate it again.");
        }

        var payload = check.Payload!;
        // A signed-out profile still carries the verified payload, so the UI can offer sign-in
        // without a fresh activation.
        if (profile is not { SignedIn: true }) // the account is signed out on this PC
        {
            return new MoldsLicenseSnapshot(
                MoldsLicenseStatus.SignedOut, payload, hwid,
                Message: "Signed out on this PC · enter your e-mail and licence key to sign in.");
        }

        // The profile is compared with the signed payload after the signature check, so local
        // edits to e-mail, tier, plan or activation date are caught.
        if (!Matches(profile, payload))
        {
            return new MoldsLicenseSnapshot(
                MoldsLicenseStatus.Invalid, payload, hwid,
                Message: "The account saved on this PC was changed outside MOLDS · activate it again.");
        }

        // Move the on-disk clock fence forward while the licence is verified.
        AdvanceClockGuard(record);
        return new MoldsLicenseSnapshot(MoldsLicenseStatus.Active, payload, hwid, record.FullLicenseKey, record.FullOrderId,
            Message: "Licence verified on this PC.");
    }

    /// <summary>
    /// Activates or reactivates a MOLDS licence on this PC. An already-activated PC
    /// re-activates from its own certificate; otherwise the licence server is asked and its
    /// answer is verified before anything is persisted.
    /// </summary>
    public async Task<MoldsActivationOutcome> ActivateAsync(string email, string licenseKey, string machineModel, CancellationToken cancellationToken = default)
    {
        var address = email?.Trim() ?? string.Empty;
        var key = LicenseKeyFormat.Normalize(licenseKey);
        // Only a minimal shape check is made here: at least three characters and an '@'.
        if (address.Length < 3 || !address.Contains('@', StringComparison.Ordinal))
        {
            return Outcome(false, "Enter the e-mail of your MOLDS account.");
        }

        if (!LicenseKeyFormat.IsValid(key))
        {
            return Outcome(false, "Enter the licence key as MLD-PREM-XXXX-XXXX-XXXX or MLD-ELITE-XXXX-XXXX-XXXX.");
        }

        // Computing the hardware signature can be slow, so it runs off the calling thread.
        var hardware = await Task.Run(() => _currentHwid(), cancellationToken).ConfigureAwait(false);

        var existing = _vault.Load();
        if (existing is { State: LicenseVaultState.Active, Record: { } bound })
        {
            // This checks against the wall clock rather than EffectiveNow, unlike the routine
            // offline check.
            var offline = LicenseCertificateCodec.Verify(LicenseCertificateCodec.FromJson(bound.CertificateJson), _anchors, hardware.Digest, key, _now());
            // Offline reactivation needs all four to agree: a valid certificate, the same e-mail,
            // the same bound hardware, and the same normalised key. When any of them differs,
            // activation falls through to the server.
            if (offline.IsValid && string.Equals(offline.Payload!.Email, address, StringComparison.OrdinalIgnoreCase)
                && string.Equals(bound.BoundHwidHash, hardware.Digest, StringComparison.OrdinalIgnoreCase)
                && string.Equals(LicenseKeyFormat.Normalize(bound.FullLicenseKey), key, StringComparison.Ordinal))
            {
                return SaveProfile(offline.Payload!, bound.FullLicenseKey, bound.FullOrderId, machineModel)
                    ? Outcome(true, $"{MoldsTiers.ProductName(offline.Tier)} is active again on this PC.")
                    : Outcome(false, "MOLDS couldn't save the account on this PC · try again.");
            }
        }

        var api = await _api(cancellationToken).ConfigureAwait(false);
        // Without a server, a mismatch against the licence already bound here is reported
        // specifically instead of with the generic offline message.
        if (existing is { State: LicenseVaultState.Active, Record: { } other } && api is null)
        {
            var offline = LicenseCertificateCodec.Verify(LicenseCertificateCodec.FromJson(other.CertificateJson), _anchors, hardware.Digest, key, _now());
            if (offline.Status == LicenseCertificateStatus.WrongKey)
            {
                return Outcome(false, "This licence key doesn't match the licence activated on this PC.");
            }

            if (offline.IsValid)
            {
                return Outcome(false, "This e-mail doesn't match the licence activated on this PC.");
            }
        }

        if (api is null)
        {
            return Outcome(false, "This key is not activated on this PC and the licence server is unavailable. A valid licence already activated here can still sign in.");
        }

        var machine = Machine(hardware, machineModel);
        var response = await api.ActivateAsync(new LicenseActivationRequest(address, key, machine), cancellationToken).ConfigureAwait(false);
        // A failed response leaves the vault and profile untouched. Only a revocation leaves a
        // notice behind.
        if (response is not { Success: true, Value: { } result })
        {
            // A server-side revocation also ends an already activated PC — remember why.
            if (response.ErrorCode == "revoked")
            {
                RecordServerNotice("revoked", response.Message);
            }

            return Outcome(false, response.Message);
        }

        // The server's certificate is checked against the local trust anchors, this hardware and
        // this key before anything is written.
        var fresh = LicenseCertificateCodec.Verify(result.Certificate, _anchors, hardware.Digest, key, _now());
        if (!fresh.IsValid)
        {
            return Outcome(false, $"The licence server answered with a licence MOLDS can't trust: {fresh.Message}");
        }

        // The order check is skipped when either side has no order hash. When both are present
        // they must match.
        if (result.OrderId is not null && fresh.Payload!.OrderIdSha256 is { } served
            && !string.Equals(LicenseKeyFormat.OrderSha256(result.OrderId), served, StringComparison.OrdinalIgnoreCase))
        {
            return Outcome(false, "The licence server answered with an order that doesn't match the licence.");
        }

        // The record's first field is set to 2. The activation time and the first fence both take
        // the current wall-clock time.
        var record = new LicenseVaultRecord(
            2,
            key,
            result.OrderId,
            hardware.Digest,
            LicenseCertificateCodec.ToJson(result.Certificate),
            _now(),
            MoldsTiers.WireName(fresh.Tier),
            _now());
        // The vault is saved before the profile. If the profile save fails, the new vault stays on
        // disk while the call still reports failure.
        if (!_vault.TrySave(record) || !SaveProfile(fresh.Payload!, key, result.OrderId, machineModel, result.DisplayName))
        {
            return Outcome(false, "MOLDS couldn't save the licence on this PC · try again.");
        }

        // A successful activation ends any earlier revoked or expired notice.
        ClearServerNotice();
        return Outcome(true, $"{MoldsTiers.ProductName(fresh.Tier)} is activated and bound to this PC.");
    }

    /// <summary>Re-verifies the licence off the calling thread with <see cref="Evaluate"/>.</summary>
    public Task<MoldsLicenseSnapshot> ReverifyAsync(CancellationToken cancellationToken = default)
        => Task.Run(Evaluate, cancellationToken);

    /// <summary>
    /// The <b>online</b> half: asks the licence server whether this PC still holds a licence.
    /// An active answer with a certificate is verified and saved over the local one; a
    /// revoked licence or a wrong machine removes the local licence; an ended period is
    /// recorded as a <see cref="MoldsLicenseServerNotice"/>. A failed request changes nothing.
    /// </summary>
    public async Task<MoldsServerOutcome> VerifyWithServerAsync(string machineModel, CancellationToken cancellationToken = default)
    {
        var hardware = await Task.Run(() => _currentHwid(), cancellationToken).ConfigureAwait(false);
        var vault = _vault.Load();
        if (vault is not { State: LicenseVaultState.Active, Record: { } record }
            || LicenseCertificateCodec.FromJson(record.CertificateJson) is not { } envelope)
        {
            return new MoldsServerOutcome(false, "No licence of this PC to verify with the server.", Evaluate());
        }

        var api = await _api(cancellationToken).ConfigureAwait(false);
        if (api is null)
        {
            return new MoldsServerOutcome(false, "No MOLDS licence server is connected · the licence was checked on this PC only.", Evaluate());
        }

        var response = await api.VerifyAsync(new LicenseVerificationRequest(envelope, Machine(hardware, machineModel)), cancellationToken).ConfigureAwait(false);
        // Revocation is checked before the general failure branch, because a revocation arrives as
        // a failed response yet still has to remove the local licence.
        if (!response.Success && response.ErrorCode == "revoked")
        {
            // A refunded or deleted licence is a dead licence: the local certificate goes away.
            RemoveLicence();
            RecordServerNotice("revoked", response.Message);
            return new MoldsServerOutcome(false, $"{response.Message} · this PC now runs MOLDS Free.", Evaluate(), api.BaseUri);
        }

        // Any other failure leaves the local licence and notice unchanged.
        if (response is not { Success: true, Value: { } verification })
        {
            return new MoldsServerOutcome(false, $"Licence server: {response.Message}", Evaluate(), api.BaseUri);
        }

        // The status is trimmed and lower-cased, so "Active " and "ACTIVE" count as active. An
        // active status that comes without a certificate falls to the default branch.
        switch ((verification.Status ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "active" when verification.Certificate is { } fresh:
                {
                    var check = LicenseCertificateCodec.Verify(fresh, _anchors, hardware.Digest, record.FullLicenseKey, _now());
                    if (!check.IsValid)
                    {
                        return new MoldsServerOutcome(false, $"The licence server answered with a certificate MOLDS can't trust: {check.Message}", Evaluate(), api.BaseUri);
                    }

                    // Unlike the activation check, a local record with no order fails when the
                    // certificate carries an order hash.
                    if (check.Payload!.OrderIdSha256 is { } served
                        && (record.FullOrderId is null
                            || !string.Equals(LicenseKeyFormat.OrderSha256(record.FullOrderId), served, StringComparison.OrdinalIgnoreCase)))
                    {
                        return new MoldsServerOutcome(false, "The licence server answered with an order that doesn't match this PC's licence.", Evaluate(), api.BaseUri);
                    }

                    // The renewal keeps the key and order and rebinds to today's digest. The fence
                    // never goes backwards: it keeps the later of the stored fence and now.
                    var updated = new LicenseVaultRecord(
                        2,
                        record.FullLicenseKey,
                        record.FullOrderId,
                        hardware.Digest,
                        LicenseCertificateCodec.ToJson(fresh),
                        _now(),
                        MoldsTiers.WireName(check.Tier),
                        record.LastSeenUtc is { } persisted && persisted > _now() ? persisted : _now());
                    var profile = _profiles.Load();
                    var signedIn = profile is { SignedIn: true };
                    // The profile is rewritten only while signed in, so a renewal never signs the
                    // account back in.
                    if (!_vault.TrySave(updated)
                        || (signedIn && !SaveProfile(check.Payload!, record.FullLicenseKey, record.FullOrderId, machineModel)))
                    {
                        return new MoldsServerOutcome(false, "MOLDS couldn't save the renewed licence on this PC · try again.", Evaluate(), api.BaseUri);
                    }

                    var renewed = check.Payload.ExpiresAt is { } expiry
                        ? $" · valid until {expiry.ToLocalTime():dd/MM/yyyy}"
                        : " · no expiry";
                    ClearServerNotice();
                    return new MoldsServerOutcome(true, $"✓ Licence server verified this PC · {MoldsTiers.ProductName(check.Tier)} certificate renewed{renewed}", Evaluate(), api.BaseUri);
                }

            // An expired period records a notice but keeps the local certificate. The offline
            // check still judges expiry on its own.
            case "expired":
                RecordServerNotice("expired", verification.Message ?? "The licence period has ended.");
                return new MoldsServerOutcome(false, verification.Message ?? "The licence period has ended · renew it on the MOLDS website.", Evaluate(), api.BaseUri);

            // A revoked licence or a wrong machine deletes the local licence and signs out. The
            // stored notice status is the normalised one.
            case "revoked" or "wrong_machine":
                RemoveLicence();
                RecordServerNotice(verification.Status!.Trim().ToLowerInvariant(),
                    verification.Message ?? "The licence server no longer lists this PC.");
                return new MoldsServerOutcome(false, $"{verification.Message ?? "The licence server no longer lists this PC."} · this PC now runs MOLDS Free.", Evaluate(), api.BaseUri);

            default:
                return new MoldsServerOutcome(false, "The licence server sent an answer MOLDS doesn't know.", Evaluate(), api.BaseUri);
        }
    }

    /// <summary>
    /// Gives this PC's licence slot back and removes the local licence. On any failure the
    /// local certificate stays exactly as it was.
    /// </summary>
    public async Task<MoldsServerOutcome> DeactivateAsync(string machineModel, CancellationToken cancellationToken = default)
    {
        var hardware = await Task.Run(() => _currentHwid(), cancellationToken).ConfigureAwait(false);
        var vault = _vault.Load();
        if (vault is not { State: LicenseVaultState.Active, Record: { } record }
            || LicenseCertificateCodec.FromJson(record.CertificateJson) is not { } envelope)
        {
            return new MoldsServerOutcome(false, "No licence of this PC to deactivate.", Evaluate());
        }

        var check = LicenseCertificateCodec.Verify(envelope, _anchors, hardware.Digest, record.FullLicenseKey, _now());
        // A certificate that fails on expiry can still be released, as long as its payload can be
        // read.
        if (check.Payload is not { } payload)
        {
            return new MoldsServerOutcome(false, $"The licence of this PC can't be read · {check.Message}", Evaluate());
        }

        var api = await _api(cancellationToken).ConfigureAwait(false);
        if (api is null)
        {
            return new MoldsServerOutcome(false, "No MOLDS licence server is connected · the slot can only be released through the MOLDS website.", Evaluate());
        }

        var response = await api.DeactivateAsync(new LicenseDeactivationRequest(payload.LicenseId, envelope, Machine(hardware, machineModel)), cancellationToken).ConfigureAwait(false);
        // Only an explicit "deactivated" status removes the licence. Any other answer keeps it.
        if (response is not { Success: true, Value: { Status: "deactivated" } result })
        {
            return new MoldsServerOutcome(false, $"Licence server: {response.Message}", Evaluate(), api.BaseUri);
        }

        RemoveLicence();
        // The divisor is clamped so that a server answer of 0 total slots shows as 1.
        return new MoldsServerOutcome(true, $"This PC's slot was released ({result.SlotsUsed}/{Math.Max(1, result.SlotsTotal)} in use) · activate the key on another PC.", Evaluate(), api.BaseUri);
    }

    /// <summary>Removes the vault record and signs the account out on this PC, in that order.</summary>
    private void RemoveLicence()
    {
        // A failed delete is not checked, and the sign-out still follows.
        _vault.TryDelete();
        if (_profiles.Load() is { SignedIn: true } profile)
        {
            _ = _profiles.TrySave(profile with { SignedIn = false });
        }
    }

    private static LicenseMachine Machine(MoldsHardwareIdentity hardware, string machineModel)
        => new(hardware.Digest, hardware.Display, machineModel, Environment.OSVersion.VersionString, AppVersion,
            hardware.Components is { } parts
                ? new LicenseMachineComponents(parts.MachineGuid, parts.SmbiosUuid, parts.BoardSerial, parts.CpuId)
                : null);

    /// <summary>
    /// Signs out of this PC. The local licence is <em>not</em> released — that stays a
    /// deliberate server-side action (<see cref="DeactivateAsync"/>).
    /// </summary>
    public bool SignOut()
    {
        var profile = _profiles.Load();
        return profile is not { SignedIn: true } || _profiles.TrySave(profile with { SignedIn = false });
    }

    /// <summary>Compares today's hardware signature with the certificate binding — the signature of this PC.</summary>
    public MoldsHardwareCheck VerifyHardware()
    {
        var now = _liveHwid();
        var vault = _vault.Load();
        if (vault is not { State: LicenseVaultState.Active, Record: { } record })
        {
            return new MoldsHardwareCheck(false, "✗ No licence of this PC to compare · activate MOLDS Premium or Elite first", now);
        }

        var payload = Check(record, now.Digest).Payload;
        // A match needs both the stored binding and the signed payload to name today's live
        // digest. A certificate that fails its checks yields no payload and therefore no match.
        var matches = string.Equals(record.BoundHwidHash, now.Digest, StringComparison.OrdinalIgnoreCase)
            && payload is not null
            && string.Equals(payload.Hwid, now.Digest, StringComparison.OrdinalIgnoreCase);
        // Shown slots are never below 1, even if the payload reports 0 or none.
        var slots = Math.Max(1, payload?.Slots ?? 1);
        return matches
            ? new MoldsHardwareCheck(true, $"✓ Hardware signature matched · 1/{slots} slot verified", now)
            : new MoldsHardwareCheck(false, "✗ Hardware signature doesn't match · this licence is bound to another PC", now);
    }

    /// <summary>
    /// Full vault-record check: the local binding, the signature chain, the order and the
    /// recorded tier. Expiry is judged against <see cref="EffectiveNow"/>, so a wall clock set
    /// into the past cannot bring a lapsed licence back.
    /// </summary>
    private LicenseCertificateCheck Check(LicenseVaultRecord record, string hwid)
    {
        // The cheap binding comparison runs before any signature work.
        if (!string.Equals(record.BoundHwidHash, hwid, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseCertificateCheck(LicenseCertificateStatus.WrongMachine, null, "The licence is bound to another PC.");
        }

        var check = LicenseCertificateCodec.Verify(LicenseCertificateCodec.FromJson(record.CertificateJson), _anchors, hwid, record.FullLicenseKey, EffectiveNow(record));
        if (!check.IsValid)
        {
            return check;
        }

        if (check.Payload!.OrderIdSha256 is { } orderIdSha256
            && (record.FullOrderId is null
                || !string.Equals(LicenseKeyFormat.OrderSha256(record.FullOrderId), orderIdSha256, StringComparison.OrdinalIgnoreCase)))
        {
            return new LicenseCertificateCheck(LicenseCertificateStatus.WrongKey, check.Payload, "The order saved on this PC doesn't match the licence.");
        }

        // The tier the record claims must be the tier the certificate holds.
        if (record.Tier is { } recordedTier && MoldsTiers.Parse(recordedTier) != check.Tier)
        {
            return new LicenseCertificateCheck(LicenseCertificateStatus.WrongTier, check.Payload, "The plan saved on this PC doesn't match the licence.");
        }

        return check;
    }

    /// <summary>The local account profile claims exactly what the signed payload says.</summary>
    private static bool Matches(AccountProfile profile, LicensePayload payload)
        => string.Equals(profile.Email?.Trim(), payload.Email, StringComparison.OrdinalIgnoreCase)
           && string.Equals(profile.Tier?.Trim(), payload.Tier, StringComparison.OrdinalIgnoreCase)
           && string.Equals(profile.Plan?.Trim(), payload.Plan, StringComparison.OrdinalIgnoreCase)
           && profile.ActivatedOn == payload.ActivatedOn;

    /// <summary>
    /// Writes the signed-in account profile from the licence payload. The existing display
    /// name and, for the same account, the existing provider are kept; the licence key and
    /// order are stored masked.
    /// </summary>
    private bool SaveProfile(LicensePayload payload, string fullKey, string? fullOrderId, string machineModel, string? displayName = null)
    {
        var existing = _profiles.Load();
        var name = displayName ?? payload.DisplayName ?? existing?.DisplayName ?? payload.Email.Split('@')[0];
        var sameAccount = string.Equals(existing?.Email?.Trim(), payload.Email, StringComparison.OrdinalIgnoreCase);
        var profile = new AccountProfile(
            1,
            name,
            payload.Email,
            sameAccount ? existing?.Provider ?? "MOLDS account" : "MOLDS account",
            payload.Tier,
            payload.Plan,
            payload.ActivatedOn,
            fullOrderId is null ? null : LicenseKeyFormat.MaskOrder(fullOrderId),
            true,
            LicenseKeyFormat.Mask(fullKey),
            machineModel ?? existing?.BoundMachine);
        return _profiles.TrySave(profile);
    }

    private static string AppVersion
        => typeof(MoldsLicenseService).Assembly.GetName().Version?.ToString() ?? "0.85";

    /// <summary>
    /// The JSON file that records a server verdict which ended this PC's plan, kept beside the
    /// vault so it survives a sign-out.
    /// </summary>
    public string ServerNoticePath
        => Path.Combine(Path.GetDirectoryName(_vault.FilePath) ?? ".", "license-notice.json");

    private static readonly JsonSerializerOptions NoticeJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The pending server notice, or <c>null</c> when there is none, it doesn't end the plan,
    /// or its file cannot be read.
    /// </summary>
    public MoldsLicenseServerNotice? ReadServerNotice()
    {
        try
        {
            // Only a notice whose status ends the plan is returned.
            return File.Exists(ServerNoticePath)
                   && JsonSerializer.Deserialize<MoldsLicenseServerNotice>(File.ReadAllText(ServerNoticePath), NoticeJson) is { EndsThePlan: true } notice
                ? notice
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Best-effort: records why the server ended this PC's plan — never throws.</summary>
    private void RecordServerNotice(string status, string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(ServerNoticePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A blank message is replaced so the notice always has text to show.
            var notice = new MoldsLicenseServerNotice(
                status,
                string.IsNullOrWhiteSpace(message) ? "The licence server ended this PC's plan." : message.Trim(),
                _now());
            File.WriteAllText(ServerNoticePath, JsonSerializer.Serialize(notice, NoticeJson));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Best-effort: removes the notice after a verdict that keeps the plan.</summary>
    public void ClearServerNotice()
    {
        try
        {
            if (File.Exists(ServerNoticePath))
            {
                File.Delete(ServerNoticePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static async Task<MoldsLicenseApiClient?> DefaultApiAsync(CancellationToken cancellationToken)
    {
        var address = await MoldsLicenseApiClient.ResolveForProductAsync(cancellationToken).ConfigureAwait(false);
        return address is null ? null : new MoldsLicenseApiClient(address.BaseUri);
    }

    private MoldsActivationOutcome Outcome(bool success, string message)
        => new(success, Message: message, Snapshot: Evaluate());
}

/// <summary>Outcome of a licence server round trip for a PC's own licence (verify or deactivate).</summary>
public sealed record MoldsServerOutcome(bool Success, string Message, MoldsLicenseSnapshot Snapshot, Uri? Server = null);

/// <summary>
/// The mark a server verdict leaves behind when it ends this PC's plan — an expired period
/// (<c>expired</c>) or a revoked licence (<c>revoked</c>). Written by
/// <see cref="MoldsLicenseService.VerifyWithServerAsync"/> and cleared by a later verdict that
/// keeps the plan (see <see cref="MoldsLicenseService.ServerNoticePath"/>).
/// </summary>
public sealed record MoldsLicenseServerNotice(string Status, string Message, DateTimeOffset RecordedUtc)
{
    /// <summary>True for the two statuses that end a plan on the server's word alone.</summary>
    public bool EndsThePlan => Status is "expired" or "revoked";

    /// <summary>The title of the screen shown for this notice.</summary>
    public string Title => Status == "expired" ? "Licence expired" : "Licence removed";

    /// <summary>The recovery steps shown under <see cref="Message"/>.</summary>
    public string Guidance => Status == "expired"
        ? "Key and email match? Hardware slots count devices paired to your key — not this e-mail and Google alone. Deactivate other Slots pills from your account page or activate again with this key; then License → Upgrade when you are signed in."
        : "Key and email match? Revoked licences stay revoked — renew or move to a new licence. Then License → Upgrade when you are signed in.";

    /// <summary>
    /// The message to display; a neutral line replaces a message that names a raw status.
    /// </summary>
    public string DisplayMessage => Message.Contains("revoked", StringComparison.OrdinalIgnoreCase)
                                    || Message.Contains("expired", StringComparison.OrdinalIgnoreCase)
        ? (EndsThePlan ? "The licence server ended this PC's plan." : "No licence is active on this PC.")
        : Message;
}

