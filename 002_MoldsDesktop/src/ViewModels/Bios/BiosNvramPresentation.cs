/*
 * Presentation helpers for the BIOS NVRAM screen. The static class holds fixed texts, a check that
 * the required setup variables were each read once, and a mapping from a write state string to a
 * short notice. Each row view model wraps one tweak definition and merges a live NVRAM reading
 * with an imported-script evaluation to produce its state, label and detail. The same evaluation
 * decides which export command is enabled, and both commands call back into the owning view model.
 * The owner must call Update to push new results, because the row never reads NVRAM itself.
 */
using Molds.Core.Bios.Nvram;

namespace Molds.Desktop.ViewModels.Bios;

public static class BiosNvramPresentation
{
    public const string Summary =
        "Live UEFI NVRAM settings detected for this motherboard. Changes save a full variable backup first and require a restart.";

    public const string SupportHint = "Live NVRAM reading is supported. Firmware writes remain experimental and may be refused.";

    /// <summary>
    /// The input is materialized once. Then each of the first four ids in NvramSetupVariables.All
    /// must match exactly one complete snapshot. A missing id, an id read twice, or an incomplete
    /// row makes the result false.
    /// </summary>
    public static bool HasRequiredReads(IEnumerable<NvramVariableSnapshot> observations)
    {
        var values = observations.ToArray();
        return NvramSetupVariables.All.Take(4).All(id =>
        {
            var rows = values.Where(v => v.Variable == id).ToArray();
            return rows.Length == 1 && rows[0].IsComplete;
        });
    }

    /// <summary>
    /// The "Win32 19" test runs first, so a "Firmware write not verified (Win32 19…" state reads as
    /// write-protected rather than as blocked. A null or unmatched state gives an empty string.
    /// </summary>
    public static string WriteNotice(string? currentState)
    {
        if (currentState?.Contains("Win32 19", StringComparison.Ordinal) == true)
        {
            return "Write-protected by motherboard firmware.";
        }

        if (currentState?.StartsWith("Firmware write not verified (Win32 ", StringComparison.Ordinal) == true)
        {
            return currentState.Contains("recovery review required", StringComparison.Ordinal)
                ? "The change could not be verified. Review recovery in History."
                : "This change was blocked by firmware or Windows.";
        }

        return string.Empty;
    }

}

public sealed class BiosNvramTweakRowViewModel : ObservableObject
{
    /// <summary>
    /// When _live is set, it takes precedence over _evaluation for StateKey, StateLabel and Detail.
    /// Export eligibility looks only at _evaluation.
    /// </summary>
    private NvramTweakEvaluation? _evaluation;
    private NvramLiveEvaluation? _live;

    public BiosNvramTweakRowViewModel(
        NvramTweakDefinition definition,
        BiosNvramViewModel owner,
        bool isForThisProcessor = true)
    {
        Definition = definition;
        IsForThisProcessor = isForThisProcessor;
        // Each command hands this row and a direction to the owner, and its can-execute reads the
        // matching CanExport property.
        ExportPatchCommand = new RelayCommand(
            _ => owner.ExportTweak(this, NvramPatchDirection.LowLatency),
            _ => CanExportPatch);
        ExportDefaultCommand = new RelayCommand(
            _ => owner.ExportTweak(this, NvramPatchDirection.FirmwareDefault),
            _ => CanExportDefault);
    }

    public TweakCardViewModel? MutableCard { get; internal set; }
    public bool HasMutableCard => MutableCard is not null;

    public NvramTweakDefinition Definition { get; }
    public bool IsForThisProcessor { get; }

    public string Id => Definition.Id;
    public string Name => Definition.Name;
    public string Effect => Definition.Effect;
    public string Category => Definition.Category;
    public string ScopeLabel => Definition.Scope switch
    {
        NvramTweakScope.Intel => "Intel",
        NvramTweakScope.Amd => "AMD Ryzen",
        _ => "Universal",
    };

    public string? Caution => Definition.Caution;
    public bool HasCaution => !string.IsNullOrWhiteSpace(Definition.Caution);

    public string WarningTitle => NvramWarningDefinitions.For(Definition).Title;
    public string WarningText => NvramWarningDefinitions.For(Definition).Text;
    public bool HasWarning => !string.IsNullOrWhiteSpace(WarningText);

    public string PresetLabel => !IsForThisProcessor ? "Other processor" : InSafePreset ? "Safe preset" : "Advanced";
    public bool InSafePreset => Definition.InSafePreset;

    /// <summary>
    /// The fallback order is the live state string, then the evaluation enum name, then
    /// "NotScanned" when neither is set.
    /// </summary>
    public string StateKey => _live?.State ?? _evaluation?.State.ToString() ?? "NotScanned";

    public string StateLabel => _live is not null
        ? _live.State switch
        {
            "Enabled" => "Stored: on",
            "StoredTarget" => "Stored target · read-only",
            "StoredOther" => "Stored alternative · read-only",
            "StoredMixed" => "Stored mixed · read-only",
            "SchemaReference" => "Schema reference · live state unknown",
            "Disabled" => "Stored: off",
            "Unmapped" => "Offset not matched on this board",
            _ => "Live value unavailable",
        }
        : _evaluation?.State switch
        {
            NvramTweakState.Enabled => "Imported script: on",
            NvramTweakState.Disabled => "Imported script: off",
            NvramTweakState.UnsupportedGreyedOut => "Not on this board",
            _ => "Reading live NVRAM…",
        };

    /// <summary>
    /// Branches are checked in order: other vendor, live detail, evaluation, then the import
    /// prompt. For example, an evaluation with CurrentOption "Auto" gives "Current: Auto · "
    /// followed by its detail.
    /// </summary>
    public string Detail => !IsForThisProcessor
        ? "Shown for reference: this setting belongs to another processor vendor, so MOLDS does not export it for this PC."
        : _live is not null
            ? _live.Detail
            : _evaluation is not null
                ? _evaluation.CurrentOption is null
                    ? _evaluation.Detail
                    : $"Current: {_evaluation.CurrentOption} · {_evaluation.Detail}"
                : "Import your exported firmware settings (nvram_current.txt) to read the current value.";

    /// <summary>
    /// A patch is offered only when the setting is read as Disabled, and a default only when it is
    /// Enabled. A row for another processor, or one with no evaluation yet, offers neither.
    /// </summary>
    public bool CanExportPatch => IsForThisProcessor && _evaluation?.State == NvramTweakState.Disabled;
    public bool CanExportDefault => IsForThisProcessor && _evaluation?.State == NvramTweakState.Enabled;

    public System.Windows.Input.ICommand ExportPatchCommand { get; }
    public System.Windows.Input.ICommand ExportDefaultCommand { get; }

    /// <summary>
    /// Both results are replaced on every call, so passing no live value clears an earlier one and
    /// the labels fall back to the evaluation. The derived properties and the commands' can-execute
    /// are then re-raised for the bindings.
    /// </summary>
    internal void Update(NvramTweakEvaluation evaluation, NvramLiveEvaluation? live = null)
    {
        _live = live;
        _evaluation = evaluation;
        OnPropertyChanged(nameof(StateKey));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(CanExportPatch));
        OnPropertyChanged(nameof(CanExportDefault));
        (ExportPatchCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ExportDefaultCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
