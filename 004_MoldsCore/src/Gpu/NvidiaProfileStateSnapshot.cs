/*
 * Builds immutable, validated snapshots of DRS settings, plus the records that carry ownership,
 * apply plans and recovery outcomes. Every way into a snapshot, the constructor or the init
 * setter, goes through CaptureSettings. It copies the caller's map into a fresh dictionary behind
 * a read-only wrapper, so later edits to the source map do not reach the snapshot. Fingerprint is
 * recomputed on each read from the captured map.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Molds.Core.Gpu;

/// <summary>
/// Exact DRS setting material: setting identity, value type and value.
/// </summary>
public sealed record NvidiaProfileSettingState(uint SettingId, string ValueType, string Value);

/// <summary>
/// A read-only snapshot of DRS settings, captured and validated on construction.
/// </summary>
public sealed record NvidiaProfileStateSnapshot
{
    private readonly IReadOnlyDictionary<uint, NvidiaProfileSettingState> _settings;

    public NvidiaProfileStateSnapshot(IReadOnlyDictionary<uint, NvidiaProfileSettingState> Settings)
    {
        _settings = CaptureSettings(Settings);
    }

    public IReadOnlyDictionary<uint, NvidiaProfileSettingState> Settings
    {
        get => _settings;
        init => _settings = CaptureSettings(value);
    }

    // Exposes the captured collection rather than the caller's instance.
    public void Deconstruct(out IReadOnlyDictionary<uint, NvidiaProfileSettingState> Settings) => Settings = _settings;
    public string Fingerprint => NvidiaProfileOwnershipAdjudicator.ComputeFingerprint(Settings);

    private sealed class CapturedSettings : ReadOnlyDictionary<uint, NvidiaProfileSettingState>
    {
        public CapturedSettings(Dictionary<uint, NvidiaProfileSettingState> settings)
            : base(settings)
        {
        }
    }

    internal static IReadOnlyDictionary<uint, NvidiaProfileSettingState> CaptureSettings(
        IReadOnlyDictionary<uint, NvidiaProfileSettingState> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only this method creates a CapturedSettings and its inner dictionary never escapes, so
        // an already captured map is returned as is and recapturing in ExactStateEquals or
        // ComputeFingerprint copies nothing.
        if (source is CapturedSettings)
        {
            return source;
        }

        Dictionary<uint, NvidiaProfileSettingState> captured = new();
        foreach (KeyValuePair<uint, NvidiaProfileSettingState> pair in source)
        {
            NvidiaProfileSettingState? state = pair.Value;
            // Rejects a key that disagrees with its SettingId, such as key 5 holding SettingId 6,
            // and value types containing '|', CR or LF, the separators ComputeFingerprint writes
            // around the value type; Value is Base64-encoded there, so it may contain them.
            if (state is null ||
                state.SettingId != pair.Key ||
                string.IsNullOrEmpty(state.ValueType) ||
                state.Value is null ||
                state.ValueType.AsSpan().IndexOfAny('|', '\r', '\n') >= 0)
            {
                throw new InvalidDataException("The NVIDIA snapshot setting identity or material is invalid.");
            }

            try
            {
                ExactUtf8.GetByteCount(state.ValueType);
                ExactUtf8.GetByteCount(state.Value);
            }
            catch (EncoderFallbackException)
            {
                throw new InvalidDataException("The NVIDIA snapshot text cannot be represented exactly.");
            }

            // A source whose enumeration yields one key twice is rejected instead of letting the
            // later entry win.
            if (!captured.TryAdd(pair.Key, state))
            {
                throw new InvalidDataException("The NVIDIA snapshot contains a repeated setting identity.");
            }
        }

        return new CapturedSettings(captured);
    }

    /// <summary>
    /// The throwing flag is what makes GetByteCount fail instead of substituting a replacement
    /// character.
    /// </summary>
    private static readonly UTF8Encoding ExactUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}

/// <summary>
/// Outcome of one recovery adjudication run.
/// </summary>
public sealed record NvidiaProfileRecoveryAdjudication(NvidiaProfileRecoveryDecision Decision, string Reason);

/// <summary>
/// Original is the baseline Restore returns; Applied is the full state that must still be live,
/// exactly, before restore or reapply.
/// </summary>
public sealed record NvidiaProfileOwnershipState(string ProfileId, NvidiaProfileStateSnapshot Original, NvidiaProfileStateSnapshot Applied);

public sealed record NvidiaProfileApplyPlan(NvidiaProfileStateSnapshot ExpectedFullPostState, NvidiaProfileOwnershipState Ownership);

public sealed record NvidiaProfileApplyDecision(
    NvidiaProfileApplyDecisionKind Kind,
    NvidiaProfileStateSnapshot? Original,
    NvidiaProfileStateSnapshot? ExpectedFullPostState,
    string Reason);
