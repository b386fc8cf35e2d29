/*
 * Runs a read-only review of an OBS configuration through the coordinator and keeps the chosen
 * configuration, the locale option and the summary and detail text shown for the result. Changing
 * either input, or calling Reset, goes through Invalidate, which bumps a generation counter,
 * clears the review and cancels any running read. RefreshAsync captures the generation and the
 * inputs at start and discards its outcome if the generation has moved. The busy flag both
 * disables the command and makes a second refresh return at once.
 */
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Summary and detail start with prompting text; Update is the only later writer of both.
/// </summary>
public sealed class ObsConfigurationReviewViewModel : ObservableObject { private readonly ObsConfigurationReviewCoordinator _coordinator; private CancellationTokenSource? _activeReview; private int _generation; private bool _isBusy; private ObsConfigurationSelection _selection; private bool _includeLocaleRequirements; private ObsConfigurationReviewContract? _review; private string _summary = "Choose the OBS configuration to review"; private string _detail = "This read-only review does not change OBS or qualify application changes.";
public ObsConfigurationReviewViewModel(ObsConfigurationReviewCoordinator coordinator) { _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator)); RefreshCommand = new RelayCommand(_ => RefreshAsync(), _ => !IsBusy); }
public RelayCommand RefreshCommand { get; } public bool IsBusy => _isBusy; public ObsConfigurationReviewContract? Review => _review; public string Summary => _summary; public string Detail => _detail; public string ConsumerSummary => _review?.ConsumerSummary ?? "The installed consumer has not been reviewed."; public string LocaleSummary => _review?.LocaleSummary ?? "Locale requirements have not been reviewed.";
/// <summary>
/// Undefined enum values are rejected before storing; an unchanged value returns early, so no
/// invalidation or cancel happens.
/// </summary>
public ObsConfigurationSelection Selection { get => _selection; set { if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value)); if (!SetProperty(ref _selection, value)) return; Invalidate(); OnPropertyChanged(nameof(IsStandardUserConfigurationSelected)); OnPropertyChanged(nameof(IsPortableOrCustomSelected)); } }
/// <summary>
/// Radio-style mirror: setting true selects this option and setting false is ignored, so unchecking
/// one button never clears the selection.
/// </summary>
public bool IsStandardUserConfigurationSelected { get => Selection == ObsConfigurationSelection.StandardUserConfiguration; set { if (value) Selection = ObsConfigurationSelection.StandardUserConfiguration; } }
public bool IsPortableOrCustomSelected { get => Selection == ObsConfigurationSelection.PortableOrCustom; set { if (value) Selection = ObsConfigurationSelection.PortableOrCustom; } }
public bool IncludeLocaleRequirements { get => _includeLocaleRequirements; set { if (SetProperty(ref _includeLocaleRequirements, value)) Invalidate(); } }
/// <summary>
/// Writes the fields directly, bypassing the Selection check and SetProperty, so it raises every
/// notification itself and always invalidates, even when already reset.
/// </summary>
public void Reset() { _selection = ObsConfigurationSelection.Unselected; _includeLocaleRequirements = false; Invalidate(); OnPropertyChanged(nameof(Selection)); OnPropertyChanged(nameof(IncludeLocaleRequirements)); OnPropertyChanged(nameof(IsStandardUserConfigurationSelected)); OnPropertyChanged(nameof(IsPortableOrCustomSelected)); }
/// <summary>
/// If Cancel throws, the text switches to a discarded-result notice; the bumped generation still
/// ensures the old result is dropped.
/// </summary>
public void Invalidate() { _generation++; _review = null; Update("Choose the OBS configuration to review", "Refresh after choosing a configuration. This read-only result cannot enable application changes."); try { _activeReview?.Cancel(); } catch (AggregateException) { Update("OBS review invalidated", "The previous read could not be cancelled completely. Its result will be discarded."); } }
/// <summary>
/// Selection and locale flag are copied before the await, so edits during the read cannot change
/// what is requested; stale-generation returns still pass through finally, which clears busy but
/// leaves Invalidate's text in place.
/// </summary>
public async Task RefreshAsync(CancellationToken cancellationToken = default) { if (_isBusy) return; var generation = _generation; var selection = Selection; var includeLocale = IncludeLocaleRequirements; using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); _activeReview = cancellation; _isBusy = true; _review = null; OnPropertyChanged(nameof(IsBusy)); RefreshCommand.RaiseCanExecuteChanged(); Update("Reviewing OBS configuration…", "Reading the selected configuration. OBS and Windows settings are not being changed."); try { cancellation.Token.ThrowIfCancellationRequested(); var result = await _coordinator.ReviewAsync(selection, includeLocale, cancellation.Token); cancellation.Token.ThrowIfCancellationRequested(); if (generation != _generation) return; _review = result; Update(result.Summary, result.Detail); } catch (OperationCanceledException) { if (generation != _generation) return; _review = null; Update("OBS review cancelled", "No completed review is available. No settings were changed."); } catch (Exception) { if (generation != _generation) return; _review = null; Update("OBS review unavailable", "The selected configuration could not be read completely. No settings were changed."); } finally { if (ReferenceEquals(_activeReview, cancellation)) _activeReview = null; _isBusy = false; OnPropertyChanged(nameof(IsBusy)); RefreshCommand.RaiseCanExecuteChanged(); } } private void Update(string summary, string detail) { _summary = summary; _detail = detail; OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(Detail)); OnPropertyChanged(nameof(Review)); OnPropertyChanged(nameof(ConsumerSummary)); OnPropertyChanged(nameof(LocaleSummary)); }
}
