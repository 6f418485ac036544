using CefSharp;
using CefSharp.Wpf;
using Sentry;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace MelreTor;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class App : Application
{
    public App()
    {
        this.DispatcherUnhandledException += App_DispatcherUnhandledException; // capture un-handled C# exceptions and log them to Sentry
        // Sentry initializations should be done ASAP in the application
        SentrySdk.Init(o =>
        {
            o.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0"; // DSN from Sentry.io Project settings
            // When debug is enabled, the Sentry client will emit detailed debugging information to the console.
            // This might be helpful, or might interfere with the normal operation of your application.
            o.Debug = true;
            // IMPORTANT: Your app will not call Dispose, so we enable Global Mode for faster event delivery.
            o.IsGlobalModeEnabled = true;
        });
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // If CEF fails to start, or this process exits because an instance is already running, the
        // app shuts down before any window or browser is created.
        if (!CefBootstrap.TryInitialize())
        {
            Shutdown();
            return;
        }
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // CEF is shut down only after it has initialized, and this runs before the base exit
        // logic.
        CefBootstrap.Shutdown();
        base.OnExit(e);
    }

    // log WPF exceptions thrown on the UI thread with Sentry
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        SentrySdk.CaptureException(e.Exception);
        // The exception is left unhandled, so it is reported and the app still terminates.
        e.Handled = false; // default: "allow app to crash"
    }
}

// Startup failure is surfaced to the user.
internal static class CefBootstrap
{
    /// <summary>
    /// The handler is kept in a static field so it stays alive for as long as CEF may call it.
    /// </summary>
    private static CefAppBrowserProcessHandler? _browserProcessHandler;

    public static bool TryInitialize()
    {
        var cefRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Smart Service CLOUD",
            "CEF");

        Directory.CreateDirectory(cefRoot);

        var settings = new CefSettings
        {
            RootCachePath = cefRoot,
            CachePath = Path.Combine(cefRoot, "Cache"),
            LogFile = Path.Combine(cefRoot, "cef.log")
        };

        // Without this switch CEF may relaunch itself de-elevated when started as administrator,
        // and this process would exit with NormalExitAutoDeElevated.
        settings.CefCommandLineArgs.Add("do-not-de-elevate", "1");

        _browserProcessHandler = new CefAppBrowserProcessHandler();

        try
        {
            if (Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: _browserProcessHandler))
                return true;
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            ShowInitFailure(ex.Message, settings.LogFile);
            return false;
        }

        // A false return from Initialize with one of these exit codes is an expected early exit,
        // either a second instance or a de-elevated relaunch, so no error is reported or shown.
        var exitCode = Cef.GetExitCode();
        if (exitCode is CefSharp.Enums.ResultCode.NormalExitProcessNotified or CefSharp.Enums.ResultCode.NormalExitAutoDeElevated)
            return false;

        SentrySdk.CaptureMessage($"Cef.Initialize failed with exit code {exitCode} ({(int)exitCode})", SentryLevel.Error);
        ShowInitFailure($"Browser startup failed ({exitCode}).", settings.LogFile);
        return false;
    }

    public static void Shutdown()
    {
        if (Cef.IsInitialized == true)
        {
            Cef.Shutdown();
        }
    }

    private static void ShowInitFailure(string detail, string logFile)
    {
        MessageBox.Show(
            $"Unable to start the embedded browser.\n\n{detail}\n\nSee {logFile} for details.",
            "Smart Service CLOUD",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}

// Handles the case where the app is launched again while already running.
internal sealed class CefAppBrowserProcessHandler : CefSharp.Handler.BrowserProcessHandler
{
    protected override bool OnAlreadyRunningAppRelaunch(
        IReadOnlyDictionary<string, string> commandLine, string currentDirectory)
    {
        var app = Application.Current;
        // CEF calls this on its own thread, so the window work is marshalled to the WPF
        // dispatcher.
        app?.Dispatcher.BeginInvoke(() =>
        {
            if (app.MainWindow is not { } window)
                return;

            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Activate();
            // Switching Topmost on and then off brings the window in front of other apps without
            // leaving it pinned there.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        });

        // Returning true tells CEF the relaunch was handled here.
        return true;
    }
}
