/*
 * Holds one QuickBooks Desktop connection and session so several requests can share them. The
 * constructor opens both, ProcessRequest sends each request with the stored processor and ticket
 * through QuickBooksService, and Dispose ends the session before closing the connection.
 */
using Interop.QBXMLRP2Lib;
using System;

namespace MelreTor.Data.Services
{
    public class QBConnectionContext : IDisposable
    {


        private RequestProcessor2? _rp;
        /// <summary>
        /// Issued by BeginSession and required by every request and by EndSession.
        /// </summary>
        private string? _ticket;
        private bool _disposed = false;

        public QBConnectionContext()
        {
            try
            {
                _rp = new RequestProcessor2();
                _rp.OpenConnection("", "Smart Service CLOUD");
                _ticket = _rp.BeginSession("", QBFileMode.qbFileOpenDoNotCare);
            }
            catch (Exception)
            {
                // Cleans up whatever opened before the failure, then rethrows the original
                // exception.
                Dispose();
                throw;
            }
        }

        public string? ProcessRequest(string xmlString)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(QBConnectionContext));
            }

            if (_rp == null || _ticket == null)
            {
                throw new InvalidOperationException("QuickBooks connection is not available");
            }

            return QuickBooksService.GetQuickBooksResponseStringWithProcessor(xmlString, _rp, _ticket);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    if (_ticket != null && _rp != null)
                    {
                        // Cleanup errors are swallowed so CloseConnection is still attempted.
                        _rp.EndSession(_ticket);
                    }
                }
                catch (Exception)
                {
                    // Ignore errors during session cleanup
                }

                try
                {
                    if (_rp != null)
                    {
                        _rp.CloseConnection();
                    }
                }
                catch (Exception)
                {
                    // Ignore errors during connection cleanup
                }

                _rp = null;
                _ticket = null;
                // The flag makes Dispose run only once; any later ProcessRequest throws
                // ObjectDisposedException.
                _disposed = true;
            }
        }
    }
}
