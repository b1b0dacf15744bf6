using BRIBERIX.Core.Agent.Hive.Local;
using BRIBERIX.Core.Models.Hive;

namespace BRIBERIX.Core.Agent.Hive;

/// <summary>
/// 蜂群數據客戶端介面
/// 提供 Queen 選舉和蜂群狀態查詢功能
/// </summary>
public interface IHiveClient : IDisposable
{
    #region 蜂群信息查詢

    /// <summary>
    /// 獲取當前代理人所屬的蜂群信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>當前蜂群信息</returns>
    Task<HiveInfo> GetCurrentHiveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 根據蜂群 ID 獲取蜂群信息
    /// </summary>
    /// <param name="hiveId">蜂群 ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>指定蜂群的信息</returns>
    Task<HiveInfo> GetHiveAsync(string hiveId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取所有已知的蜂群列表
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>蜂群列表</returns>
    Task<List<HiveInfo>> GetAllHivesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取 Queen 選舉詳細信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>Queen 選舉信息</returns>
    Task<QueenElectionInfo> GetQueenElectionInfoAsync(CancellationToken cancellationToken = default);

    #endregion

    #region 蜂群狀態管理

    /// <summary>
    /// 獲取指定蜂群內所有代理人的狀態
    /// </summary>
    /// <param name="hiveId">蜂群 ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>蜂群內代理人狀態列表</returns>
    Task<List<HiveAgentInfo>> GetHiveAgentsAsync(string hiveId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取當前代理人所在蜂群內的所有代理人狀態
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>當前蜂群內代理人狀態列表</returns>
    Task<List<HiveAgentInfo>> GetCurrentHiveAgentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 根據代理人雜湊查詢代理人信息
    /// </summary>
    /// <param name="agentHash">代理人雜湊</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>代理人信息，如果不存在則返回 null</returns>
    Task<HiveAgentInfo?> GetAgentInfoAsync(string agentHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取蜂群狀態統計信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>當前蜂群統計信息</returns>
    Task<HiveStatistics> GetHiveStatisticsAsync(CancellationToken cancellationToken = default);

    #endregion

    #region Queen 相關操作

    /// <summary>
    /// 檢查當前代理人是否為 Queen
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否為 Queen</returns>
    Task<bool> IsCurrentAgentQueenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取當前蜂群的 Queen 信息
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>Queen 信息，如果沒有 Queen 則返回 null</returns>
    Task<HiveAgentInfo?> GetCurrentQueenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 根據 Subnet 掩碼模式查詢蜂群
    /// </summary>
    /// <param name="subnetPattern">Subnet 掩碼模式</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>匹配的蜂群列表</returns>
    Task<List<HiveInfo>> FindHivesBySubnetAsync(string subnetPattern, CancellationToken cancellationToken = default);

    #endregion

    #region 健康狀態監控

    /// <summary>
    /// 獲取指定健康狀態的代理人列表
    /// </summary>
    /// <param name="healthStatus">代理人健康狀態</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>具有指定健康狀態的代理人列表</returns>
    Task<List<HiveAgentInfo>> GetAgentsByHealthStatusAsync(HiveHealthStatus healthStatus, CancellationToken cancellationToken = default);

    #endregion

    #region 數據訂閱

    /// <summary>
    /// 訂閱蜂群狀態變更
    /// </summary>
    /// <param name="hiveId">要監控的蜂群 ID</param>
    /// <param name="onHiveChanged">蜂群狀態變更回調</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功開始監控</returns>
    Task<bool> SubscribeToHiveChangesAsync(string hiveId, Func<HiveInfo, Task> onHiveChanged, CancellationToken cancellationToken = default);

    /// <summary>
    /// 訂閱 Queen 變更事件
    /// </summary>
    /// <param name="onQueenChanged">Queen 變更事件回調</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功開始監控</returns>
    Task<bool> SubscribeToQueenChangesAsync(Func<QueenElectionInfo, Task> onQueenChanged, CancellationToken cancellationToken = default);

    #endregion

    #region 性能分析

    /// <summary>
    /// 獲取蜂群性能指標
    /// </summary>
    /// <param name="hiveId">蜂群 ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>性能指標字典</returns>
    Task<Dictionary<string, object>> GetHivePerformanceMetricsAsync(string hiveId, CancellationToken cancellationToken = default);

    #endregion

    #region 連接管理

    /// <summary>
    /// 測試與快取伺服器的連接
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>連接是否成功</returns>
    Task<bool> TestConnectivityAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 刷新所有蜂群數據
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>刷新任務</returns>
    Task RefreshHiveDataAsync(CancellationToken cancellationToken = default);

    #endregion

    #region 本地通訊

    /// <summary>
    /// 獲取與本地 Agent 的通訊客戶端
    /// </summary>
    /// <returns>本地 Hive 客戶端介面，如果無法連接到本地 Agent 則返回 null</returns>
    ILocalHiveClient? GetLocalHiveClient();

    /// <summary>
    /// 獲取所有可用的 Queen Agent 雜湊
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>Queen Agent 雜湊列表</returns>
    Task<List<string>> GetAllQueenHashesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 獲取所有已知的 Agent 雜湊
    /// 不限制為 Queen
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>所有 Agent 雜湊列表</returns>
    Task<List<string>> GetAllKnownAgentHashesAsync(CancellationToken cancellationToken = default);

    #endregion

    #region 事件

    /// <summary>
    /// 蜂群數據更新事件
    /// </summary>
    event EventHandler<HiveDataUpdatedEventArgs> HiveDataUpdated;

    /// <summary>
    /// Queen 變更事件
    /// </summary>
    event EventHandler<QueenChangedEventArgs> QueenChanged;

    /// <summary>
    /// 錯誤事件
    /// </summary>
    event EventHandler<HiveErrorEventArgs> Error;

    #endregion

    #region 屬性

    /// <summary>
    /// 當前代理人雜湊
    /// </summary>
    string CurrentAgentHash { get; }

    /// <summary>
    /// 當前蜂群 ID
    /// </summary>
    string CurrentHiveId { get; }

    /// <summary>
    /// 是否已連接
    /// </summary>
    bool IsConnected { get; }

    #endregion
}
