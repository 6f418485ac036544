// Stand-in for the QuickBooks SDK's request-processor interop (Interop.QBXMLRP2Lib): a connection
// and session to the one company of this process (Company.cs), which answers the qbXML requests.
using System.Runtime.InteropServices;

namespace Interop.QBXMLRP2Lib
{
    public enum QBFileMode
    {
        qbFileOpenDoNotCare,
    }

    [ComImport]
    [Guid("8DE4E8A6-6CE2-4A31-9A0E-4C5E6B1D2F01")]
    [CoClass(typeof(RequestProcessor2Class))]
    public interface RequestProcessor2
    {
        void OpenConnection(string appID, string appName);
        string BeginSession(string qbFileName, QBFileMode reqFileMode);
        string ProcessRequest(string ticket, string inputRequest);
        void EndSession(string ticket);
        void CloseConnection();
    }

    /// <summary>
    /// One connection: OpenConnection, then BeginSession gives the ticket every ProcessRequest must
    /// carry until EndSession or CloseConnection. Misuse throws a COMException. The file name is
    /// not read: every session works on the company already open (Company).
    /// </summary>
    public class RequestProcessor2Class : RequestProcessor2
    {
        private bool _connected;
        private string? _ticket;

        public void OpenConnection(string appID, string appName) => _connected = true;

        public string BeginSession(string qbFileName, QBFileMode reqFileMode)
        {
            if (!_connected) throw new COMException("BeginSession was called with no open connection.");
            if (_ticket != null) throw new COMException("A session is already open on this connection.");
            return _ticket = Guid.NewGuid().ToString("B");
        }

        public string ProcessRequest(string ticket, string inputRequest)
        {
            if (!_connected || _ticket == null || ticket != _ticket) throw new COMException("The ticket names no open session.");
            return Company.Process(inputRequest);
        }

        public void EndSession(string ticket)
        {
            if (_ticket == null || ticket != _ticket) throw new COMException("The ticket names no open session.");
            _ticket = null;
        }

        public void CloseConnection()
        {
            _connected = false;
            _ticket = null;
        }
    }
}
