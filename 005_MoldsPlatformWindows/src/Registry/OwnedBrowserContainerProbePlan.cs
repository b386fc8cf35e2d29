using System.Security.Cryptography;
using System.Text;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

/// <summary>
/// One fixed own-object tree under HKLM\SOFTWARE\Policies for the browser-container probe: a
/// nonce-named anchor, its Vendor parent and Policy leaf holding one DWORD. The plan moves one
/// way: prepared, creation context bound, creation acknowledged, selection closed, cleanup
/// acknowledged; nothing reopens it.
/// </summary>
internal sealed class OwnedBrowserContainerProbePlan
{
    private const string PoliciesRoot = "SOFTWARE\\Policies\\";
    private LocalMachineRegistryPreferenceContext? _creationContext;
    private bool _created;
    private bool _closed;

    internal OwnedBrowserContainerProbePlan(Guid probeId, OwnedBrowserContainerProbeScenario scenario)
    {
        ProbeId = probeId;
        Scenario = scenario;
        AnchorPath = PoliciesRoot + "MoldsOwnedProbe-" + probeId.ToString("N");
        ParentPath = AnchorPath + "\\Vendor";
        LeafPath = ParentPath + "\\Policy";
        SetupTweakId = "molds.probe.browser-container.setup";
        TrialTweakId = "molds.probe.browser-container.trial";
    }

    internal Guid ProbeId { get; }

    internal OwnedBrowserContainerProbeScenario Scenario { get; }

    internal string AnchorPath { get; }

    internal string ParentPath { get; }

    internal string LeafPath { get; }

    internal string ValueName => "MoldsProbeValue";

    internal string SetupTweakId { get; }

    internal string TrialTweakId { get; }

    internal bool CleanupAcknowledged { get; private set; }

    /// <summary>Uppercase hex SHA-256 of the UTF-8 text.</summary>
    internal static string Hash(string material)
    {
        ArgumentNullException.ThrowIfNull(material);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    internal void RequireShape()
    {
        if (ProbeId == Guid.Empty || !Enum.IsDefined(Scenario) ||
            AnchorPath != PoliciesRoot + "MoldsOwnedProbe-" + ProbeId.ToString("N") ||
            ParentPath != AnchorPath + "\\Vendor" || LeafPath != ParentPath + "\\Policy")
        {
            throw new InvalidDataException("The own-object plan has an unexpected shape.");
        }
    }

    /// <summary>The context read before the anchor was created; bound once.</summary>
    internal void BindCreationContext(LocalMachineRegistryPreferenceContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        RequireShape();
        if (_creationContext is not null || _created || _closed)
        {
            throw new InvalidOperationException("The own-object creation context is already bound.");
        }

        context.Validate();
        _creationContext = context;
    }

    internal void AcknowledgeCreation()
    {
        if (_creationContext is null || _created || _closed)
        {
            throw new InvalidOperationException("Own-object creation can be acknowledged once, after its context is bound.");
        }

        _created = true;
    }

    /// <summary>Throws unless the anchor was created by this plan and its selection is still open.</summary>
    internal void RequireCreatedSelection()
    {
        RequireShape();
        if (!_created || _closed)
        {
            throw new InvalidOperationException("The own-object selection is not created or is already closed.");
        }
    }

    /// <summary>A context read later must equal the one bound at creation.</summary>
    internal void RequireCreationContext(LocalMachineRegistryPreferenceContext? context)
    {
        if (context is null || _creationContext is null || context != _creationContext)
        {
            throw new InvalidDataException("The own-object context differs from its creation context.");
        }
    }

    internal void CloseSelection() => _closed = true;

    internal void AcknowledgeCleanup()
    {
        if (!_created || !_closed)
        {
            throw new InvalidOperationException("Cleanup is acknowledged only for a created and closed own object.");
        }

        CleanupAcknowledged = true;
    }
}

/// <summary>One container of the own-object tree, with its names when it exists.</summary>
internal sealed record OwnedBrowserContainerProbeNode(
    string KeyPath,
    bool Exists,
    string? ReportedName,
    string? NativeName,
    IReadOnlyList<string> ValueNames,
    IReadOnlyList<string> SubKeyNames);

/// <summary>The anchor, parent and leaf containers observed together.</summary>
internal sealed record OwnedBrowserContainerProbeTree(IReadOnlyList<OwnedBrowserContainerProbeNode> Nodes);

/// <summary>The native result of creating the anchor and the lifetime that holds its handles.</summary>
internal sealed record OwnedBrowserContainerProbeAnchorCreation(
    int NativeStatus,
    uint? Disposition,
    IDisposable? Lifetime);
