/*
 * Builds benchmark workflows for the manual-scene provider, and gives each progress update a
 * production order so callers can tell which updates were durably presented and which a later
 * observed update overtook. Wrapping a sink with Track is what stamps updates before they are
 * forwarded.
 */
using System.Runtime.CompilerServices;
using Molds.Core.Gaming;

namespace Molds.Application.Gaming;

public sealed class ManualSceneGameModeBenchmarkProvider : IGameModeBenchmarkProvider
{
    private readonly GameModePresetBenchmarkPlanner _planner = new();
    public GameModeBenchmarkProviderDescriptor Descriptor => GameModeBenchmarkProviderCatalog.GetRequired("manual-scene");
    /// <summary>
    /// Passes the planner this provider's descriptor and an environment snapshot captured at the
    /// workflow's own createdAtUtc.
    /// </summary>
    public GameModePresetBenchmarkWorkflow CreateWorkflow(
        GameModeProfile profile,
        DateTimeOffset createdAtUtc,
        GameModePresetBenchmarkMeasuredOrder? measuredOrder = null) =>
        _planner.Create(profile, createdAtUtc, measuredOrder, Descriptor, GameModeBenchmarkEnvironmentSnapshot.Capture(createdAtUtc));
}

public sealed class GameModePresentedCheckpointReceipts
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by update instance without keeping instances alive, so each instance holds one
    /// receipt.
    /// </summary>
    private readonly ConditionalWeakTable<GameModeProcessSessionProgress, Receipt> _presented = new();
    /// <summary>
    /// _producedOrder is the last order handed out, and _observedOrder is the highest order
    /// presented or observed, used as a watermark.
    /// </summary>
    private long _producedOrder;
    private long _observedOrder;

    public IProgress<GameModeProcessSessionProgress> Track(IProgress<GameModeProcessSessionProgress> progress) => new OrderedProgress(this, progress ?? throw new ArgumentNullException(nameof(progress)));

    public void MarkPresented(GameModeProcessSessionProgress update)
    {
        Validate(update);
        lock (_gate)
        {
            var receipt = GetReceipt(update);
            receipt.DurablyPresented = true;
            // Presenting also raises the watermark, which makes older updates superseded.
            _observedOrder = Math.Max(_observedOrder, receipt.Order);
        }
    }

    public bool WasPresented(GameModeProcessSessionProgress update)
    {
        Validate(update);
        lock (_gate) return _presented.TryGetValue(update, out var receipt) && receipt.DurablyPresented;
    }

    public bool IsSuperseded(GameModeProcessSessionProgress update)
    {
        Validate(update);
        // Example: A is reported first and gets order 1, then B gets 2; after RecordObserved(B)
        // the watermark is 2, so A is superseded and B is not, and unknown updates give false.
        lock (_gate) return _presented.TryGetValue(update, out var receipt) && receipt.Order < _observedOrder;
    }

    public void RecordObserved(GameModeProcessSessionProgress update)
    {
        Validate(update);
        lock (_gate) _observedOrder = Math.Max(_observedOrder, GetReceipt(update).Order);
    }

    private void RecordProduced(GameModeProcessSessionProgress update)
    {
        Validate(update);
        lock (_gate) GetReceipt(update);
    }

    private Receipt GetReceipt(GameModeProcessSessionProgress update) =>
        _presented.GetValue(update, _ => new Receipt(checked(++_producedOrder)));

    private static void Validate(GameModeProcessSessionProgress update)
    {
        ArgumentNullException.ThrowIfNull(update);
        update.Validate();
    }

    private sealed class Receipt(long order)
    {
        internal long Order { get; } = order;
        internal bool DurablyPresented { get; set; }
    }

    private sealed class OrderedProgress(GameModePresentedCheckpointReceipts receipts, IProgress<GameModeProcessSessionProgress> destination) : IProgress<GameModeProcessSessionProgress>
    {
        public void Report(GameModeProcessSessionProgress value)
        {
            // Stamped before forwarding, so the destination can already query the update's order.
            receipts.RecordProduced(value);
            destination.Report(value);
        }
    }
}
