using BRIBERIX.Core.QuickBooks;
using QBFC16Lib;
using System;

namespace BRIBERIX.Core.QuickBooks;

/// <summary>
/// Provides a QuickBooks session for reports.
/// Implements IDisposable pattern for proper resource management.
/// </summary>
public class Report : IDisposable
{
    /// <summary>
    /// The session is created and opened in the constructor, so every Report holds a live
    /// connection until it is disposed.
    /// </summary>
    private readonly Session _session;
    public Session Session => _session;

    /// <summary>
    /// Initializes a new instance of the Report class and establishes a connection to QuickBooks.
    /// </summary>
    /// <param name="companyFileName">The full path to the QuickBooks company file</param>
    /// <param name="killExistingProcesses">Whether to terminate existing QuickBooks processes before connecting</param>
    public Report(string companyFileName, bool killExistingProcesses = false)
    {
        _session = new Session();
        Session.OpenConnection(companyFileName, killExistingProcesses);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
        }
        
        // Runs whether or not disposing is true and with no guard, so each Dispose call reaches
        // Session.Dispose again.
        Session.Dispose();
    }
}
