/*
 * Turns one observed network-adapter advanced setting into a decision, an explanatory text and two
 * candidate flags. Assess runs its checks in a fixed order: argument validation, probe success, a
 * per-kind readability check of the raw CurrentState string, whether the adapter is active, and
 * only then a mapping from kind to decision. RSS and checksum offload parse the state a second
 * time to choose between Preserve and BenchmarkOnly. The parsers are static and keep no shared
 * state. Any failure at the readability stage yields ManualReview with both flags false, so
 * unreadable state is never treated as a disabled setting.
 */
namespace Molds.Core.Devices;

/// <summary>
/// One raw observation of a single advanced setting, as handed to Assess.
/// </summary>
public sealed record NetworkAdvancedSettingSnapshot
{
    public required NetworkAdvancedSettingKind Kind { get; init; }
    public required bool IsActiveAdapter { get; init; }
    public required bool ProbeSucceeded { get; init; }
    /// <summary>
    /// Its format depends on Kind. RSS, RSC, LSO and checksum offload expect semicolon-separated
    /// Key=Value pairs; the other kinds are checked only against a short list of placeholder
    /// tokens.
    /// </summary>
    public required string CurrentState { get; init; }
    public required string SourceName { get; init; }
}

/// <summary>
/// Result of Assess; every path in the engine sets the two candidate flags to the same value.
/// </summary>
public sealed record NetworkAdvancedSettingAssessment
{
    public required NetworkAdvancedSettingDecision Decision { get; init; }
    public required string Assessment { get; init; }
    public required bool CandidateForFutureBenchmark { get; init; }
    public required bool CandidateForFutureTransactionalTweak { get; init; }
}

public sealed class NetworkAdvancedSettingAssessmentEngine
{
    /// <summary>
    /// The order of checks decides the outcome. A failed probe wins over everything after the
    /// argument checks, and an inactive adapter with unreadable state gets ManualReview rather than
    /// Observe, because readability is checked before IsActiveAdapter.
    /// </summary>
    public NetworkAdvancedSettingAssessment Assess(NetworkAdvancedSettingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Only kinds outside this list, such as JumboPacket or TransmitBuffers, must carry a
        // non-blank state here. For listed kinds a blank state is not thrown; it falls through to
        // that kind's readability check and becomes ManualReview.
        if (
            snapshot.Kind is not NetworkAdvancedSettingKind.ReceiveSideScaling
                and not NetworkAdvancedSettingKind.ReceiveSegmentCoalescing
                and not NetworkAdvancedSettingKind.InterruptModeration
                and not NetworkAdvancedSettingKind.EnergyEfficientEthernet
                and not NetworkAdvancedSettingKind.VendorPowerSaving
                and not NetworkAdvancedSettingKind.FlowControl
                and not NetworkAdvancedSettingKind.ReceiveBuffers
                and not NetworkAdvancedSettingKind.LargeSendOffload
                and not NetworkAdvancedSettingKind.ChecksumOffload
        )
        {
            // This throw happens before the probe check, so an unlisted kind with blank state
            // throws even when ProbeSucceeded is false.
            ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.CurrentState);
        }

        // SourceName is required for every kind, and a blank value throws even for a failed probe.
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.SourceName);

        // A failed probe returns before any state string is parsed, whatever its contents.
        if (!snapshot.ProbeSucceeded)
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "Windows or the adapter driver did not expose a reliable state. Preserve the current configuration and do not infer a replacement value.",
                false,
                false
            );
        }

        // The parsed value is discarded here; AssessRss parses the same string again once the
        // adapter is known to be active.
        if (
            snapshot.Kind == NetworkAdvancedSettingKind.ReceiveSideScaling
            && !TryReadRssEnabled(snapshot.CurrentState, out _)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "The RSS observation does not contain one readable Enabled Boolean. Preserve the raw material; incomplete configuration is neither disabled state nor a future benchmark or transaction candidate.",
                false,
                false
            );
        }

        if (
            snapshot.Kind == NetworkAdvancedSettingKind.ReceiveSegmentCoalescing
            && !HasCompleteRscConfiguration(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "The RSC configuration does not contain unique, readable IPv4Enabled and IPv6Enabled Boolean settings. Preserve the raw observation; missing or malformed configuration is neither disabled state nor a benchmark or transaction candidate.",
                false,
                false
            );
        }

        if (
            snapshot.Kind == NetworkAdvancedSettingKind.InterruptModeration
            && !HasReadableInterruptModerationObservation(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "Interrupt moderation has no readable observation. Preserve the raw material; missing or unavailable state is neither disabled state nor a benchmark or transaction candidate.",
                false,
                false
            );
        }

        // Energy Efficient Ethernet uses its own named capability and value observation.
        if (
            snapshot.Kind == NetworkAdvancedSettingKind.EnergyEfficientEthernet
            && !HasReadableEnergyEfficientEthernetObservation(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "Energy Efficient Ethernet has no readable observation. Preserve the raw material; missing or unavailable state is neither disabled state nor a future benchmark or transaction candidate.",
                false,
                false
            );
        }

        // The vendor property is a distinct observation.
        if (
            snapshot.Kind == NetworkAdvancedSettingKind.VendorPowerSaving
            && !HasReadableVendorPowerSavingObservation(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "The vendor power-saving property has no readable observation. Preserve the raw material; missing or unavailable state is neither disabled configuration nor a future benchmark or transaction candidate.",
                false,
                false
            );
        }

        if (
            snapshot.Kind == NetworkAdvancedSettingKind.FlowControl
            && !HasReadableFlowControlObservation(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "Flow control has no readable observation. Preserve the raw material; missing or unavailable state is neither disabled configuration nor a future benchmark or transaction candidate.",
                false,
                false
            );
        }

        if (
            snapshot.Kind == NetworkAdvancedSettingKind.LargeSendOffload
            && !HasCompleteLsoConfiguration(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "The LSOv2 configuration does not contain unique, readable IPv4Enabled and IPv6Enabled Boolean settings. Preserve the raw observation; incomplete configuration is neither disabled state nor a future benchmark or transaction candidate.",
                false,
                false
            );
        }

        // The out value is discarded here; AssessChecksumOffload re-parses the state to decide
        // between Preserve and BenchmarkOnly.
        if (
            snapshot.Kind == NetworkAdvancedSettingKind.ChecksumOffload
            && !TryReadCompleteChecksumConfiguration(snapshot.CurrentState, out _)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "The checksum configuration does not contain all five unique protocol settings with documented Disabled, TxEnabled, RxEnabled or RxTxEnabled values. Preserve the raw observation; incomplete configuration is neither disabled state nor a future benchmark or transaction candidate.",
                false,
                false
            );
        }

        // Receive-buffer availability, driver maxima, runtime allocation and tuning benefit are
        // distinct facts; missing buffer state cannot establish a supported value, runtime
        // behavior or measured gaming benefit.
        if (
            snapshot.Kind == NetworkAdvancedSettingKind.ReceiveBuffers
            && !HasReadableReceiveBuffersObservation(snapshot.CurrentState)
        )
        {
            return Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "Receive buffers have no readable observation. Preserve the raw material; missing state cannot establish a supported buffer count, driver maximum, runtime allocation or tuning opportunity.",
                false,
                false
            );
        }

        // Reached only when the state for the snapshot's kind passed its readability check, so
        // Observe here always rests on readable state.
        if (!snapshot.IsActiveAdapter)
        {
            return Result(
                NetworkAdvancedSettingDecision.Observe,
                "The adapter is not reported as link-up. Record its state, but do not use measurements collected on another adapter to recommend changes.",
                false,
                false
            );
        }

        // ReceiveBuffers reaches the Observe arm only after its readability check; TransmitBuffers
        // and any other kind have no such check and reach their arm directly.
        return snapshot.Kind switch
        {
            NetworkAdvancedSettingKind.ReceiveSideScaling => AssessRss(
                snapshot.CurrentState
            ),
            NetworkAdvancedSettingKind.ChecksumOffload => AssessChecksumOffload(
                snapshot.CurrentState
            ),
            NetworkAdvancedSettingKind.EnergyEfficientEthernet => Result(
                NetworkAdvancedSettingDecision.ReviewForStability,
                "This adapter-specific power-saving feature can be reviewed only on the active connection. A change requires AC power on portable systems, exact rollback, and repeated latency, packet-loss, and throughput measurements.",
                true,
                true
            ),
            NetworkAdvancedSettingKind.VendorPowerSaving => Result(
                NetworkAdvancedSettingDecision.ReviewForStability,
                "A readable vendor power-saving observation on a reported link-up adapter is a future investigation opportunity only. The driver schema, runtime state, tested route, recovery and performance effect remain unverified; do not decode localized text or numeric values as a supported configuration.",
                true,
                true
            ),
            NetworkAdvancedSettingKind.InterruptModeration => Result(
                NetworkAdvancedSettingDecision.BenchmarkOnly,
                "A readable interrupt-moderation observation on a link-up adapter is a future investigation opportunity only; driver support, runtime state, the tested connection and qualified recovery are unverified. Moderation trades interrupt frequency against batching; compare CPU cost, jitter, packet loss and traffic before recommending changes.",
                true,
                true
            ),
            NetworkAdvancedSettingKind.ReceiveSegmentCoalescing => Result(
                NetworkAdvancedSettingDecision.BenchmarkOnly,
                "The IPv4/IPv6 RSC configuration is readable; this does not establish operational coalescing, measured benefit, adapter eligibility, or qualified recovery. RSC can reduce CPU work, but its latency trade-off is workload and driver dependent. Keep it outside normal profiles and consider it only for conditional investigation.",
                true,
                true
            ),
            NetworkAdvancedSettingKind.LargeSendOffload => Result(
                NetworkAdvancedSettingDecision.BenchmarkOnly,
                "The LSOv2 IPv4/IPv6 configuration is readable on a link-up adapter. This does not establish LSOv1 state, hardware capabilities, packet offload, the tested connection, measured benefit or qualified recovery. Preserve supported settings; investigate alternatives only for a specific driver and workload.",
                true,
                true
            ),
            NetworkAdvancedSettingKind.FlowControl => Result(
                NetworkAdvancedSettingDecision.BenchmarkOnly,
                "A readable flow-control observation on a reported link-up adapter is a future investigation opportunity only. The standard or vendor schema, runtime pause behavior, tested route, recovery and performance effect remain unverified. Pause direction, per-priority PFC and policy-based QoS are distinct; do not infer an encoding or benefit from display text or a numeric string.",
                true,
                true
            ),
            NetworkAdvancedSettingKind.JumboPacket => Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "Jumbo frames require compatible settings across the complete network path. Never enable them as a generic gaming tweak.",
                false,
                false
            ),
            NetworkAdvancedSettingKind.ReceiveBuffers
            or NetworkAdvancedSettingKind.TransmitBuffers => Result(
                NetworkAdvancedSettingDecision.Observe,
                "Buffer counts are driver- and workload-specific. Record the current value, but do not force maximum or minimum values without controlled saturation and latency testing.",
                false,
                false
            ),
            _ => Result(
                NetworkAdvancedSettingDecision.ManualReview,
                "The property is visible for review but has no safe universal recommendation.",
                false,
                false
            ),
        };
    }

    // An off state mapped from unavailable telemetry is not evidence of disabled hardware.
    public static bool HasReadableInterruptModerationObservation(string state)
    {
        // Blank input counts as unreadable. Every other string counts as readable unless, after
        // trimming and upper-casing, it equals one of the placeholder tokens below.
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        // Upper-casing makes the token match case-insensitive. For example, " n/a " becomes "N/A"
        // and is rejected, while "Disabled" is accepted as a readable value.
        var normalized = state.Trim().ToUpperInvariant();
        return normalized
            is not (
                "UNAVAILABLE"
                or "UNKNOWN"
                or "NOTSUPPORTED"
                or "NOT SUPPORTED"
                or "UNSUPPORTED"
                or "N/A"
            );
    }

    /// <summary>
    /// Energy Efficient Ethernet, vendor power saving, flow control and receive buffers all reuse
    /// the interrupt-moderation placeholder rule unchanged.
    /// </summary>
    public static bool HasReadableEnergyEfficientEthernetObservation(string state) =>
        HasReadableInterruptModerationObservation(state);



    public static bool HasReadableVendorPowerSavingObservation(string state) =>
        HasReadableInterruptModerationObservation(state);


    public static bool HasReadableFlowControlObservation(string state) =>
        HasReadableInterruptModerationObservation(state);


    // A receive-buffer count is only one capability/state fact; absence is not zero or disabled.
    public static bool HasReadableReceiveBuffersObservation(string state) =>
        HasReadableInterruptModerationObservation(state);


    /// <summary>
    /// Accepts exactly two pairs named IPv4Enabled and IPv6Enabled, each once, with Boolean values.
    /// For example, "IPv4Enabled=True; IPv6Enabled=false" passes, while
    /// "IPv4Enabled=True;IPv4Enabled=False" fails on the duplicate.
    /// </summary>
    public static bool HasCompleteRscConfiguration(string state)
    {
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        var parts = state.Split(';', StringSplitOptions.TrimEntries);
        // A trailing semicolon produces an empty third part and is rejected here.
        if (parts.Length != 2)
        {
            return false;
        }

        var seenIpv4 = false;
        var seenIpv6 = false;
        foreach (var part in parts)
        {
            var delimiterIndex = part.IndexOf('=');
            // An index of -1 means there is no '=', and 0 means an empty name; both fail, as do a
            // second '=' and a value that is not True or False.
            if (
                delimiterIndex <= 0
                || part.IndexOf('=', delimiterIndex + 1) >= 0
                || !bool.TryParse(part[(delimiterIndex + 1)..].Trim(), out _)
            )
            {
                return false;
            }

            var name = part[..delimiterIndex].Trim();
            // The name comparison is ordinal and case-sensitive here, unlike the LSO check, so
            // "ipv4enabled=true" fails in this method.
            if (name == "IPv4Enabled")
            {
                if (seenIpv4)
                {
                    return false;
                }
                seenIpv4 = true;
            }
            else if (name == "IPv6Enabled")
            {
                if (seenIpv6)
                {
                    return false;
                }
                seenIpv6 = true;
            }
            else
            {
                return false;
            }
        }

        // Two parts with duplicates rejected already imply both names were seen; the final check
        // keeps the rule explicit.
        return seenIpv4 && seenIpv6;
    }

    /// <summary>
    /// Assess calls this only after TryReadRssEnabled succeeded, so the success result is ignored
    /// here. True leads to Preserve with no candidate flags; false leads to BenchmarkOnly with both
    /// flags set.
    /// </summary>
    private static NetworkAdvancedSettingAssessment AssessRss(string state)
    {
        TryReadRssEnabled(state, out var enabled);
        return enabled
            ? Result(
                NetworkAdvancedSettingDecision.Preserve,
                "Receive Side Scaling is reported as enabled on the link-up adapter. Preserve supported configuration by default; this observation does not establish packet distribution, a measured route or performance benefit.",
                false,
                false
            )
            : Result(
                NetworkAdvancedSettingDecision.BenchmarkOnly,
                "Receive Side Scaling is reported as disabled on the link-up adapter. Supported enablement remains a future investigation opportunity; capabilities, recovery and results must be verified for this driver and workload.",
                true,
                true
            );
    }

    /// <summary>
    /// Unlike the RSC and LSO parsers, this accepts any number of pairs. Keys are case-insensitive,
    /// limited to Enabled, NumberOfReceiveQueues and MaxProcessors, and each may appear once. Only
    /// Enabled is parsed; the others only need a non-blank value. For example,
    /// "Enabled=False;MaxProcessors=8" succeeds with enabled false.
    /// </summary>
    private static bool TryReadRssEnabled(string state, out bool enabled)
    {
        enabled = false;
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (
            var part in state.Split(';', StringSplitOptions.TrimEntries)
        )
        {
            var delimiterIndex = part.IndexOf('=');
            // Comparing the first '=' with the last '=' rejects any pair that contains a second
            // '='. A missing '=' or an empty key is also rejected, which covers the empty part
            // left by a trailing semicolon.
            if (delimiterIndex <= 0 || delimiterIndex != part.LastIndexOf('='))
            {
                return false;
            }

            var key = part[..delimiterIndex].Trim();
            var value = part[(delimiterIndex + 1)..].Trim();
            // The key set uses ignore-case comparison, so "enabled" and "Enabled" in the same
            // string count as a duplicate.
            if (!seen.Add(key) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (string.Equals(key, "Enabled", StringComparison.OrdinalIgnoreCase))
            {
                if (!bool.TryParse(value, out enabled))
                {
                    return false;
                }
            }
            else if (
                !string.Equals(
                    key,
                    "NumberOfReceiveQueues",
                    StringComparison.OrdinalIgnoreCase
                )
                && !string.Equals(
                    key,
                    "MaxProcessors",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return false;
            }
        }

        // A state carrying only the queue or processor keys is rejected, because the Enabled flag
        // is what AssessRss decides on.
        return seen.Contains("Enabled");
    }

    /// <summary>
    /// Preserve is chosen if any of the five protocols reports a non-zero direction; BenchmarkOnly
    /// only when all five report Disabled or 0.
    /// </summary>
    private static NetworkAdvancedSettingAssessment AssessChecksumOffload(string state)
    {
        TryReadCompleteChecksumConfiguration(state, out var anyDirectionEnabled);
        return anyDirectionEnabled
            ? Result(
                NetworkAdvancedSettingDecision.Preserve,
                "At least one protocol reports a configured checksum-offload direction. Preserve supported settings by default; this observation does not establish hardware capabilities, packet offload or measured benefit.",
                false,
                false
            )
            : Result(
                NetworkAdvancedSettingDecision.BenchmarkOnly,
                "All five protocol settings report checksum offload disabled. This is a future investigation opportunity only; hardware support, packet behavior, the tested connection and qualified recovery are unverified. Do not force a global state; evaluate supported per-protocol settings and workload results.",
                true,
                true
            );
    }

    // Partial LSOv2 configuration is not a disabled-state observation.
    private static bool HasCompleteLsoConfiguration(string state)
    {
        // Has the same shape as the RSC check, but names are compared ignoring case through the
        // set, so "ipv4enabled=true;IPV6ENABLED=false" is accepted here.
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        var parts = state.Split(';', StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return false;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            var delimiterIndex = part.IndexOf('=');
            if (
                delimiterIndex <= 0
                || part.IndexOf('=', delimiterIndex + 1) >= 0
                || !bool.TryParse(part[(delimiterIndex + 1)..].Trim(), out _)
            )
            {
                return false;
            }

            var name = part[..delimiterIndex].Trim();
            // && binds tighter than ||, so this reads as "name is neither allowed key, or it was
            // already seen".
            if (
                !name.Equals("IPv4Enabled", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("IPv6Enabled", StringComparison.OrdinalIgnoreCase)
                || !seen.Add(name)
            )
            {
                return false;
            }
        }

        // With exactly two parts, two allowed names and no duplicates, the count is 2 whenever the
        // loop completes.
        return seen.Count == 2;
    }

    /// <summary>
    /// Requires exactly five pairs, one for each listed protocol key (matched ignoring case), each
    /// appearing once. A value must be a direction name or its digit, 0 to 3. For example, four
    /// Disabled entries plus "TcpIPv4Enabled=RxTxEnabled" succeeds with anyDirectionEnabled true.
    /// </summary>
    private static bool TryReadCompleteChecksumConfiguration(
        string state,
        out bool anyDirectionEnabled
    )
    {
        // Cleared first so that every early return leaves the out value false.
        anyDirectionEnabled = false;
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        var parts = state.Split(';', StringSplitOptions.TrimEntries);
        // The part count is checked before any key, so a string with four valid pairs, or with a
        // trailing semicolon, fails without further parsing.
        if (parts.Length != 5)
        {
            return false;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var foundDirection = false;
        foreach (var part in parts)
        {
            var delimiterIndex = part.IndexOf('=');
            if (delimiterIndex <= 0 || part.IndexOf('=', delimiterIndex + 1) >= 0)
            {
                return false;
            }

            var key = part[..delimiterIndex].Trim();
            if (
                !key.Equals("IpIPv4Enabled", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("TcpIPv4Enabled", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("TcpIPv6Enabled", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("UdpIPv4Enabled", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("UdpIPv6Enabled", StringComparison.OrdinalIgnoreCase)
            )
            {
                return false;
            }

            if (!seen.Add(key))
            {
                return false;
            }

            // Upper-casing lets "rxtxenabled" match RXTXENABLED. Names and digits map to the same
            // value, so "3" and "RxTxEnabled" are equivalent.
            var direction = part[(delimiterIndex + 1)..].Trim().ToUpperInvariant();
            var value = direction switch
            {
                "DISABLED" or "0" => 0,
                "TXENABLED" or "1" => 1,
                "RXENABLED" or "2" => 2,
                "RXTXENABLED" or "3" => 3,
                _ => -1,
            };
            if (value < 0)
            {
                return false;
            }

            // Any of Tx, Rx or RxTx sets the flag; it is never cleared within the loop.
            foundDirection |= value != 0;
        }

        // Written only after all five parts validate, so a malformed string never reports an
        // enabled direction.
        anyDirectionEnabled = foundDirection;
        // Five parts, five allowed keys and no duplicates together imply all five keys were seen.
        return seen.Count == 5;
    }

    /// <summary>
    /// Builds every assessment the engine returns, so the four fields are set in one place.
    /// </summary>
    private static NetworkAdvancedSettingAssessment Result(
        NetworkAdvancedSettingDecision decision,
        string assessment,
        bool benchmark,
        bool transactional
    ) =>
        new()
        {
            Decision = decision,
            Assessment = assessment,
            CandidateForFutureBenchmark = benchmark,
            CandidateForFutureTransactionalTweak = transactional,
        };
}
