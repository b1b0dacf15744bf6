/*
 * Lists the direct command kinds the agent runtime can name, from SQL, SSH tunnels and service
 * control to printing, hive cache access and agent-to-agent data exchange.
 */
namespace BRIBERIX.Core.Agent.Runtime.Commands
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering entries
    /// shifts the number of every later member.
    /// </summary>
    public enum DirectCommandType
    {
        Directory,
        RunSql,
        StartSshTunnel,
        StopSshTunnel,
        Stop,
        RestartService,
        PrintDocument,
        GetPrinters,
        SetDefaultTicketPrinter,
        GetDefaultTicketPrinter,
        SendAgentMessage, // Added for inter-agent communication
        GetHiveStatusForRegionalQuery,
        GetHiveStatusCommand,
        RequestAppsettingsData,
        GetLocalHiveCache,
        AreYouQueen,
        GetHiveCacheData,
        UpdateHiveCacheData,
        BaseDirectCommand,
        UnattendedFiservDevice, // Added for Fiserv payment device management
        ProducerDiscovery,
        ConsumerDiscovery,
        DataAvailable,
        SendDataToAgent,
        RequestDataFromAgent,
        NotifyAgent,
        BroadcastToAgents,
    }
}
