using System.Windows;
using System.Windows.Input;
using Molds.Application.Licensing;
using Molds.Contracts.Presentation;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

public sealed record NotificationContent(
    string Title,
    string Body,
    string ActionLabel,
    string Severity,
    string IconGlyph,
    bool IsPrimaryAction = false);

public static class NotificationCenterText
{
    /// <summary>
    /// Builds the licence-specific in-app notification. Revoked/deactivated/
    /// expired-certificate licence wins over any premium welcome: when the
    /// licensed tier has degraded to Free, the copy turns into an alert
    /// instead of the Free welcome.
    /// </summary>
    public static NotificationContent ForLicence(
        MoldsLicenseStatus status,
        MoldsTier licensedTier,
        MoldsLicenseServerNotice? serverNotice,
        bool certificateExpired,
        int slots,
        int allControls,
        int premiumControls,
        int freeTweaks)
    {
        if (status == MoldsLicenseStatus.Checking)
        {
            return new(
                "Checking your MOLDS licence",
                "MOLDS is reading the licence of this PC…",
                "Open Account",
                "info",
                "\uE8D7",
                false);
        }

        // This check sits ahead of the tier switch so that a plan ended by the server or by an
        // expired certificate shows the alert instead of the Free welcome. A Premium or Elite tier
        // with the same notice still gets the welcome, because only a degraded Free tier reaches
        // this branch.
        if (licensedTier == MoldsTier.Free
            && (serverNotice?.EndsThePlan == true || certificateExpired))
        {
            // The expired wording is used when the server says "expired", or when there is no
            // server notice and only the certificate has expired. Any other server notice that
            // ends the plan gets the deactivated/revoked wording.
            var body = serverNotice?.Status == "expired" || (serverNotice is null && certificateExpired)
                ? "Your license key has expired on the licensing server. MOLDS has switched to Free mode — renew it or activate a valid key to unlock Premium/Elite controls."
                : "Your license key was deactivated or revoked by the licensing server. MOLDS has switched to Free mode — activate a valid key to unlock Premium/Elite controls.";
            return new(
                "License Revoked / Action Required",
                body,
                "Activate New Key",
                "alert",
                "\uE7BA",
                true);
        }

        // The denominator is clamped to at least 1 so a zero or negative slot count still renders
        // "1/1" instead of "1/0".
        var slotDisplay = $"1/{Math.Max(1, slots)}";
        return licensedTier switch
        {
            MoldsTier.Elite => new(
                "Welcome to MOLDS Elite · License Activated",
                "Welcome to MOLDS Elite! Your license key is active and bound to this PC (" + slotDisplay + " hardware slot verified). " +
                (allControls >= 10 ? $"All {allControls}+ Windows, Driver, CPU and BIOS NVRAM controls are unlocked." : "All Windows, Driver, CPU and BIOS NVRAM controls are unlocked."),
                "Open Account",
                "success",
                "\uE8D7",
                false),
            MoldsTier.Premium => new(
                "Welcome to MOLDS Premium · License Activated",
                "Welcome to MOLDS Premium! Your license key is active and bound to this PC (" + slotDisplay + " hardware slot verified). " +
                (premiumControls >= 10 ? $"{premiumControls}+ Windows, Privacy, Apps and Play controls are unlocked." : "Every Windows, Privacy, Apps and Play control is unlocked."),
                "Open Account",
                "success",
                "\uE8D7",
                false),
            _ => new(
                "Welcome to MOLDS · Free Plan",
                $"MOLDS Free runs on this PC: the Overview, History and the {freeTweaks} essential tweaks are free. Activate a Premium or Elite key to unlock every Windows, Driver, CPU and BIOS NVRAM control.",
                "Open Account",
                "info",
                "\uE8D7",
                false),
        };
    }

    /// <summary>
    /// The in-app app-update notification, driven by the shared
    /// <see cref="MoldsAppUpdateStatus"/> result: available, up-to-date and
    /// check-failure outcomes each get their own copy, while any other state
    /// falls back to a generic "Checking…" notice.
    /// </summary>
    public static NotificationContent ForAppUpdate(MoldsAppUpdateStatus status)
    {
        var current = MoldsAppRelease.Display(status.CurrentVersion);
        return status.State switch
        {
            MoldsAppUpdateState.UpdateAvailable => new(
                "Update Available · MOLDS " + MoldsAppRelease.Display(status.LatestVersion) + " is ready to download",
                status.ReleaseNotes
                    ?? "A newer MOLDS build is published on the MOLDS website. You are running " + current + " Release.",
                status.DownloadUri is not null ? "Download Latest Update" : "Check for Updates",
                "update",
                "\uE896",
                status.DownloadUri is not null),
            MoldsAppUpdateState.UpToDate => new(
                "MOLDS " + current + " Release · Up to Date",
                "You are running the latest build of MOLDS Tweaks Suite for Windows 10 & 11 x64.",
                "Check for Updates",
                "success",
                "\uE930",
                false),
            MoldsAppUpdateState.Unavailable => new(
                "MOLDS " + current + " Release · Update Check Unavailable",
                "MOLDS couldn't reach the MOLDS website to compare versions. You are running " + current + " Release for Windows 10 & 11 x64.",
                "Check for Updates",
                "info",
                "\uE895",
                false),
            _ => new(
                "MOLDS Software Update Status",
                "Checking the MOLDS website for a newer build…",
                "Check for Updates",
                "info",
                "\uE895",
                false),
        };
    }

    /// <summary>
    /// Surfaces an available NVIDIA driver update. <paramref name="branchLabel"/>
    /// is the package's own branch wording ("Game Ready" or "Studio"); a blank
    /// label falls back to "Game Ready".
    /// </summary>
    public static NotificationContent ForDriver(
        string branchLabel,
        string version,
        bool isWhql,
        string gpuLabel)
    {
        var gpu = ShortGpuName(gpuLabel);
        var branch = string.IsNullOrWhiteSpace(branchLabel) ? "Game Ready" : branchLabel.Trim();
        var title = "MOLDS Driver Studio · Clean Driver Available";
        // The WHQL suffix and the "for your …" clause are each left out when they don't apply. For
        // example, with no GPU name and no WHQL this gives "NVIDIA Game Ready 571.96 is available.
        // Build …".
        var body = $"NVIDIA {branch} {version}{(isWhql ? " WHQL" : string.Empty)} is available{(gpu.Length > 0 ? " for your " + gpu : string.Empty)}. Build and install a telemetry-free driver package in one click.";
        return new(title, body, "Open Driver Studio", "update", "\uE7F4");
    }

    /// <summary>
    /// Compacts a GPU name for sentence use, e.g. "NVIDIA
    /// GeForce RTX 5090" → "RTX 5090". Falls back to the trimmed input when
    /// nothing matches.
    /// </summary>
    public static string ShortGpuName(string gpuLabel)
    {
        // A null label becomes empty, so ForDriver's gpu.Length check drops the GPU clause.
        var name = gpuLabel?.Trim() ?? string.Empty;
        // The prefixes are stripped in this order, once each. "NVIDIA GeForce RTX 5090" first
        // loses "NVIDIA " and then "GeForce ", leaving "RTX 5090". "GeForce NVIDIA X" only loses
        // "GeForce ", because the "NVIDIA " check has already run.
        foreach (var prefix in new[] { "NVIDIA ", "GeForce " })
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                name = name[prefix.Length..];
            }
        }

        return name.Trim();
    }

    /// <summary>
    /// Surfaces the Pre-Flight Gaming readiness checklist's status numbers,
    /// e.g. "4 of 7 … ready · 3 can be improved".
    /// </summary>
    public static NotificationContent ForPreFlight(int ready, int total, bool scanned)
    {
        // Until the scan has finished, the counts are ignored, so zeros are not shown as real
        // results.
        if (!scanned)
        {
            return new(
                "Pre-Flight Gaming Readiness",
                "Checking the pre-flight gaming checks on this PC…",
                "Open Play",
                "info",
                "\uE7FC",
                false);
        }

        // An empty checklist gets its own copy instead of "0 of 0 … ready"; otherwise it would
        // fall through to the success branch.
        if (total == 0)
        {
            return new(
                "Pre-Flight Gaming Readiness",
                "No pre-flight gaming check applies to this PC.",
                "Open Play",
                "info",
                "\uE7FC",
                false);
        }

        // For example, ready 4 and total 7 gives "4 of 7 … · 3 can be improved". A ready count at
        // or above total falls through to the success copy.
        if (ready < total)
        {
            return new(
                "Pre-Flight Gaming Readiness",
                $"{ready} of {total} pre-flight gaming checks are ready on this PC · {total - ready} can be improved before your next match",
                "Open Play",
                "info",
                "\uE7FC",
                false);
        }

        return new(
            "Pre-Flight Gaming Readiness",
            $"{ready} of {total} pre-flight gaming checks are ready on this PC · ready for your next match",
            "Open Play",
            "success",
            "\uE7FC",
            false);
    }
}

public sealed class NotificationItemViewModel : ObservableObject
{
    private bool _isRead;
    private string _iconGlyph;
    private string _title;
    private string _body;
    private string _actionLabel;
    private ICommand _actionCommand;
    private string _severity;
    private bool _isPrimaryAction;

    public NotificationItemViewModel(
        string iconGlyph,
        string title,
        string body,
        string filterGroup,
        string actionLabel,
        ICommand actionCommand,
        string severity = "info")
    {
        _iconGlyph = iconGlyph;
        _title = title;
        _body = body;
        FilterGroup = filterGroup;
        _actionLabel = actionLabel;
        _actionCommand = actionCommand;
        _severity = severity;
    }

    public string FilterGroup { get; }
    public string Eyebrow => FilterGroup.ToUpperInvariant();
    /// <summary>Per-notification Segoe MDL2 icon.</summary>
    public string IconGlyph
    {
        get => _iconGlyph;
        private set => SetProperty(ref _iconGlyph, value);
    }
    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }
    public string Body
    {
        get => _body;
        private set => SetProperty(ref _body, value);
    }
    public string ActionLabel
    {
        get => _actionLabel;
        private set => SetProperty(ref _actionLabel, value);
    }
    public ICommand ActionCommand
    {
        get => _actionCommand;
        private set => SetProperty(ref _actionCommand, value);
    }
    /// <summary>The notification's tone, e.g. info, success, alert or update.</summary>
    public string Severity
    {
        get => _severity;
        private set => SetProperty(ref _severity, value);
    }
    /// <summary>True when the item renders its styled primary action button;
    /// false keeps a plain inline link.</summary>
    public bool IsPrimaryAction
    {
        get => _isPrimaryAction;
        private set => SetProperty(ref _isPrimaryAction, value);
    }
    /// <summary>
    /// This is the only content flag with a public setter and no change notification, so bindings
    /// don't see updates to it.
    /// </summary>
    public bool HasFinalContent { get; set; }
    public bool IsRead
    {
        get => _isRead;
        set => SetProperty(ref _isRead, value);
    }

    /// <summary>
    /// Mutates this notification's existing observable properties in place
    /// instead of discarding and recreating it, so open panel cards stay
    /// stable across refreshes. A body change alone keeps the read state;
    /// a change to the title (a genuinely new/distinct notice) resets the
    /// item back to unread.
    /// </summary>
    public void Update(NotificationContent content, ICommand actionCommand)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Ordinal comparison against the old title runs before Title is overwritten; doing it
        // after the assignment would never see a change, so a new notice would keep its old read
        // state.
        if (!string.Equals(_title, content.Title, StringComparison.Ordinal))
        {
            IsRead = false;
        }

        // Each setter goes through SetProperty, so unchanged values raise no change notifications
        // and the open card is not re-rendered.
        Title = content.Title;
        Body = content.Body;
        ActionLabel = content.ActionLabel;
        ActionCommand = actionCommand;
        Severity = content.Severity;
        IconGlyph = content.IconGlyph;
        IsPrimaryAction = content.IsPrimaryAction;
    }
}

public sealed class NvidiaCleanStageViewModel : ObservableObject
{
    private string _state;

    public NvidiaCleanStageViewModel(int number, string title)
    {
        Number = number;
        Title = title;
        // Stages start as "pending"; the value is a plain string the view matches on.
        _state = "pending";
    }

    public int Number { get; }
    public string Title { get; }
    public string Label => $"{Number} · {Title}";

    public string State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
}

public sealed class PlayBoostItemViewModel : ObservableObject
{
    private bool _isOn;
    private string _stateLabel;

    public PlayBoostItemViewModel(string id, string title, string badge, string description, string glyph)
    {
        _stateLabel = string.Empty;
        Id = id;
        Title = title;
        Badge = badge;
        Description = description;
        IconGlyph = glyph;
    }

    public string Id { get; }
    public string Title { get; }
    public string Badge { get; }
    public string Description { get; }
    public string IconGlyph { get; }
    /// <summary>
    /// A null badge would throw here, so callers pass an empty string when there is no badge.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;

    public bool IsOn
    {
        get => _isOn;
        internal set => SetProperty(ref _isOn, value);
    }

    public string StateLabel
    {
        get => _stateLabel;
        internal set
        {
            // HasStateLabel is derived from StateLabel, so it is raised only when the label
            // actually changes.
            if (SetProperty(ref _stateLabel, value))
            {
                OnPropertyChanged(nameof(HasStateLabel));
            }
        }
    }

    public bool HasStateLabel => StateLabel.Length > 0;
}

/// <summary>
/// One item in the grouped Pre-Flight Gaming readiness checklist. Its status
/// is derived from the already-loaded <see cref="TweakCardViewModel"/> and,
/// when that card's detection can't be relied on, from a fresh read-only
/// runtime read.
/// </summary>
public sealed class PreFlightItemViewModel : ObservableObject
{
    private string _statusKey = "Pending";
    private string _statusLabel = "Checking…";
    private bool _isIncluded = true;
    private string _tierBadgeLabel;
    private bool _isPremiumBadge;

    public PreFlightItemViewModel(string tweakId, string title, string area, string why)
    {
        TweakId = tweakId;
        Title = title;
        Area = area;
        Why = why;
        _tierBadgeLabel = string.Empty;
    }

    public string TweakId { get; }
    public string Title { get; }
    public string Area { get; }
    public string Why { get; }
    public string StatusKey
    {
        get => _statusKey;
        private set => SetProperty(ref _statusKey, value);
    }
    public string StatusLabel
    {
        get => _statusLabel;
        private set => SetProperty(ref _statusLabel, value);
    }
    public bool IsIncluded
    {
        get => _isIncluded;
        private set => SetProperty(ref _isIncluded, value);
    }

    /// <summary>
    /// The badge wording mirrored from the matching
    /// <see cref="TweakCardViewModel.TierBadgeLabel"/>, populated only for
    /// tier-locked tweaks. Empty (the default) means the badge isn't
    /// rendered at all.
    /// </summary>
    public string TierBadgeLabel
    {
        get => _tierBadgeLabel;
        private set
        {
            // ShowsTierBadge and TierBadgeToolTip are computed from the label, so they are raised
            // only when the label actually changes.
            if (SetProperty(ref _tierBadgeLabel, value))
            {
                OnPropertyChanged(nameof(ShowsTierBadge));
                OnPropertyChanged(nameof(TierBadgeToolTip));
            }
        }
    }
    public bool ShowsTierBadge => _tierBadgeLabel.Length > 0;
    public bool IsPremiumBadge
    {
        get => _isPremiumBadge;
        private set => SetProperty(ref _isPremiumBadge, value);
    }
    /// <summary>
    /// A non-premium badge reads as Elite and a premium badge reads as Premium. When the label is
    /// empty there is no tooltip, whatever IsPremiumBadge says.
    /// </summary>
    public string TierBadgeToolTip => !IsPremiumBadge && _tierBadgeLabel.Length > 0
        ? "Part of MOLDS Elite"
        : _tierBadgeLabel.Length > 0
            ? "Part of MOLDS Premium"
            : string.Empty;

    /// <summary>
    /// True when the card's cached detection can't be used for the checklist:
    /// it is stale, still unknown, or the tweak needs a measured benchmark.
    /// </summary>
    internal static bool NeedsChecklistRead(TweakCardViewModel card) =>
        !card.IsDetectionFresh
        || card.State == TweakCardState.Scanning
        || card.RequiresBenchmark;

    /// <summary>
    /// Re-derives this item's status: no card means Unavailable, a tweak
    /// outside the profile is Skipped, a card that needs a fresh read uses
    /// <paramref name="read"/> (Pending until it arrives), otherwise the
    /// card's own state decides.
    /// </summary>
    internal void Update(
        TweakCardViewModel? card,
        bool included,
        Molds.Contracts.Presentation.TweakCardContract? read = null)
    {
        IsIncluded = included;
        // IsPremiumBadge is set before TierBadgeLabel so the tooltip change raised by the label
        // setter already sees the new premium flag. Note that IsPremiumBadge alone does not raise
        // TierBadgeToolTip.
        IsPremiumBadge = card?.IsPremiumBadge == true;
        TierBadgeLabel = card is not null && card.IsTierLocked
            ? card.TierBadgeLabel
            : string.Empty;

        (StatusKey, StatusLabel) = card switch
        {
            null => ("Unavailable", "Not on this PC"),
            _ when !included => ("Skipped", "Not part of this profile"),
            _ when NeedsChecklistRead(card) => read is null
                ? ("Pending", "Checking…")
                : FromRead(read),
            { State: TweakCardState.Scanning } => ("Pending", "Checking…"),
            { ToggleIsOn: true, HasOwnedRestorePoint: true } => ("Ready", "Ready · set by MOLDS"),
            { ToggleIsOn: true } => ("Ready", "Ready · already set"),
            { State: TweakCardState.Optional or TweakCardState.Recommended } => ("Improve", "Can be improved"),
            { State: TweakCardState.BenchmarkRequired } => ("Improve", "Needs a measured test"),
            _ => ("Unavailable", "Not available on this PC")
        };
    }

    private static (string StatusKey, string StatusLabel) FromRead(
        Molds.Contracts.Presentation.TweakCardContract read)
    {
        // A fresh read has no toggle or restore-point data, so AlreadyEnabled and Compatible both
        // map to "Ready · already set" and never to "set by MOLDS".
        return read.State switch
        {
            TweakCardState.AlreadyOptimized or TweakCardState.Applied =>
                ("Ready", "Ready · already set"),
            TweakCardState.Optional or TweakCardState.Recommended =>
                ("Improve", "Can be improved"),
            TweakCardState.BenchmarkRequired =>
                ("Improve", "Needs a measured test"),
            _ => ("Unavailable", "Not available on this PC")
        };
    }
}

public sealed record ImportedProfileAnalysis(
    MoldsProfileDocument Document,
    string FileName,
    IReadOnlyList<TweakCardViewModel> Ready,
    int AlreadyActive,
    int Skipped,
    int ManualChoice);
