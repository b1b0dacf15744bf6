// Stand-in for QuickBooks Desktop's QBFC16 COM library (QBFC16Lib): the session manager. Instead of
// talking to a running QuickBooks, it answers each request set from the company file itself
// (CompanyFile), which must exist, as BeginSession needs a company file to open.
using System.Runtime.InteropServices;

namespace QBFC16Lib;

public class QBSessionManager
{
    private bool _connected;
    private string? _companyFile;

    public void OpenConnection(string AppID, string AppName) => _connected = true;

    public void BeginSession(string qbFile, ENOpenMode openMode)
    {
        if (!_connected) throw new COMException("A connection to QuickBooks has not been opened.");
        if (!File.Exists(qbFile)) throw new COMException($"Could not find the QuickBooks company data file \"{qbFile}\".");
        _companyFile = qbFile;
    }

    public IMsgSetRequest CreateMsgSetRequest(string Country, short QBXMLMajorVersion, short QBXMLMinorVersion) => new MsgSetRequest();

    public IMsgSetResponse DoRequests(IMsgSetRequest request) => _companyFile is null
        ? throw new COMException("No QuickBooks session has begun.")
        : new MsgSetResponse(CompanyFile.Answer(_companyFile, ((MsgSetRequest)request).Requests));

    public void EndSession() => _companyFile = null;

    public void CloseConnection() => _connected = false;
}
