/*
 * Starts the desktop shell, unless a command-line worker command in the arguments takes over and
 * exits with its own code first. Otherwise it runs a runtime-protection check, applies the saved
 * theme and language, builds the shell view model and window, and shows the window. It then starts
 * a background protection watch and queues view-model initialization for when the dispatcher is
 * idle. The watch shares a cancellation source with OnExit, which cancels it on shutdown. Startup
 * exceptions and unhandled dispatcher exceptions are written to a crash log under local
 * application data.
 */
using System.IO;
using System.Text;
using Molds.Desktop.Controls;
using System.Windows;
using System.Windows.Threading;
using Molds.Desktop.Composition;
using Molds.Desktop.Services;
using Molds.Desktop.Views;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Security;

namespace Molds.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only while a watch is running and cleared in the monitor's finally block, so once the
    /// watch has ended, OnExit has nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _runtimeProtectionCancellation;
    private static bool RuntimeProtectionEnabled => true;

    private bool AllowRuntimeProtectionStartup()
    {
        // A null result lets startup continue; any finding shows a warning, shuts down with exit
        // code 1 and returns false so the caller stops before building the window.
        var finding = RuntimeProtectionEnabled
            ? MoldsRuntimeProtection.CheckStartup()
            : null;
        if (finding is null)
        {
            return true;
        }

        System.Windows.MessageBox.Show(
            DescribeProtectionFinding(finding),
            "MOLDS Runtime Protection",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        Shutdown(1);
        return false;
    }

    private void StartRuntimeProtection(ShellWindow window)
    {
        if (!RuntimeProtectionEnabled)
        {
            return;
        }

        _runtimeProtectionCancellation = new CancellationTokenSource();
        // The task is not awaited, so startup continues at once and the watch runs alongside the
        // shell.
        _ = MonitorRuntimeProtectionAsync(window, _runtimeProtectionCancellation);
    }

    private async Task MonitorRuntimeProtectionAsync(
        ShellWindow window,
        CancellationTokenSource cancellation)
    {
        try
        {
            var finding = await MoldsRuntimeProtection.WatchAsync(cancellation.Token);
            // A finding that arrives after OnExit has requested cancellation is ignored, so a
            // window that is already exiting is not asked to close again.
            if (finding is not null && !cancellation.IsCancellationRequested)
            {
                await window.CloseForRuntimeProtectionAsync(
                    DescribeProtectionFinding(finding),
                    cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs whether the watch ended with a finding, with none, or by cancellation, so the
            // source is always disposed exactly once here.
            _runtimeProtectionCancellation = null;
            cancellation.Dispose();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _runtimeProtectionCancellation?.Cancel();
        base.OnExit(e);
    }

    /// <summary>
    /// The two reason cases are matched before the release-integrity cases. Anything else,
    /// including an invalid signature, falls through to the generic message.
    /// </summary>
    private static string DescribeProtectionFinding(MoldsRuntimeProtectionFinding finding) =>
        finding switch
        {
            { Reason: MoldsRuntimeProtectionReason.DebuggerAttached } =>
                "A debugger is attached to MOLDS. Detach it before starting MOLDS again.",
            { Reason: MoldsRuntimeProtectionReason.RestrictedAnalysisTool } =>
                $"MOLDS found a restricted analysis tool in this Windows session ({finding.ToolName}). Close it before starting MOLDS again.",
            { ReleaseIntegrity: MoldsReleaseIntegrity.VerificationFailed } =>
                "MOLDS could not read the files needed to verify this signed release.",
            { ReleaseIntegrity: MoldsReleaseIntegrity.MissingSignature } =>
                "The signed release manifest or its signature is missing. Use a complete, trusted MOLDS release.",
            _ =>
                "The release signature is invalid or a protected file differs from the signed release. Use a trusted MOLDS release."
        };

    protected override void OnStartup(StartupEventArgs e)
    {
        // Handled before the exception handler and the protection check, so a worker invocation
        // exits with the worker's code without showing any window.
        if (WindowsNvidiaProfileTransactionWorker.TryRunCommand(e.Args, out var exitCode))
        {
            Shutdown(exitCode);
            return;
        }

        // The handler logs exceptions that reach the dispatcher from here on but leaves them
        // unhandled.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        base.OnStartup(e);

        try
        {
            if (!AllowRuntimeProtectionStartup())
            {
                return;
            }

            // Theme, language and translator are set up before the window is constructed, so the
            // first shown window already uses them.
            ApplySavedAppearanceAndLanguage();
            MoldsTextTranslator.Install();
            var viewModel = DesktopCompositionRoot.CreateShellViewModel();
            var window = new ShellWindow
            {
                DataContext = viewModel,
            };
            MainWindow = window;
            window.ExpectStartupInitialization();
            window.Show();
            StartRuntimeProtection(window);

            // ContextIdle lets the shown window render before InitializeAsync starts; the
            // resulting task is handed to the window to track.
            window.Dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                new Action(() => window.TrackStartupInitialization(viewModel.InitializeAsync())));
        }
        catch (Exception ex)
        {
            // Logged and then rethrown, so a broken startup still fails instead of leaving a
            // half-built shell.
            WriteStartupCrashLog(ex, nameof(OnStartup));
            throw;
        }
    }

    private void ApplySavedAppearanceAndLanguage()
    {
        try
        {
            var desktopPreferences = DesktopPreferences.Load();
            var accountProfile = new AccountProfileStore().Load();
            // Each setting prefers the account profile and falls back to desktop preferences. For
            // example, a profile with Theme set and Language null takes its theme from the profile
            // and its language from the preferences.
            var theme = accountProfile?.Theme ?? desktopPreferences.Theme;
            var language = accountProfile?.Language ?? desktopPreferences.Language;
            // The theme service must be given the application resources before Apply can change
            // them.
            MoldsThemeService.Instance.Initialize(Resources);
            MoldsThemeService.Instance.Apply(MoldsThemeCatalog.Resolve(theme));
            MoldsLocalization.Instance.Language = MoldsLocalization.Resolve(language);
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException)
        {
            // Corrupt preferences must not prevent the shell from opening.
        }
    }

    private static void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        WriteStartupCrashLog(e.Exception, "DispatcherUnhandledException");
        // Leaving Handled false means the application still crashes after the log is written.
        e.Handled = false;
    }

    private static void WriteStartupCrashLog(Exception exception, string phase)
    {
        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MOLDS",
                "Logs");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(logDirectory);
            var logPath = Path.Combine(logDirectory, "desktop-startup-crash.log");

            var builder = new StringBuilder();
            builder.AppendLine($"TimestampUtc: {DateTimeOffset.UtcNow:O}");
            builder.AppendLine($"Phase: {phase}");
            builder.AppendLine($"Exception: {exception.GetType().FullName}");
            builder.AppendLine($"Message: {exception.Message}");
            builder.AppendLine();
            builder.AppendLine(exception.ToString());
            // WriteAllText overwrites the file, so only the most recent crash is kept.
            File.WriteAllText(logPath, builder.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Logging must not mask the startup failure.
        }
    }
}
