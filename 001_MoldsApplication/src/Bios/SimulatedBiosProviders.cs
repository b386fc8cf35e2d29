/*
 * Simulates a BIOS settings interface, a machine context and attribute mappings, so preview and
 * tests run without real firmware. The provider keeps a name-keyed attribute table under one lock.
 * Staging writes a pending value, and only SimulateReboot moves pending values into current ones,
 * which enumeration then reports. Each attribute's behavior injects a chosen fault when it is
 * staged. The context source keeps a reboot counter that changes the boot id, so callers can tell
 * that a reboot happened.
 */
using Molds.Core.Bios;

namespace Molds.Application.Bios;

/// <summary>How the simulated provider answers a staging request (tests and drills).</summary>
public enum SimulatedStageBehavior
{
    /// <summary>Mark staged and confirm.</summary>
    Accept,
    /// <summary>Reject without marking staged.</summary>
    Reject,
    /// <summary>Stage this instance, then report an uncertain outcome.</summary>
    Unknown,
    /// <summary>Report a transport failure for this request.</summary>
    Throw,
    /// <summary>Accept, but adopt a different value than requested at reboot (readback divergence).</summary>
    AcceptThenDiverge,
}

/// <summary>
/// Fault-injecting simulated provider: staged values take effect only at a
/// simulated reboot. Shared by preview and tests.
/// </summary>
public sealed class SimulatedBiosProvider : IBiosSettingsWriter
{
    /// <summary>
    /// SimulatedBiosMappings.For uses this Id, so the mappings it builds point at this provider.
    /// </summary>
    public const string Id = "simulated";
    /// <summary>
    /// Attribute names compare ordinally, so case matters. SetCurrent with an unknown name throws,
    /// because it uses the indexer.
    /// </summary>
    private readonly Dictionary<string, Attribute> _attributes = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public string ProviderId => Id;
    /// <summary>
    /// Present changes only what DiscoverAsync reports; enumeration and staging still run when it
    /// is false.
    /// </summary>
    public bool Present { get; set; } = true;
    /// <summary>
    /// Any value other than None makes EnumerateAsync return a failure result carrying this kind
    /// instead of the attribute list.
    /// </summary>
    public BiosProviderFailureKind ReadFailure { get; set; }
    /// <summary>
    /// Counts every StageAsync call, including calls that end in a thrown failure, because the
    /// count rises before the loop.
    /// </summary>
    public int StageCalls { get; private set; }

    /// <summary>
    /// Current is what a read shows, and Pending holds the staged value until a reboot. DivergeTo
    /// matters only with AcceptThenDiverge.
    /// </summary>
    private sealed class Attribute
    {
        public required string Current { get; set; }
        public string? Pending { get; set; }
        public required string[] Allowed { get; init; }
        public SimulatedStageBehavior Behavior { get; set; }
        public string? DivergeTo { get; set; }
    }

    /// <summary>
    /// Adds or replaces an attribute by name and returns this so calls can be chained. A replaced
    /// attribute loses any pending value.
    /// </summary>
    public SimulatedBiosProvider Add(
        string name,
        string current,
        string[] allowed,
        SimulatedStageBehavior behavior = SimulatedStageBehavior.Accept,
        string? divergeTo = null)
    {
        lock (_lock)
            _attributes[name] = new Attribute { Current = current, Allowed = allowed, Behavior = behavior, DivergeTo = divergeTo };
        return this;
    }

    /// <summary>Set a value the way an OEM tool might, outside Molds.</summary>
    public void SetCurrent(string name, string value)
    { lock (_lock) _attributes[name].Current = value; }

    /// <summary>Reboot: every staged value takes effect.</summary>
    public void SimulateReboot()
    {
        lock (_lock)
        {
            foreach (var attribute in _attributes.Values)
            {
                // Attributes with nothing staged keep their current value.
                if (attribute.Pending is not { } pending) continue;
                // An AcceptThenDiverge attribute with a DivergeTo value takes that value instead
                // of the staged one. For example, if Enabled is staged with DivergeTo Disabled,
                // the attribute reads back Disabled after the reboot.
                attribute.Current = attribute.Behavior == SimulatedStageBehavior.AcceptThenDiverge && attribute.DivergeTo is not null
                    ? attribute.DivergeTo : pending;
                attribute.Pending = null;
            }
        }
    }

    /// <summary>
    /// When Present is false, only Discover is reported. Verify and Restore are never offered, even
    /// when present.
    /// </summary>
    public Task<BiosProviderDiscovery> DiscoverAsync(CancellationToken cancellationToken)
        => Task.FromResult(new BiosProviderDiscovery
            {
                ProviderId = Id, DisplayName = "Simulated firmware interface",
                Version = "sim-1",
                IsPresent = Present,
                Capabilities = Present
                    ? BiosProviderCapabilities.Discover | BiosProviderCapabilities.Enumerate
                      | BiosProviderCapabilities.Read | BiosProviderCapabilities.Stage
                      | BiosProviderCapabilities.Commit | BiosProviderCapabilities.QueryPending
                    : BiosProviderCapabilities.Discover,
                WritesQualified = true,
                IsSimulated = true,
                Evidence = "SIMULATED — test and preview data only.",
            });

    public Task<BiosProviderReadResult> EnumerateAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before the read. The list is built and copied inside the
        // lock, so a reboot can never be half applied in it.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lock)
            return Task.FromResult(ReadFailure == BiosProviderFailureKind.None
                ? new BiosProviderReadResult
                {
                    ProviderId = Id,
                    ReadUtc = DateTimeOffset.UtcNow,
                    Attributes = _attributes.Select(a => new BiosProviderAttribute
                    {
                        Name = a.Key,
                        CurrentValue = a.Value.Current,
                        PendingValue = a.Value.Pending,
                        AllowedValues = a.Value.Allowed,
                        NativeRepresentation = a.Key + "=" + a.Value.Current,
                    }).ToArray(),
                }
                : new BiosProviderReadResult
                {
                    ProviderId = Id, Failure = ReadFailure, Detail = "Simulated read failure.", ReadUtc = DateTimeOffset.UtcNow,
                });
    }

    public Task<BiosStageResult> StageAsync(
        IReadOnlyList<BiosStageRequest> requests, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // The whole batch runs under the lock, so a reboot cannot interleave with it.
        lock (_lock)
        {
            StageCalls++;
            var results = new List<BiosStageAttributeResult>();
            // Requests are handled in order, and each one gets one result in that order,
            // duplicates included.
            foreach (var request in requests)
            {
                // An unknown attribute is rejected with code NotFound, and the rest of the batch
                // continues.
                if (!_attributes.TryGetValue(request.Attribute, out var attribute))
                {
                    results.Add(new BiosStageAttributeResult(
                        request.Attribute, BiosStageOutcome.Rejected, "NotFound",
                        "Simulated: no such attribute."));
                    continue;
                }
                switch (attribute.Behavior)
                {
                    // Throw aborts the whole call: requests earlier in the batch stay staged, but
                    // no result list is returned.
                    case SimulatedStageBehavior.Throw:
                        throw new IOException("Simulated interface failure.");
                    case SimulatedStageBehavior.Reject:
                        results.Add(new BiosStageAttributeResult(
                            request.Attribute, BiosStageOutcome.Rejected, "Rejected",
                            "Simulated rejection."));
                        continue;
                    // Unknown still stages the value, so a later reboot applies it even though the
                    // caller was told the outcome is uncertain.
                    case SimulatedStageBehavior.Unknown:
                        attribute.Pending = request.Value;
                        results.Add(new BiosStageAttributeResult(
                            request.Attribute, BiosStageOutcome.Unknown, null,
                            "Simulated uncertain result."));
                        continue;
                    // Accept and AcceptThenDiverge both land here; any divergence shows only at
                    // the reboot.
                    default:
                        attribute.Pending = request.Value; // committed at the simulated reboot
                        results.Add(new BiosStageAttributeResult(
                            request.Attribute, BiosStageOutcome.Accepted, "0",
                            "Simulated acceptance."));
                        break;
                }
            }
            return Task.FromResult(new BiosStageResult { Attributes = results });
        }
    }

    /// <summary>
    /// Commit changes nothing; staged values wait for SimulateReboot, and the result carries no
    /// attributes.
    /// </summary>
    public Task<BiosStageResult> CommitAsync(CancellationToken cancellationToken)
        => Task.FromResult(new BiosStageResult());
}

/// <summary>Machine context for the deterministic preview (never this PC).</summary>
public sealed class SimulatedBiosContextSource : IBiosMachineContextSource
{
    /// <summary>
    /// The boot counter starts at 1 and each SimulateReboot adds one, so ReadAsync gives
    /// sim-boot-1, then sim-boot-2.
    /// </summary>
    private int _boot = 1;
    /// <summary>
    /// Tests may replace the whole context. ReadAsync returns a copy with the counter's BootId, so
    /// any BootId set here is overwritten.
    /// </summary>
    public BiosMachineContext Context { get; set; } = new()
    {
        BoardManufacturer = "SIMULATED",
        BoardProduct = "Preview Board X1",
        BiosVendor = "SIMULATED",
        BiosVersion = "SIM-1.00",
        BiosReleaseDate = new DateTimeOffset(2026, 1, 15, 0, 0, 0, TimeSpan.Zero),
        BootMode = "UEFI",
        CpuVendor = BiosCpuVendor.Amd,
        CpuName = "Simulated processor",
        FormFactor = BiosFormFactor.Desktop,
        OnExternalPower = true,
        Source = "SIMULATED — not this PC",
        IsSimulated = true,
    };

    public void SimulateReboot() => _boot++;

    public Task<BiosMachineContext> ReadAsync(CancellationToken cancellationToken)
        => Task.FromResult(Context with { BootId = "sim-boot-" + _boot });
}

/// <summary>
/// Mappings built here point at the simulated provider, and their product scope and source are
/// marked SIMULATED. Value keys ignore case, so two pairs whose values differ only in case make
/// ToDictionary throw.
/// </summary>
public static class SimulatedBiosMappings
{
    /// <summary>A qualified simulated mapping for one preview entry.</summary>
    public static BiosAttributeMapping For(string entryId, string attribute, params (string Value, string Choice)[] values)
        => new()
        {
            ProviderId = SimulatedBiosProvider.Id,
            EntryId = entryId,
            AttributeName = attribute,
            Values = values.ToDictionary(v => v.Value, v => v.Choice, StringComparer.OrdinalIgnoreCase),
            ProductScope = ["SIMULATED"],
            SourceId = "SIMULATED",
        };
}
