using System;
using System.Windows;

namespace MelreTor
{
    /// <summary>
    /// MainWindow
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turns a stored last-sync timestamp into text like "Jan 5, 2024 at 3:07 PM"; input that
        /// neither parse accepts is returned unchanged.
        /// </summary>
        private static string FormatCustomerLastSyncDisplay(string lastSynced)
        {
            // The invariant ISO-style parse runs first, and only on failure is the user's regional
            // format tried. A value with a UTC or offset marker is converted to local time; one
            // without a marker is shown as stored.
            if (!DateTime.TryParse(lastSynced, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var syncTime)
                && !DateTime.TryParse(lastSynced, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out syncTime))
            {
                return lastSynced;
            }

            // en-US is fixed so month names and AM/PM match the English separator regardless of
            // the machine's locale.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            return syncTime.ToString("MMM d, yyyy", culture) + " at " + syncTime.ToString("h:mm tt", culture);
        }
    }
}
