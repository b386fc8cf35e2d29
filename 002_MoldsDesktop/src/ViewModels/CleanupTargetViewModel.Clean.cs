using Molds.Core.Cleanup;
using Molds.Platform.Windows.Cleanup;
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Molds.Desktop.ViewModels;

public sealed partial class CleanupTargetViewModel
{
    /// <summary>
    /// Deletes the files of the last preview once the licence allows this location. Only files
    /// that still match the preview go; the preview is dropped afterwards, so a later clean needs
    /// a new scan.
    /// </summary>
    private async Task CleanAsync()
    {
        if (IsBusy || _preview is not { FileCount: > 0 } preview)
        {
            return;
        }

        IsConfirming = false;
        if (IsTierLocked)
        {
            _owner.RequestUnlock?.Invoke(Name);
            return;
        }

        if (Definition.RequiresAdministrator && !_owner.IsElevated)
        {
            Status = "Run MOLDS as administrator to clean this location.";
            return;
        }

        IsBusy = true;
        Status = "Checking the licence…";
        try
        {
            // The licence is confirmed with the account before anything is deleted.
            if (_owner.ConfirmLicence is { } confirm && !await confirm(Definition.Id, Name))
            {
                Status = "Not cleaned: the licence for this location was not confirmed.";
                return;
            }

            Status = "Cleaning…";
            var definition = Definition;
            var result = await Task.Run(() => WindowsCleanupEngine.Execute(definition, preview, CancellationToken.None));
            _preview = null;
            _owner.RecordCleaned(result.FreedBytes);
            Status = $"{result.Deleted:N0} file(s) deleted · {CleanupDefinitions.FormatBytes(result.FreedBytes)} freed" +
                (result.Skipped > 0 ? $" · {result.Skipped:N0} item(s) in use or changed since the scan kept" : string.Empty);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException or ArgumentException)
        {
            Status = "The location could not be cleaned (" + exception.GetType().Name + ").";
        }
        finally
        {
            IsBusy = false;
            RaiseEstimate();
        }
    }
}
