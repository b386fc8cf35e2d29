using System.Linq;
using Molds.Core.Domain;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// The canonical end-state phrases the result surface shows for a switch the user
/// just ran (or a receipt that could not be written). Shared so result reuse,
/// History and Activity all say the same thing.
/// </summary>
public static class SwitchOutcomeNotices
{
    /// <summary>Established only by a firmware fact that a write was refused (status 19).</summary>
    public const string FirmwareWriteProtected =
        "Blocked by motherboard firmware write-protection";

    /// <summary>Established only by a firmware fact that a write was refused at runtime.</summary>
    public const string FirmwareRefused =
        "Blocked by the motherboard firmware at runtime · nothing was changed";

    public const string NeedsAdministrator =
        "Needs administrator rights · open MOLDS as administrator";

    public const string ProtectedByWindows =
        "Protected by Windows · nothing was changed";

    /// <summary>A MOLDS owner conflict. Never a generic failure.</summary>
    public const string OwnedElsewhere =
        "Another MOLDS change owns this setting · see History";

    public const string NotChanged =
        "Couldn't change this setting · nothing was changed";

    public const string RolledBack =
        "Couldn't apply · your original setting was kept";

    public const string NeedsHistory =
        "Couldn't finish this change · open History to restore it";

    /// <summary>Distinct from a failed change to the system: the change itself succeeded.</summary>
    public const string ReceiptNotSaved =
        "Changed, but its receipt couldn't be saved · open History";

    public const string RestoreKeptExternal =
        "Changed outside MOLDS since · your newer value was kept";

    public const string RestoreRefused =
        "Couldn't restore the original · see History";

    /// <summary>Notice for a finished transaction, or null when nothing needs to be said.</summary>
    public static string? ForTransaction(TransactionReport? report, bool persisted = true)
    {
        if (report is null)
            return null;

        // A changed system with an unsaved receipt is reported before any other status.
        if (report.Status is TransactionStatus.Succeeded or TransactionStatus.DryRunSucceeded)
            return persisted ? null : ReceiptNotSaved;

        // Known phrases found anywhere in the summary, per-change messages or timeline outrank the
        // status fallback, so a refusal cause beats the generic wording.
        var specific = Recognize(Collect(report));
        if (specific is not null)
            return specific;

        return report.Status switch
        {
            TransactionStatus.FailedAndRolledBack or TransactionStatus.CancelledAndRolledBack => RolledBack,
            TransactionStatus.RollbackIncomplete => NeedsHistory,
            _ => NotChanged,
        };
    }

    /// <summary>Notice for a per-change restore, or null when the original value was restored.</summary>
    public static string? ForRestore(TweakRestoreReport? report, bool persisted = true)
    {
        if (report is null)
            return null;

        // A restored value yields no notice unless its receipt failed to save.
        if (report.Status == RestoreStatus.Succeeded)
            return persisted ? null : ReceiptNotSaved;

        return Recognize(report.Message) ?? (report.Status switch
        {
            RestoreStatus.Failed => NeedsHistory,
            _ => RestoreRefused,
        });
    }

    /// <summary>
    /// Joins with single spaces, so a phrase split across two messages could still match; any null
    /// message joins as empty.
    /// </summary>
    private static string Collect(TransactionReport report) =>
        string.Join(
            ' ',
            new[] { report.Summary }
                .Concat(report.Tweaks.Select(result => result.Message))
                .Concat(report.Timeline.Select(step => step.Message)));

    /// <summary>The locked-laptop notice naming the model's own setup key.</summary>
    public static string LaptopFirmwareLock(string setupKey = "F2") =>
        $"Locked by motherboard UEFI firmware on this laptop · change this option directly in BIOS Setup ({setupKey})";

    /// <summary>
    /// Checks run in a fixed order and the first match wins. A text naming both Win32 19 and
    /// administrator reads as write-protected, and the laptop lock beats everything.
    /// </summary>
    private static string? Recognize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The model's own key, when the fact names one. Default only when it doesn't.
        var laptopLockAt = text.IndexOf("Locked by motherboard UEFI firmware on this laptop", StringComparison.Ordinal);
        if (laptopLockAt >= 0)
        {
            const string marker = "BIOS Setup (";
            // The marker search starts at the lock phrase, so an earlier "BIOS Setup (" elsewhere
            // in the joined text is ignored.
            var markerAt = text.IndexOf(marker, laptopLockAt, StringComparison.Ordinal);
            var close = markerAt < 0 ? -1 : text.IndexOf(')', markerAt);
            // The key is taken only when a closing bracket follows the marker. For "…BIOS Setup
            // (Del)" the notice names Del. A missing marker or bracket falls back to F2.
            return LaptopFirmwareLock(close > markerAt
                ? text[(markerAt + marker.Length)..close]
                : "F2");
        }

        if (text.Contains("Win32 19", StringComparison.Ordinal))
            return FirmwareWriteProtected;

        // Win32 5 counts only beside a bracket, so a bare "Win32 5" or a longer code like "Win32
        // 50" without a bracket is not matched here.
        if (text.Contains("Win32 5)", StringComparison.Ordinal) ||
            text.Contains("(Win32 5", StringComparison.Ordinal) ||
            text.Contains("Firmware write", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("NVRAM write", StringComparison.OrdinalIgnoreCase))
        {
            return FirmwareRefused;
        }

        if (text.Contains("administrator", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("elevat", StringComparison.OrdinalIgnoreCase))
        {
            return NeedsAdministrator;
        }

        if (text.Contains("protected by Windows", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("UCPD", StringComparison.Ordinal))
        {
            return ProtectedByWindows;
        }

        if (text.Contains("newer transaction", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("restored first", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("owns this", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("another control", StringComparison.OrdinalIgnoreCase))
        {
            return OwnedElsewhere;
        }

        // Both words must appear, so a mention of an outside change alone gives no notice.
        if (text.Contains("changed outside MOLDS", StringComparison.OrdinalIgnoreCase) &&
            text.Contains("kept", StringComparison.OrdinalIgnoreCase))
        {
            return RestoreKeptExternal;
        }

        return null;
    }
}
