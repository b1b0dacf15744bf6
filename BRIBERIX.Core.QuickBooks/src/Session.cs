using System.Diagnostics;
using QBFC16Lib;

namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// One QuickBooks session on a company file: opens the connection, begins the session and sends
    /// the message request set that the QuickBooks classes build
    /// </summary>
    public class Session : IDisposable
    {
        private readonly QBSessionManager _sessionManager = new();
        private bool _connectionOpen;
        private bool _sessionBegun;
        private bool _disposed;

        /// <summary>
        /// Initializes a new session with an empty message request set
        /// </summary>
        public Session()
        {
            MessageRequest = _sessionManager.CreateMsgSetRequest("US", 16, 0);
        }

        /// <summary>
        /// Gets the request set sent by the next DoAction; it keeps its requests until ResetMessageRequest
        /// </summary>
        public IMsgSetRequest MessageRequest { get; }

        /// <summary>
        /// Opens the connection to QuickBooks and begins a session on the company file
        /// </summary>
        /// <param name="companyFileName">The QuickBooks company file name</param>
        /// <param name="killExistingProcesses">Whether to end running QuickBooks processes first</param>
        public void OpenConnection(string companyFileName, bool killExistingProcesses)
        {
            if (killExistingProcesses)
            {
                foreach (var process in Process.GetProcessesByName("QBW32"))
                {
                    using (process)
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }

            _sessionManager.OpenConnection("", "BRIBERIX");
            _connectionOpen = true;
            _sessionManager.BeginSession(companyFileName, ENOpenMode.omDontCare);
            _sessionBegun = true;
        }

        /// <summary>
        /// Empties the message request set
        /// </summary>
        public void ResetMessageRequest() => MessageRequest.ClearRequests();

        /// <summary>
        /// Sends the message request set to the company file and returns its responses
        /// </summary>
        public IMsgSetResponse DoAction() => _sessionManager.DoRequests(MessageRequest);

        /// <summary>
        /// Ends the session and closes the connection
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            if (_sessionBegun) _sessionManager.EndSession();
            if (_connectionOpen) _sessionManager.CloseConnection();
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
