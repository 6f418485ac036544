/*
 * Hosts a CefSharp browser that loads a site built from the saved subdomain and application
 * domain, and turns events from the shared ModalService and ToastService singletons into overlay
 * and toast updates on the UI thread. The constructor registers a helper object for page script,
 * subscribes to browser and service events, and installs a download handler. OnClosed removes the
 * same service subscriptions. Each time a page finishes loading, the address is checked and the
 * page is asked once for an app name that becomes Sentry scope tags. Menu handlers cover
 * navigation, the settings dialog, a settings reset, folder shortcuts, and a console window that
 * shows every browser console message gathered so far.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelreTor.Controls;
using CefSharp;
using CefSharp.Wpf;
using MelreTor.Services;

namespace MelreTor
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow
    {
        /// <summary>
        /// The helper object that page script reaches through the JavaScript binding. It also holds
        /// the window's status-bar text block and progress bar.
        /// </summary>
        private readonly MainWindowHelper _mainWindowHelper;
        /// <summary>
        /// Collects every browser console line since the window opened and is never cleared, so a
        /// console window opened later can show the full history.
        /// </summary>
        private readonly StringBuilder consoleStringBuilder;
        /// <summary>
        /// Null until the console menu opens a window, and set back to null when the same menu
        /// closes it.
        /// </summary>
        private ConsoleWindow consoleWindow;
        /// <summary>
        /// Address of the last page that finished loading. It is stored as an empty string when the
        /// browser address is null.
        /// </summary>
        private string _previousAddress;
        /// <summary>
        /// Set once a non-empty app name has been read from a page. It stops later page loads from
        /// running the script again.
        /// </summary>
        private bool _sentryUserConfiguredFromAppName;

        /// <summary>
        /// Appends the line, then pushes the whole buffer to the console window if one is open, so
        /// that window always shows the complete text rather than only the newest line.
        /// </summary>
        private void AddToConsole(string s)
        {
            consoleStringBuilder.AppendLine(s);
            consoleWindow?.SetText(consoleStringBuilder.ToString());
        }

        public MainWindow()
        {
            InitializeComponent();
            consoleStringBuilder = new StringBuilder();
            _mainWindowHelper = new MainWindowHelper
            {
                rightStatusBarTextBlock = rightStatusBarTextBlock,
                rightStatusBarProgressBar = rightStatusBarProgressBar
            };
            // Legacy binding exposes the registered object to page script under the name "pribenixApp"
            // without an explicit bind call from the page.
            webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // The registered helper is the same instance that received the status-bar controls
            // above.
            webBrowser.JavascriptObjectRepository.Register("pribenixApp", _mainWindowHelper, options: BindingOptions.DefaultBinder);
            webBrowser.ConsoleMessage += WebBrowser_ConsoleMessage;
            webBrowser.LoadingStateChanged += WebBrowser_LoadingStateChangedMessage;
            // The handler's static DownloadPath is the folder that DownloadDirectory_Click opens.
            webBrowser.DownloadHandler = new DownloadHandler();

            // The services are process-wide singletons, so these handlers stay attached until
            // OnClosed removes them.
            ModalService.Instance.OnShowModal += HandleShowModal;
            ModalService.Instance.OnUpdateModal += HandleUpdateModal;
            ModalService.Instance.OnHideModal += HandleHideModal;
            ModalService.Instance.OnShowDismissibleModal += ShowDismissibleModal;
            ModalService.Instance.OnShowActionModal += ShowActionModal;
            ModalService.Instance.OnShowTripleActionModal += ShowTripleActionModal;
            ToastService.Instance.OnShowToast += HandleShowToast;
            ToastService.Instance.OnHideToast += HandleHideToast;
        }

        private void HandleShowToast(string title, string message, ToastType type, string actionButtonText, ToastAction action)
        {
            // Dispatcher.Invoke marshals the call onto the UI thread and blocks the raising thread
            // until the toast control has been updated.
            Dispatcher.Invoke(() =>
            {
                ToastControl.ShowToast(title, message, type, actionButtonText, action);
            });
        }

        private void HandleHideToast()
        {
            Dispatcher.Invoke(() =>
            {
                ToastControl.HideToast();
            });
        }

        /// <summary>
        /// Callbacks for the buttons that are currently visible. They stay set until
        /// CloseModalAndClearActions clears them, so a click always runs the action that matches
        /// the modal showing at that moment.
        /// </summary>
        private ModalAction _currentPositiveAction;
        private ModalAction _currentNegativeAction;
        private ModalAction _currentTriplePrimaryAction;
        private ModalAction _currentTripleNeutralAction;
        private ModalAction _currentTripleNegativeAction;

        /// <summary>
        /// Shows text in the overlay without changing which button panel is visible.
        /// </summary>
        private void HandleShowModal(string mainMessage, string subMessage)
        {
            Dispatcher.Invoke(() =>
            {
                ModalMainMessage.Text = mainMessage;
                ModalSubMessage.Text = subMessage;
                ModalOverlay.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Changes only the text, so the overlay's visibility and button panels stay as they are.
        /// </summary>
        private void HandleUpdateModal(string mainMessage, string subMessage)
        {
            Dispatcher.Invoke(() =>
            {
                ModalMainMessage.Text = mainMessage;
                ModalSubMessage.Text = subMessage;
            });
        }

        /// <summary>
        /// Hides the overlay and every button panel, and clears the two-button callbacks.
        /// </summary>
        private void HandleHideModal()
        {
            Dispatcher.Invoke(() =>
            {
                ModalOverlay.Visibility = Visibility.Collapsed;
                ModalDismissButton.Visibility = Visibility.Collapsed;
                ModalActionButtons.Visibility = Visibility.Collapsed;
                ModalTripleActionButtons.Visibility = Visibility.Collapsed;
                _currentPositiveAction = null;
                _currentNegativeAction = null;
            });
        }

        /// <summary>
        /// Shows only the dismiss button. The other two panels are collapsed so that no earlier
        /// modal's buttons stay visible.
        /// </summary>
        private void ShowDismissibleModal(string mainMessage, string subMessage, string buttonText)
        {
            Dispatcher.Invoke(() =>
            {
                ModalMainMessage.Text = mainMessage;
                ModalSubMessage.Text = subMessage;
                ModalDismissButton.Content = buttonText;
                ModalDismissButton.Visibility = Visibility.Visible;
                ModalActionButtons.Visibility = Visibility.Collapsed;
                ModalTripleActionButtons.Visibility = Visibility.Collapsed;
                ModalOverlay.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Stores the callbacks before making the overlay visible, so the buttons never appear
        /// while still linked to an older modal's actions.
        /// </summary>
        private void ShowActionModal(string mainMessage, string subMessage, string positiveButtonText, string negativeButtonText, ModalAction positiveAction, ModalAction negativeAction)
        {
            Dispatcher.Invoke(() =>
            {
                ModalMainMessage.Text = mainMessage;
                ModalSubMessage.Text = subMessage;
                ModalPositiveButton.Content = positiveButtonText;
                ModalNegativeButton.Content = negativeButtonText;
                _currentPositiveAction = positiveAction;
                _currentNegativeAction = negativeAction;
                ModalTripleActionButtons.Visibility = Visibility.Collapsed;
                ModalActionButtons.Visibility = Visibility.Visible;
                ModalDismissButton.Visibility = Visibility.Collapsed;
                ModalOverlay.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// The neutral button can be shown disabled through enableNeutralButton. Primary and
        /// negative are always left in whatever enabled state they already had.
        /// </summary>
        private void ShowTripleActionModal(string mainMessage, string subMessage, string primaryButtonText, string neutralButtonText, string negativeButtonText, ModalAction primaryAction, ModalAction neutralAction, ModalAction negativeAction, bool enableNeutralButton)
        {
            Dispatcher.Invoke(() =>
            {
                ModalMainMessage.Text = mainMessage;
                ModalSubMessage.Text = subMessage;
                ModalTriplePrimaryButton.Content = primaryButtonText;
                ModalTripleNeutralButton.Content = neutralButtonText;
                ModalTripleNegativeButton.Content = negativeButtonText;
                ModalTripleNeutralButton.IsEnabled = enableNeutralButton;
                _currentTriplePrimaryAction = primaryAction;
                _currentTripleNeutralAction = neutralAction;
                _currentTripleNegativeAction = negativeAction;
                ModalActionButtons.Visibility = Visibility.Collapsed;
                ModalDismissButton.Visibility = Visibility.Collapsed;
                ModalTripleActionButtons.Visibility = Visibility.Visible;
                ModalOverlay.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Runs on the UI thread from button clicks. It drops all five callbacks, hides every
        /// panel, and then tells ModalService to reset its own state.
        /// </summary>
        private void CloseModalAndClearActions()
        {
            _currentPositiveAction = null;
            _currentNegativeAction = null;
            _currentTriplePrimaryAction = null;
            _currentTripleNeutralAction = null;
            _currentTripleNegativeAction = null;
            ModalOverlay.Visibility = Visibility.Collapsed;
            ModalActionButtons.Visibility = Visibility.Collapsed;
            ModalTripleActionButtons.Visibility = Visibility.Collapsed;
            ModalDismissButton.Visibility = Visibility.Collapsed;

            ModalService.Instance.ResetModalState();
        }

        /// <summary>
        /// Dismissing goes through the service, which raises OnHideModal and so reaches
        /// HandleHideModal.
        /// </summary>
        private void ModalDismissButton_Click(object sender, RoutedEventArgs e)
        {
            ModalService.Instance.HideModal();
        }

        private void ModalPositiveButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback is copied first because CloseModalAndClearActions nulls the field.
            // Closing before invoking means an action that opens a new modal is not hidden
            // straight afterwards.
            var actionToExecute = _currentPositiveAction;
            CloseModalAndClearActions();
            // A failing action is logged and reported with an error toast, so the exception never
            // leaves the click handler.
            try
            {
                actionToExecute?.Invoke();
            }
            catch (Exception ex)
            {
                MelreTor.Core.Services.LogService.Log($"Error executing positive modal action: {ex.Message}", false);
                ToastService.Instance.ShowToast("Error", "An error occurred while executing the action.", ToastType.Error);
            }
        }

        private void ModalNegativeButton_Click(object sender, RoutedEventArgs e)
        {
            // Same copy, close, then invoke order as the positive button.
            var actionToExecute = _currentNegativeAction;
            CloseModalAndClearActions();
            try
            {
                actionToExecute?.Invoke();
            }
            catch (Exception ex)
            {
                MelreTor.Core.Services.LogService.Log($"Error executing negative modal action: {ex.Message}", false);
                ToastService.Instance.ShowToast("Error", "An error occurred while executing the action.", ToastType.Error);
            }
        }

        /// <summary>
        /// The field value is read here and passed in, so ExecuteTripleModalAction can clear the
        /// fields without losing it.
        /// </summary>
        private void ModalTriplePrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteTripleModalAction(_currentTriplePrimaryAction);
        }

        private void ModalTripleNeutralButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteTripleModalAction(_currentTripleNeutralAction);
        }

        private void ModalTripleNegativeButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteTripleModalAction(_currentTripleNegativeAction);
        }

        /// <summary>
        /// Closes first and then runs the action that was passed in, with the same logging and
        /// toast on failure as the two-button handlers.
        /// </summary>
        private void ExecuteTripleModalAction(ModalAction actionToExecute)
        {
            CloseModalAndClearActions();
            try
            {
                actionToExecute?.Invoke();
            }
            catch (Exception ex)
            {
                MelreTor.Core.Services.LogService.Log($"Error executing triple modal action: {ex.Message}", false);
                ToastService.Instance.ShowToast("Error", "An error occurred while executing the action.", ToastType.Error);
            }
        }

        /// <summary>
        /// Removes every subscription made in the constructor, so the singletons hold no reference
        /// to a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ModalService.Instance.OnShowModal -= HandleShowModal;
            ModalService.Instance.OnUpdateModal -= HandleUpdateModal;
            ModalService.Instance.OnHideModal -= HandleHideModal;
            ModalService.Instance.OnShowDismissibleModal -= ShowDismissibleModal;
            ModalService.Instance.OnShowActionModal -= ShowActionModal;
            ModalService.Instance.OnShowTripleActionModal -= ShowTripleActionModal;
            ToastService.Instance.OnShowToast -= HandleShowToast;
            ToastService.Instance.OnHideToast -= HandleHideToast;

            base.OnClosed(e);
        }

        /// <summary>
        /// With no root URL, the title is set and the settings dialog opens. The dialog is modal
        /// and then loads the home page itself. Otherwise navigation starts before the title is
        /// set.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(GetRootUrl()))
            {
                ConfigureUI();
                ShowSettingsDialog();
            }
            else
            {
                GoToHomePage();
                ConfigureUI();
            }
        }

        /// <summary>
        /// Picks the window title from the saved application domain using an exact, case-sensitive
        /// match. Any other value, including null, gets the combined title.
        /// </summary>
        private void ConfigureUI()
        {
            if (string.Equals(Properties.Settings.Default.ApplicationDomain, "smartservice365"))
            {
                Title = "Smart Service CLOUD";
            }
            else if (string.Equals(Properties.Settings.Default.ApplicationDomain, "serviceprobono"))
            {
                Title = "Service Pro Bono";
            }
            else
            {
                Title = "Smart Service CLOUD / Service Pro Bono";
            }
        }

        /// <summary>
        /// Registered in the constructor and receives every page console message.
        /// </summary>
        private void WebBrowser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // CefSharp raises ConsoleMessage off the UI thread; the builder is only touched on the
            // dispatcher, where the console menu also reads it.
            Dispatcher.Invoke(() => AddToConsole(e.Message));
        }

        /// <summary>
        /// Uses the application dispatcher because CefSharp raises this event off the UI thread.
        /// </summary>
        private void WebBrowser_LoadingStateChangedMessage(object sender, LoadingStateChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                rightStatusBarTextBlock.Text = e.IsLoading ? "Loading..." : "Ready";
                if (!e.IsLoading)
                {
                    // ValidateData runs before _previousAddress is updated, so during that call
                    // the field still holds the address of the page loaded before.
                    var newAddress = webBrowser.Address;
                    ValidateData(newAddress);
                    TryConfigureSentryUserFromAppNameAsync();
                    _previousAddress = newAddress ?? "";
                }
            });
        }

        /// <summary>
        /// Runs on every finished load until an app name is found. Script errors, a failed
        /// evaluation, a null result, an empty name or the text "null" all return without setting
        /// the flag, so the next load tries again.
        /// </summary>
        private async void TryConfigureSentryUserFromAppNameAsync()
        {
            if (_sentryUserConfiguredFromAppName)
            {
                return;
            }

            // Returns early when no main frame can run script yet. A later load will retry.
            if (!webBrowser.CanExecuteJavascriptInMainFrame)
            {
                return;
            }

            JavascriptResponse response;
            try
            {
                // The script itself returns an empty string when __settings or its appName is
                // missing or throws, which the blank check below then rejects.
                response = await webBrowser.EvaluateScriptAsync(
                    "(function(){try{return __settings&&__settings.appName?String(__settings.appName):'';}catch(e){return '';}})();");
            }
            catch
            {
                return;
            }

            if (!response.Success || response.Result == null)
            {
                return;
            }

            var appName = response.Result.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(appName)
                || appName.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The flag is set before tagging, so one successful read is applied once only.
            _sentryUserConfiguredFromAppName = true;
            ConfigureSentryUserFromAppName(appName);
        }

        /// <summary>
        /// Adds tags to the global Sentry scope. The subdomain tag is skipped only when the setting
        /// is null, so an empty or whitespace subdomain is still tagged, as an empty string after
        /// trimming.
        /// </summary>
        private static void ConfigureSentryUserFromAppName(string appName)
        {
            var subdomain = Properties.Settings.Default.Subdomain?.Trim();

            Sentry.SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("company.name", appName);
                if (subdomain != null)
                {
                    scope.SetTag("company.subdomain", subdomain);
                }
            });
        }

        /// <summary>
        /// Returns null until both settings are non-empty. Callers treat null as "not configured".
        /// One subdomain, matched without regard to case, maps to a fixed URL.
        /// </summary>
        private static string GetRootUrl()
        {
            var appDomain = Properties.Settings.Default.ApplicationDomain;
            var subdomain = Properties.Settings.Default.Subdomain;

            if (string.IsNullOrEmpty(appDomain) || string.IsNullOrEmpty(subdomain))
            {
                return null;
            }

            if (string.Equals(subdomain, "telvilio-staging", StringComparison.OrdinalIgnoreCase))
            {
                return "https://telvilio-staging.example/";
            }

            return $"https://{subdomain}.{appDomain}.com/";
        }

        private void BackMenu_Click(object sender, RoutedEventArgs e)
        {
            if (webBrowser.CanGoBack)
            {
                webBrowser.Back();
            }
        }

        private void ForwardMenu_Click(object sender, RoutedEventArgs e)
        {
            if (webBrowser.CanGoForward)
            {
                webBrowser.Forward();
            }
        }

        private void RefreshMenu_Click(object sender, RoutedEventArgs e)
        {
            webBrowser.Reload();
        }

        /// <summary>
        /// Setting Address makes CefSharp start loading. The result arrives later through
        /// LoadingStateChanged.
        /// </summary>
        private void GoToPage(string urlString)
        {
            webBrowser.Address = urlString;
        }

        /// <summary>
        /// Does nothing when the settings are incomplete, so the browser keeps its current page.
        /// </summary>
        private void GoToHomePage()
        {
            var rootUrl = GetRootUrl();

            if (rootUrl == null)
            {
                return;
            }

            GoToPage(rootUrl);
        }

        /// <summary>
        /// Closes the console window as well, so it does not stay open after the main window.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            consoleWindow?.Close();
        }

        private void ExitMenu_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks that the folder exists before starting Explorer. A missing folder or an exception
        /// from starting the process is shown as a dismissible modal.
        /// </summary>
        private void LogDirectory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = Core.Services.LogService.LogDirectory;
                if (Directory.Exists(path) == false)
                {
                    ModalService.Instance.ShowDismissibleModal("Error", "Okay", "Failed to locate logs directory.");
                    return;
                }
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            catch (Exception ex)
            {
                ModalService.Instance.ShowDismissibleModal("Error", "Okay", ex.Message);
            }
        }
        /// <summary>
        /// Same pattern as the log folder, using the download handler's static path.
        /// </summary>
        private void DownloadDirectory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = DownloadHandler.DownloadPath;
                if (Directory.Exists(path) == false)
                {
                    ModalService.Instance.ShowDismissibleModal("Error", "Okay", "Failed to locate downloads directory.");
                    return;
                }
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            catch (Exception ex)
            {
                ModalService.Instance.ShowDismissibleModal("Error", "Okay", ex.Message);
            }
        }

        /// <summary>
        /// Sends the text box contents to the page's ReceiveDataFromDotNet function. The exact text
        /// "DateTime.Now" is replaced by the current time, formatted for the current culture.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            string contentToSend = txtContentToSend.Text;
            if (contentToSend.Equals("DateTime.Now"))
            {
                contentToSend = DateTime.Now.ToString();
            }
            if (webBrowser.CanExecuteJavascriptInMainFrame)
            {
                // JSON serialization turns the text into a quoted JavaScript string literal. For
                // example, ab"c becomes "ab\"c", so quotes in the input cannot end the argument
                // early.
                var response = await webBrowser.EvaluateScriptAsync("ReceiveDataFromDotNet(" + System.Text.Json.JsonSerializer.Serialize(contentToSend) + ");");

                if (!response.Success)
                {
                    MessageBox.Show("Error occurred communicating with browser.", "Error");
                }
                else if (response.Result != null)
                {
                    // A non-null return value from the page is shown in the status bar. A null
                    // result leaves the status bar unchanged.
                    rightStatusBarTextBlock.Text = response.Result.ToString();
                }
            }
        }

        private void HomePageMenu_Click(object sender, RoutedEventArgs e)
        {
            GoToHomePage();
        }

        private void ViewChromeDeveloperToolsMenu_Click(object sender, RoutedEventArgs e)
        {
            webBrowser.ShowDevTools();
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            GoToHomePage();
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes. Navigation and the title are then refreshed
        /// from whatever the dialog saved.
        /// </summary>
        private void ShowSettingsDialog()
        {
            var settingsDialog = new SettingsWindow { Owner = this };
            settingsDialog.ShowDialog();
            GoToHomePage();
            ConfigureUI();
        }

        private void SettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsDialog();
        }

        /// <summary>
        /// Clears both settings and saves them, so on the next launch GetRootUrl returns null and
        /// Window_Loaded opens the settings dialog.
        /// </summary>
        private void ResetApplicationMenu_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ApplicationDomain = null;
            Properties.Settings.Default.Subdomain = null;
            Properties.Settings.Default.Save();
            Close();
        }

        private void ToggleUrlBarMenu_Click(object sender, RoutedEventArgs e)
        {
            if (UrlGridRow.Visibility == Visibility.Collapsed)
            {
                UrlGridRow.Visibility = Visibility.Visible;
            }
            else
            {
                UrlGridRow.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A console window the user has closed reports IsVisible as false, so a new one is created
        /// and filled with the full buffer. Otherwise this menu closes the window and drops the
        /// reference.
        /// </summary>
        private void ToggleConsoleMenu_Click(object sender, RoutedEventArgs e)
        {
            if (consoleWindow == null || consoleWindow.IsVisible == false)
            {
                consoleWindow = new ConsoleWindow();
                consoleWindow.Show();
                consoleWindow.SetText(consoleStringBuilder.ToString());
            }
            else
            {
                consoleWindow.Close();
                consoleWindow = null;
            }
        }

        private void ForceReloadMenu_Click(object sender, RoutedEventArgs e)
        {
            // Passing true reloads while ignoring the cache.
            webBrowser.Reload(true);
        }
    }
}
