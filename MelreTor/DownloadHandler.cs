/*
 * Handles CefSharp downloads for the embedded browser, saving each file without a dialog into a
 * fixed folder under the roaming application data directory. Before a download starts, a
 * background task runs a page script that builds a record-based name such as "Invoice - 1042" from
 * the current page's data. If there is no such name it falls back to the suggested name, then
 * strips invalid characters and checks that the path stays in the folder before continuing.
 * Progress is relayed through an event, and on completion a toast offers to open the file, with
 * PDFs opened at once.
 */
using CefSharp;
using System.IO;
using MelreTor.Core.Services;
using MelreTor.Services;

namespace MelreTor
{
    public class DownloadHandler : IDownloadHandler
    {
        /// <summary>
        /// Raised on every progress update, before completion handling, so listeners also see the
        /// final state.
        /// </summary>
        public event EventHandler<DownloadItem>? OnDownloadUpdatedFired;

        /// <summary>
        /// Recomputed on each read; the folder is only created by OnBeforeDownload, so it may not
        /// exist before the first download.
        /// </summary>
        public static string DownloadPath
        {
            get
            {
                return Path.Combine(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Smart Service CLOUD"),
                        "Downloads");
            }
        }

        public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
        {
            return true;
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            OnDownloadUpdatedFired?.Invoke(this, downloadItem);

            // The extension comes from the final path chosen in OnBeforeDownload, which keeps the
            // suggested file's extension.
            string extension = Path.GetExtension(downloadItem.FullPath);

            if (downloadItem.IsComplete)
            {
                ToastService.Instance.ShowToastWithAction("Download Complete", $"{Path.GetFileName(downloadItem.FullPath)} has been downloaded", ToastType.Success, "Open", () =>
                {
                    FileService.Openfile(downloadItem.FullPath);
                });
                // Any extension ending in pdf, in any case (such as ".PDF"), is opened
                // automatically as well as being offered through the toast.
                if (extension.ToLower().EndsWith("pdf"))
                {
                    FileService.Openfile(downloadItem.FullPath);
                }
            }
        }

        /// <summary>
        /// Returns true at once and continues the download later from a pool thread once the name
        /// is known; if the task throws, Continue is not called and an error toast is shown
        /// instead.
        /// </summary>
        bool IDownloadHandler.OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            // Ensure directory exists once
            Directory.CreateDirectory(DownloadPath);

            // Run async-safe task
            Task.Run(async () =>
            {
                try
                {
                    // Determine Filename Context
                    string? contextData = await GetDownloadFileName(browser);

                    // Determine Extension
                    string extension = Path.GetExtension(downloadItem.SuggestedFileName);
                    string fileName;

                    if (string.IsNullOrEmpty(contextData))
                    {
                        fileName = downloadItem.SuggestedFileName;
                    }
                    else
                    {
                        // The page name has no extension, so the suggested one is appended: "Quote
                        // - 77" plus ".pdf" gives "Quote - 77.pdf".
                        fileName = contextData + extension;
                    }

                    // Each invalid file name character, including separators, becomes an
                    // underscore: "A/B:C.pdf" becomes "A_B_C.pdf".
                    fileName = ToFileName(fileName);

                    // The parent of the resolved path must equal the download folder, ignoring
                    // case, with trailing separators trimmed; a name such as ".." resolves outside
                    // it and is rejected.
                    string fullPath = Path.GetFullPath(Path.Combine(DownloadPath, fileName));
                    string baseDirectory = Path.GetFullPath(DownloadPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    if (!string.Equals(Path.GetDirectoryName(fullPath), baseDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Download file name '{fileName}' is not valid.");
                    }

                    callback.Continue(fullPath, showDialog: false);
                }
                catch (Exception taskEx)
                {
                    // Uses the suggested name because the computed name may not exist when the
                    // failure happened.
                    ToastService.Instance.ShowToast(
                        "Download Error",
                        $"Error attempting to download {downloadItem.SuggestedFileName}",
                        ToastType.Error);

                    LogService.Log($"Error in async download task: {taskEx.Message}");
                }
            });

            return true;
        }

        private static string ToFileName(string name)
        {
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Reads the current record from the page's app data views and maps the URL hash to a
        /// prefix and number. Returns null if the browser is null or evaluation fails or throws,
        /// and an empty string when nothing matches.
        /// </summary>
        private async static Task<string?> GetDownloadFileName(IBrowser browser)
        {
            string? contextData = null;
         
            try
            {
                var script = """
                /**
                * IMPORTANT: After modifying JavaScript files, you must save the Scripts.tt file in order to
                * propagate the scripts to be retrieved by the application. If you don't do this, your changes
                * to these files won't take effect!
                */

                (function () {
                	function currentViewData() {
                		var touch = window.$app && window.$app.touch;
                		if (!touch) return null;
                		var views = [];
                		if (typeof touch.dataView === "function") views.push(touch.dataView());
                		if (typeof touch.pageInfo === "function") {
                			var pageView = touch.pageInfo().dataView;
                			if (pageView && views.indexOf(pageView) < 0) views.push(pageView);
                		}
                		for (var i = 0; i < views.length; i++) {
                			var dv = views[i];
                			if (dv && typeof dv.data === "function") {
                				var record = dv.data();
                				if (record) return record;
                			}
                		}
                		return null;
                	}

                	var data = currentViewData();
                	if (!data) return '';

                	var loc = window.location.toString();
                	if (loc.endsWith("#workorders") || loc.endsWith("#workorders1")) {
                		return data.WorkOrderNumber ? `Work Order - ${data.WorkOrderNumber}` : '';
                	} else if (loc.endsWith("#invoices") || loc.endsWith("#invoices1")) {
                		return data.InvoiceNumber ? `Invoice - ${data.InvoiceNumber}` : '';
                	} else if (loc.endsWith("#quotes") || loc.endsWith("#quotes1")) {
                		return data.QuoteNumber ? `Quote - ${data.QuoteNumber}` : '';
                	} else if (loc.endsWith("#purchaseorders") || loc.endsWith("#purchaseorders1")) {
                		return data.PurchaseOrderNumber ? `Purchase Order - ${data.PurchaseOrderNumber}` : '';
                	}
                	return '';
                })();

                """;
                if (browser != null)
                {
                    var result = await browser.EvaluateScriptAsync(script);
                    // Only a successful, non-null result is used; ToString turns the script's
                    // string into the name.
                    if (result.Success && result.Result != null)
                    {
                        contextData = result.Result.ToString();
                    }
                }
             
            }
            catch (Exception ex)
            {
                LogService.Log($"Error getting file name: {ex.Message}");
            }
            return contextData;
        }
    }

}
