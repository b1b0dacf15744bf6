namespace BRIBERIX.Core.Agent.Hive.Local;

/// <summary>
/// 本地 Hive 通訊客戶端介面
/// 用於與同機器上的 Agent 進行直接通訊
/// </summary>
public interface ILocalHiveClient : IDisposable
{
    /// <summary>
    /// 發現 Queen Agents
    /// 透過與本地 Agent 通訊來發現所有可用的 Queen Agents
    /// </summary>
    /// <returns>找到的 Queen Agent 雜湊列表</returns>
    Task<List<string>> DiscoverQueenAgentsAsync();

    /// <summary>
    /// 獲取本地 HiveCacheData
    /// 從本地 Agent 獲取快取的蜂群數據
    /// </summary>
    /// <param name="agentHash">目標 Agent 雜湊</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>HiveCacheData 物件</returns>
    Task<LocalHiveCacheData> GetLocalHiveCacheAsync(string agentHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// 從多個 Agent 獲取 HiveCacheData
    /// 批次查詢多個 Agent 的蜂群數據
    /// </summary>
    /// <param name="agentHashes">目標 Agent 雜湊列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>Agent 雜湊到 HiveCacheData 的對應表</returns>
    Task<Dictionary<string, LocalHiveCacheData>> GetLocalHiveCacheFromMultipleAgentsAsync(
        IEnumerable<string> agentHashes, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取所有本地 Hive 資訊
    /// 從所有本地 Agent 收集 Hive 資訊
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>所有本地 Hive 資訊列表</returns>
    Task<List<LocalHiveInfo>> GetAllLocalHivesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取本地 Hive 統計資訊
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>本地 Hive 統計資訊</returns>
    Task<LocalHiveStatistics> GetLocalHiveStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 檢查 Agent 是否可響應
    /// </summary>
    /// <param name="agentHash">目標 Agent 雜湊</param>
    /// <param name="timeoutMs">超時時間（毫秒）</param>
    /// <returns>是否可響應</returns>
    Task<bool> IsAgentResponsiveAsync(string agentHash, int timeoutMs = 5000);
}
