/*
 * Defines the operations a block store offers: creating a block from a scale reading (returning a
 * string), verifying the whole chain, fetching blocks by hash, date range or all, reading stats,
 * setting an API key and validating a reading.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Blockchain;

namespace BRIBERIX.Core.Blockchain
{
    public interface IBlockchainRepository
    {
        Task<string> CreateBlockAsync(ScaleData scaleData);
        Task<BlockchainVerificationResult> VerifyChainAsync();
        Task<ScaleBlock> GetBlockByHashAsync(string blockHash);
        Task<IEnumerable<ScaleBlock>> GetBlocksByDateRangeAsync(DateTime startDate, DateTime endDate);
        Task<IEnumerable<ScaleBlock>> GetAllBlocksAsync();
        Task<object> GetBlockchainStatsAsync();
        void SetApiKey(string apiKey);
        Task<bool> ValidateScaleDataAsync(ScaleData scaleData);
    }
}
