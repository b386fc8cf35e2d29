using System.Runtime.InteropServices;
using Molds.Core.Domain;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Interop;

namespace Molds.Tests.Platform;

/// <summary>
/// What each level selects, when a file recipe may be entered, and how task state and OBS locale
/// files are chosen before anything is changed.
/// </summary>
public sealed class AppsSelectionRulesTests
{
    [Fact]
    public void Levels_are_cumulative_and_duplicate_registry_values_count_once()
    {
        var brave = WindowsApplicationOptimizationCatalog.CreateAuditMatrix()
            .Where(row => row.ApplicationId == WindowsApplicationOptimizationCatalog.BraveId)
            .OrderBy(row => row.Level)
            .Select(row => row.RegistryTargetCount);

        // Counts grow 7, 11, 15 across Balanced, Aggressive and Maximum because each level
        // includes the ones below; a value declared twice counts once.
        Assert.Equal([7, 11, 15], brave);
    }

    [Theory]
    [InlineData(WindowsApplicationOptimizationCatalog.EdgeId, "Aggressive", "Registry preferences, file quarantine")]
    [InlineData(WindowsApplicationOptimizationCatalog.AdobeId, "Balanced", "file quarantine")]
    [InlineData(WindowsApplicationOptimizationCatalog.AdobeId, "Aggressive", "service configuration, scheduled tasks, file quarantine")]
    [InlineData("apps.unknown", "Balanced", "Application scope unavailable")]
    public void The_declared_scope_names_only_the_resource_kinds_touched_at_that_level(string id, string level, string expected)
    {
        // An unknown id returns the unavailable text instead of throwing.
        var scope = WindowsApplicationOptimizationCatalog.GetDeclaredScope(id, Enum.Parse<ApplicationOptimizationLevel>(level));

        Assert.Contains(expected, scope);
    }

    private static TweakExecutionContext Context(string? level)
    {
        var properties = new Dictionary<string, string>();
        // With a null level the property is left out altogether.
        if (level is not null) properties[ApplicationOptimizationContext.LevelProperty] = level;
        return new TweakExecutionContext(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            new SystemProfile
            {
                OperatingSystem = "Windows", OperatingSystemVersion = new Version(10, 0, 22631), Architecture = "X64",
                IsElevated = true, CpuName = "cpu", LogicalProcessorCount = 8, PhysicalMemoryBytes = 1UL << 34,
            },
            properties);
    }

    [Fact]
    public async Task A_file_recipe_whose_native_route_is_unqualified_is_blocked_without_composing()
    {
        var composed = 0;
        // The delegates are the native-route gate, the forward-only gate and the composer; a
        // non-null gate string blocks with that message.
        var tweak = WindowsDiscordFileRecipeFactory.CreateForTesting(
            () => "native pending",
            _ => null,
            _ => { composed++; throw new InvalidOperationException(); });

        var detection = await tweak.DetectAsync(Context("Balanced"), CancellationToken.None);
        var apply = await tweak.ApplyAsync(Context("Balanced"), detection, CancellationToken.None);

        Assert.Equal(Applicability.Blocked, detection.Applicability);
        Assert.Equal("native pending", detection.Message);
        Assert.False(apply.Success);
        Assert.True(apply.BlockedBeforeMutation);
        // The composer never ran, so the block happened before anything was composed.
        Assert.Equal(0, composed);
    }

    [Fact]
    public async Task Restoring_skips_the_forward_only_gate_and_reports_a_failed_composition_as_blocked()
    {
        var composed = 0;
        var tweak = WindowsDiscordFileRecipeFactory.CreateForTesting(
            () => null,
            _ => "forward pending",
            _ => { composed++; throw new InvalidDataException(); });

        // Detection reports the forward-only gate's message, still without composing.
        var detection = await tweak.DetectAsync(Context("Balanced"), CancellationToken.None);
        Assert.Equal("forward pending", detection.Message);
        Assert.Equal(0, composed);

        var backup = new BackupArtifact { TweakId = tweak.Metadata.Id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = "{}" };
        // Rollback skips the forward-only gate and composes; the composer's exception is reported
        // in the message, and the saved originals are left in place.
        var rollback = await tweak.RollbackAsync(Context("Balanced"), backup, CancellationToken.None);

        Assert.False(rollback.Success);
        Assert.Contains("InvalidDataException", rollback.Message);
        Assert.Contains("Saved originals remain preserved", rollback.Message);
        Assert.Equal(1, composed);
    }

    [Fact]
    public void Task_state_falls_back_to_the_compatibility_read_only_when_the_native_route_is_refused()
    {
        const string task = @"\Adobe Acrobat Update Task";
        var channels = new List<ApplicationTaskReadChannel>();
        // A COMException from the native route hands the read to the compatibility reader.
        var refused = new ApplicationTaskStateReader((_, _) => throw new COMException("refused"), _ => false);
        // The native route answers with task XML showing Enabled true; the compatibility reader
        // throws to prove it is never consulted.
        var native = new ApplicationTaskStateReader(
            (path, _) => new WindowsScheduledTaskState(path, true,
                "<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Settings><Enabled>true</Enabled></Settings></Task>"),
            _ => throw new InvalidOperationException("compatibility must not run"));
        // The native route returns state for a different task path, which is rejected rather than
        // handed to the fallback.
        var wrongTask = new ApplicationTaskStateReader(
            (_, _) => new WindowsScheduledTaskState(@"\Other", true, null), _ => false);
        // Only a refusal leads to the fallback; an InvalidDataException propagates.
        var broken = new ApplicationTaskStateReader((_, _) => throw new InvalidDataException(), _ => false);

        Assert.False(refused.ReadEnabled(task, observeChannel: channels.Add));
        Assert.True(native.ReadEnabled(task, observeChannel: channels.Add));
        // Channels record which route answered each read, in order.
        Assert.Equal([ApplicationTaskReadChannel.Compatibility, ApplicationTaskReadChannel.Native], channels);
        Assert.Throws<InvalidDataException>(() => wrongTask.ReadEnabled(task));
        Assert.Throws<InvalidDataException>(() => broken.ReadEnabled(task));
    }

    [Fact]
    public void Obs_keeps_english_and_only_the_preferred_locales_ranked_before_it()
    {
        string[] tags = ["fr-FR", "en-US", "de-DE"];
        string[] preferences = ["fr-CA", "en-US", "de-DE"];
        string[] files = ["fr-FR.ini", "EN-us.ini", "de-DE.ini"];

        // Tags come back in the order of the preferences; fr-CA is met by the fr-FR tag.
        Assert.Equal(["fr-FR", "en-US", "de-DE"], ObsAutomaticLocaleProducer.MapOrdered(tags, preferences));
        // English is always kept, along with locales ranked before it; de-DE ranks after English
        // and is dropped. File names match without regard to case, so EN-us.ini counts for en-US.
        Assert.Equal(["en-US", "fr-FR"], ObsAutomaticLocaleProducer.Required(tags, preferences, files));
        // Without a file for English the required set cannot be met, and it throws.
        Assert.Throws<InvalidDataException>(() =>
            ObsAutomaticLocaleProducer.Required(tags, preferences, ["fr-FR.ini"]));
    }
}
