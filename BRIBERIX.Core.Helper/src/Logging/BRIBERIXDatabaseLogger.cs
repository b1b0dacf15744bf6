namespace BRIBERIX.Core.Helper.Logging;

/// <summary>
/// Logger for the agent's database. LoggingHelper builds it but dispatches nothing to it, and the
/// data model has no log table, so it keeps the base behaviour of writing nowhere.
/// </summary>
public class BRIBERIXDatabaseLogger : BaseLogger
{
    public BRIBERIXDatabaseLogger(string agentHash)
    {
    }
}
