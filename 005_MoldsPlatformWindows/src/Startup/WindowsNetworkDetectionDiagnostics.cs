namespace Molds.Platform.Windows.Startup;

/// <summary>
/// Exposes the last completed network stage totals for diagnostic and external observer projection.
/// </summary>
public static class WindowsNetworkDetectionDiagnostics
{
   private static readonly object Sync = new();
   private static string? _session;
   private static IReadOnlyDictionary<string, long> _lastStages =
      new Dictionary<string, long>(StringComparer.Ordinal);

   internal static void Publish(string session, IReadOnlyDictionary<string, long> stages)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(session);
      ArgumentNullException.ThrowIfNull(stages);
      lock (Sync)
      {
         // Totals from the same session are the starting point. A different session, or none,
         // starts from an empty set, so counts never carry across sessions.
         var merged = string.Equals(_session, session, StringComparison.Ordinal)
            ? new Dictionary<string, long>(_lastStages, StringComparer.Ordinal)
            : new Dictionary<string, long>(StringComparer.Ordinal);
         foreach (var stage in stages)
         {
            // Process counts and fallback markers accumulate within a session; other stages replace earlier totals.
            if ((stage.Key.Equals("Candidate76ExternalProcessCount", StringComparison.Ordinal)
                  || stage.Key.Equals(
                     "PowerShellSectionFallback",
                     StringComparison.Ordinal))
               && merged.TryGetValue(stage.Key, out var previous))
            {
               // For example, a process count of 2 published earlier plus 3 now is stored as 5.
               // The first value for a key in a session is stored as is.
               merged[stage.Key] = previous + stage.Value;
               continue;
            }

            merged[stage.Key] = stage.Value;
         }
         // A new dictionary replaces the stored one rather than being edited in place, so readers
         // holding a previous snapshot never see it change.
         _session = session;
         _lastStages = merged;
      }
   }

   internal static void Publish(IReadOnlyDictionary<string, long> stages)
   {
      ArgumentNullException.ThrowIfNull(stages);
      lock (Sync)
      {
         // Publishing without a session clears the session, so the next session-based publish
         // starts fresh instead of adding onto these totals.
         _session = null;
         _lastStages = new Dictionary<string, long>(stages, StringComparer.Ordinal);
      }
   }

   /// <summary>
   /// Returns the last detection stage totals captured in the current process.
   /// </summary>
   public static IReadOnlyDictionary<string, long> GetLastStages()
   {
      lock (Sync)
      {
         // The caller gets a copy, so changes it makes cannot reach the stored totals.
         return new Dictionary<string, long>(_lastStages, StringComparer.Ordinal);
      }
   }
}
