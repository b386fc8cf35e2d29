/*
 * Tallies the outcome of each restore attempt into five counters and keeps a message for every
 * stale/rebound or failed restore in one list. Callers record each outcome through the Add
 * methods, then read the counts, the failure list or the one-line FormatCounts summary.
 */
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Gpu;

namespace Molds.Platform.Windows.Recipes;

internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    private sealed class NvidiaRestoreReport
    {
        private readonly List<string> _failures = [];

        public int RestoredCount { get; private set; }
        public int AlreadyBaselineCount { get; private set; }
        public int PreservedExternalCount { get; private set; }
        public int StaleOrReboundCount { get; private set; }
        public int RestoreFailureCount { get; private set; }

        /// <summary>
        /// Only stale/rebound entries and restore failures count as unresolved. Restored,
        /// already-baseline and preserved-external entries do not. For example, 2 stale plus 1
        /// failure gives 3.
        /// </summary>
        public int UnresolvedFailureCount => StaleOrReboundCount + RestoreFailureCount;

        /// <summary>
        /// Returns the same list instance behind a read-only view, so failures added later appear
        /// through an earlier reference.
        /// </summary>
        public IReadOnlyList<string> Failures => _failures;

        public void AddRestored() => RestoredCount++;

        public void AddAlreadyBaseline() => AlreadyBaselineCount++;

        public void AddPreservedExternal() => PreservedExternalCount++;

        /// <summary>
        /// Increments the counter and stores the message together, keeping Failures.Count equal to
        /// UnresolvedFailureCount.
        /// </summary>
        public void AddStaleFailure(string failure)
        {
            StaleOrReboundCount++;
            _failures.Add(failure);
        }

        public void AddRestoreFailure(string failure)
        {
            RestoreFailureCount++;
            _failures.Add(failure);
        }

        public string FormatCounts() =>
            $"{RestoredCount} restored, {AlreadyBaselineCount} already baseline, {PreservedExternalCount} external change(s) preserved, {StaleOrReboundCount} stale/rebound, {RestoreFailureCount} restore failure(s)";
    }
}
