/*
 * Checks saved backups and turns them into text for a restore confirmation screen. There are two
 * kinds. For the window-arrangement tweak, ValidateWindowArrangementOriginalPresentation checks
 * identity and metadata. It then passes the payload to ReadWindowArrangementOriginalValue and the
 * user/session context to ValidateWindowArrangementContextPresentation.
 * FormatWindowArrangementOriginal uses the same reader to produce display text. For Windows
 * default reset receipts, IsTransportResetReceipt picks them out, ReadTransportResetSummary checks
 * the receipt against its declaration, and CreateTransportResetConfirmation builds the contract
 * shown to the user. Failed checks in these paths raise InvalidDataException.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Network;
using Molds.Core.Power;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    private static readonly string[] MousePreferenceNames =
        ["MouseSpeed", "MouseThreshold1", "MouseThreshold2"];

    private sealed record SavedRegistryPreference(
        bool KeyExisted,
        bool Existed,
        int? Kind,
        int? DwordValue);

    private sealed record SavedRegistryStringPreference(
        bool KeyExisted,
        bool Existed,
        int? Kind,
        string? StringValue);

    private sealed record EdgePolicyPresentationTarget(
        string Key,
        string Name,
        int Desired);

    private static void ValidateWindowArrangementOriginalPresentation(BackupArtifact backup)
    {
        // Keys are counted case-insensitively before the exact TryGetValue lookup. This rejects
        // metadata that holds both "scope" and a variant such as "Scope", so exactly one entry is
        // read. The same applies to "spi-context".
        if (backup.TweakId != "qol.disable-drag-window-arrangement"
            || backup.SchemaVersion != 1
            || backup.Metadata is null
            || backup.Metadata.Keys.Count(static key => string.Equals(key, "scope", StringComparison.OrdinalIgnoreCase)) != 1
            || !backup.Metadata.TryGetValue("scope", out var observedScope)
            || observedScope != "CurrentUserWindowArrangement"
            || backup.Metadata.Keys.Count(static key => string.Equals(key, "spi-context", StringComparison.OrdinalIgnoreCase)) != 1
            || !backup.Metadata.TryGetValue("spi-context", out var observedContext)
            || string.IsNullOrWhiteSpace(observedContext))
        {
            throw new InvalidDataException("The saved arrangement identity, schema or user/session observation is unsupported.");
        }
        // Malformed JSON in either the payload or the context is turned into InvalidDataException,
        // so callers handle one error type.
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            ReadWindowArrangementOriginalValue(document.RootElement);
            ValidateWindowArrangementContextPresentation(observedContext);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The saved arrangement value or user/session observation is malformed.");
        }
    }

    /// <summary>
    /// Accepts only an object with exactly one property, named "Enabled", holding true or false.
    /// For example, {"Enabled":false} returns false, but {"Enabled":0} or an added second property
    /// throws. A root that is not an object becomes an empty array and fails the length check.
    /// </summary>
    private static bool ReadWindowArrangementOriginalValue(JsonElement root)
    {
        var properties = root.ValueKind == JsonValueKind.Object ? root.EnumerateObject().ToArray() : [];
        if (properties.Length != 1
            || properties[0].Name != "Enabled"
            || properties[0].Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The saved arrangement original requires exactly one Boolean value.");
        }
        return properties[0].Value.GetBoolean();
    }

    private static void ValidateWindowArrangementContextPresentation(string payload)
    {
        // Checks the shape of SID text. For example, "S-1-5-21-10-20-30-1001" splits into 8 parts;
        // "5" must be an unsigned number no larger than the authority limit, and each later part
        // must parse as uint. NumberStyles.None rejects signs, spaces and separators. An empty
        // part, as in "S-1--5", also fails.
        bool ValidSid(string text)
        {
            var sidParts = text.Split('-');
            return sidParts.Length is >= 4 and <= 18
                && sidParts[0] == "S"
                && sidParts[1] == "1"
                && ulong.TryParse(sidParts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var authority)
                && authority <= 281474976710655UL
                && sidParts.Skip(3).All(static part => uint.TryParse(
                    part,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _));
        }

        ValidateCurrentUserContextPresentation(payload);
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var transport = root.GetProperty("Transport").GetString();
        var machine = root.GetProperty("Machine").GetString();
        var windows = root.GetProperty("WindowsVersion").GetString();
        var architecture = root.GetProperty("Architecture").GetString();
        var view = root.GetProperty("View").GetInt32();
        var session = root.GetProperty("SessionId").GetInt32();
        var interactive = root.GetProperty("InteractiveSid").GetString();
        var execution = root.GetProperty("ExecutionSid").GetString();
        // View must match architecture: X64 or Arm64 require 256, and X86 or Arm require 512. The
        // interactive and execution SIDs must also be equal under ordinal comparison, so a context
        // where they differ is refused.
        if (transport is not ("Native" or "Synthetic")
            || session < 0
            || view is not (256 or 512)
            || !Version.TryParse(windows, out _)
            || machine!.Any(char.IsControl)
            || architecture is not ("X64" or "Arm64" or "X86" or "Arm")
            || (architecture is "X64" or "Arm64") != (view == 256)
            || !ValidSid(interactive!)
            || !ValidSid(execution!)
            || !string.Equals(interactive, execution, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The saved arrangement user/session observation is incomplete or inconsistent.");
        }
    }

    /// <summary>
    /// Uses the same reader as validation, so formatting an invalid payload throws instead of
    /// producing text.
    /// </summary>
    private static string FormatWindowArrangementOriginal(JsonElement root)
        => ReadWindowArrangementOriginalValue(root)
            ? "Automatic drag arrangement enabled (saved value true)."
            : "Automatic drag arrangement disabled (saved value false).";

    /// <summary>
    /// All three conditions must hold. A tweak that has a transport declaration is still not
    /// treated as a receipt unless its backup is also a reset backup.
    /// </summary>
    private static bool IsTransportResetReceipt(string tweakId, BackupArtifact backup)
        => backup.Metadata is not null
        && WindowsDefaultTransportResetDefinitions.Find(tweakId) is not null
        && WindowsDefaultResetDefinitions.IsResetBackup(backup);

    private static string ReadTransportResetSummary(string tweakId, BackupArtifact backup)
    {
        var declaration = WindowsDefaultTransportResetDefinitions.Find(tweakId)
            ?? throw new InvalidDataException("The saved reset receipt references an undeclared Windows default.");
        // The backup's tweak id is compared case-insensitively, but the requested id must match
        // the declaration exactly. The summary is limited to 600 characters with no control
        // characters because it goes verbatim into the confirmation text.
        if (!string.Equals(backup.TweakId, declaration.TweakId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(tweakId, declaration.TweakId, StringComparison.Ordinal)
            || !HasSingleMetadata(backup, "operation", out var operation)
            || operation != "windows-default-reset"
            || !HasSingleMetadata(backup, "reset-transport", out var transport)
            || transport != declaration.TransportName
            || !HasSingleMetadata(backup, "reset-saved-summary", out var summary)
            || summary.Length > 600
            || summary.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The saved Windows default reset receipt has a different identity, transport or summary.");
        }
        return summary;
    }

    private static GeneralSafeActionRestoreConfirmationContract CreateTransportResetConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // Reading the summary first throws for an undeclared tweak, so the Find on the next line
        // cannot return null here.
        var savedSummary = ReadTransportResetSummary(tweakId, backup);
        var declaration = WindowsDefaultTransportResetDefinitions.Find(tweakId)!;
        // The source label shows the transaction id in N format, which is 32 hex digits with no
        // hyphens, and the capture time converted from UTC to local time.
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = "Puts back the state that was set outside MOLDS before the Windows default reset.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved before the reset: {savedSummary}.",
            ScopeLabel = $"The reset wrote the Windows default ({declaration.DefaultLabel}); only those settings are restored.",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only settings that still hold the Windows default the reset wrote; anything changed elsewhere since then is preserved.",
            ConfirmButtonLabel = "Restore saved state"
        };
        // The finished contract is checked by its own Validate before it is returned to the
        // caller.
        contract.Validate();
        return contract;
    }
}
