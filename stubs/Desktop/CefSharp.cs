// Stand-in for CefSharp (the embedded Chromium browser, CefSharp.Wpf.NETCore). No browser engine is
// present: the control renders nothing, loads no page and runs no script.
using System.Windows.Controls;

namespace CefSharp
{
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }

    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        void Register(string name, object objectToBind, BindingOptions options = null);
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; }
    }

    public class DownloadItem
    {
        public string FullPath { get; set; }
        public bool IsComplete { get; set; }
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback
    {
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class CefSettings
    {
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public string LogFile { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        // With no engine to start, initializing only records that it was done.
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, Handler.BrowserProcessHandler browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }

        // No engine process ever runs, so none has exited with another code.
        public static Enums.ResultCode GetExitCode() => Enums.ResultCode.NormalExit;

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}

namespace CefSharp.Enums
{
    public enum ResultCode
    {
        NormalExit,
        NormalExitProcessNotified,
        NormalExitAutoDeElevated,
    }
}

namespace CefSharp.Handler
{
    public class BrowserProcessHandler
    {
        // Called when the program is started again while running; with no engine nothing calls it.
        protected virtual bool OnAlreadyRunningAppRelaunch(IReadOnlyDictionary<string, string> commandLine, string currentDirectory)
        {
            return false;
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        // Raised by the engine as a page logs and loads; with none, they are never raised.
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new ObjectRepository();
        public IDownloadHandler DownloadHandler { get; set; }

        public string Address { get; set; }

        // No page is ever loaded, so there is nowhere to go back or forward to.
        public bool CanGoBack => false;
        public bool CanGoForward => false;

        // No page is ever loaded, so no frame can run script.
        public bool CanExecuteJavascriptInMainFrame => false;

        public void Back()
        {
        }

        public void Forward()
        {
        }

        public void Reload(bool ignoreCache = false)
        {
        }

        public void ShowDevTools()
        {
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse { Success = false });
        }

        private class ObjectRepository : IJavascriptObjectRepository
        {
            public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

            public void Register(string name, object objectToBind, BindingOptions options = null)
            {
            }
        }
    }
}
