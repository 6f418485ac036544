/*
 * Edits the user-scoped application domain and subdomain settings, and can open developer tools on
 * the owner's browser. The constructor fills the version label and the controls from
 * Properties.Settings.Default. Save validates the input, stores normalized values, retags the
 * Sentry scope, persists the settings and then closes.
 */
using System.Reflection;
using System.Windows;
using CefSharp.Wpf;
using CefSharp;
using Sentry;

namespace MelreTor;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        
        // If the entry assembly's location is unavailable, as in a single-file deployment, no
        // file is read and the version shows as unknown.
        var location = Assembly.GetEntryAssembly()?.Location;
        var versionInfo = string.IsNullOrEmpty(location) ? null : System.Diagnostics.FileVersionInfo.GetVersionInfo(location);
        var version = versionInfo?.FileVersion ?? "unknown";
        VersionLabel.Content = "Application version " + version;
        
        // Load current settings
        if (Properties.Settings.Default.ApplicationDomain.Equals("smartservice365"))
        {
            SmartService365RadioButton.IsChecked = true;
        }
        else if (Properties.Settings.Default.ApplicationDomain.Equals("serviceprobono"))
        {
            // Any other stored value, including the empty default, leaves both buttons unchecked,
            // so Save rejects the form until one is chosen.
            ServiceProBonoRadioButton.IsChecked = true;
        }
        
        subdomainNameTextBox.Text = Properties.Settings.Default.Subdomain;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Validate app type selection
        if (SmartService365RadioButton.IsChecked != true && ServiceProBonoRadioButton.IsChecked != true)
        {
            // Returning here keeps the dialog open and leaves the settings unchanged.
            MessageBox.Show("Please select either Smart Service Cloud or Service Pro Bono as your application type.");
            return;
        }

        // Validate subdomain
        if (string.IsNullOrEmpty(subdomainNameTextBox.Text.Trim()))
        {
            MessageBox.Show("Please enter a valid subdomain name.");
            return;
        }

        // The text is lowercased after trimming, so " Demo " is saved as "demo".
        string subdomain = subdomainNameTextBox.Text.Trim().ToLower();

        // Save settings
        Properties.Settings.Default.ApplicationDomain = SmartService365RadioButton.IsChecked == true 
            ? "smartservice365" 
            : "serviceprobono";
        
        Properties.Settings.Default.Subdomain = subdomain;
        
        // Update Sentry scope with new subdomain tag
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("company.subdomain", subdomain);
        });
        
        // The Sentry tag is set before Save persists the values, so a failed Save still leaves the
        // tag changed.
        Properties.Settings.Default.Save();
        
        // Close dialog
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without writing any settings.
        Close();
    }

    private void DevToolsButton_Click(object sender, RoutedEventArgs e)
    {
        // Access the main window's webBrowser through the owner
        var mainWindow = Owner as MainWindow;
        if (mainWindow != null)
        {
            // webBrowser is read by reflection as a non-public MainWindow field. If the owner is
            // not a MainWindow, or the field is missing or is not a ChromiumWebBrowser, nothing
            // happens.
            var webBrowserField = typeof(MainWindow).GetField("webBrowser",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var webBrowser = webBrowserField?.GetValue(mainWindow) as ChromiumWebBrowser;
            
            if (webBrowser != null)
            {
                webBrowser.ShowDevTools();
            }
        }
    }
}
