/*
 * Defines immutable records that carry ads-and-suggestions detection results per tweak, and
 * backups per tweak, gathered into one backup state.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Privacy;

internal sealed record AdsSuggestionsComponentDetection(string TweakId, Applicability Applicability, string Message, string StateFingerprint);
internal sealed record AdsSuggestionsComponentBackup(string TweakId, BackupArtifact Backup);
/// <summary>
/// Record equality compares this array by reference, not element by element.
/// </summary>
internal sealed record AdsSuggestionsBackupState(AdsSuggestionsComponentBackup[] Components);
