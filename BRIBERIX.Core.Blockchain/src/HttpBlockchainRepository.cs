/*
 * Implements the same repository contract by handing each call to the static HttpHelper and
 * returning its answer. Failures are logged with the extra true flag and rethrown to the caller.
 * ValidateScaleDataAsync instead answers true without contacting the API. Because HttpHelper and
 * its API_KEY are static, the key set here is shared by all code using HttpHelper.
 */
using BRIBERIX.Core.Azure;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Blockchain;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BRIBERIX.Core.Blockchain
{
    public class HttpBlockchainRepository : IBlockchainRepository
    {
        public async Task<string> CreateBlockAsync(ScaleData scaleData)
        {
            try
            {
                // HttpHelper answers "" on any failure; throwing it lets ScaleBlockchain buffer the
                // reading offline.
                var hash = await HttpHelper.CreateBlockchainBlock(scaleData);
                // Example: a reply of "" or null becomes an HttpRequestException, which the catch
                // below logs and rethrows; any non-empty hash is passed through unchanged.
                return string.IsNullOrEmpty(hash) ? throw new HttpRequestException("The API returned no block hash") : hash;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error creating blockchain block via HTTP: " + ex.Message, true);
                throw;
            }
        }

        public async Task<BlockchainVerificationResult> VerifyChainAsync()
        {
            try
            {
                return await HttpHelper.VerifyBlockchain();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error verifying blockchain via HTTP: " + ex.Message, true);
                throw;
            }
        }

        public async Task<ScaleBlock> GetBlockByHashAsync(string blockHash)
        {
            try
            {
                return await HttpHelper.GetBlockByHash(blockHash);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error retrieving block by hash via HTTP: " + ex.Message, true);
                throw;
            }
        }

        public async Task<IEnumerable<ScaleBlock>> GetBlocksByDateRangeAsync(DateTime startDate, DateTime endDate)
        {
            try
            {
                var blocks = await HttpHelper.GetBlocksByDateRange(startDate, endDate);
                // A null list from the helper becomes an empty sequence, so callers can enumerate
                // the result without a null check.
                return blocks ?? Enumerable.Empty<ScaleBlock>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error retrieving blocks by date range via HTTP: " + ex.Message, true);
                throw;
            }
        }

        public async Task<IEnumerable<ScaleBlock>> GetAllBlocksAsync()
        {
            try
            {
                var blocks = await HttpHelper.GetAllBlocks();
                // Same null-to-empty handling as the date-range query.
                return blocks ?? Enumerable.Empty<ScaleBlock>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error retrieving all blocks via HTTP: " + ex.Message, true);
                throw;
            }
        }

        public async Task<object> GetBlockchainStatsAsync()
        {
            try
            {
                // The stats shape is whatever HttpHelper returns, handed on as a plain object.
                return await HttpHelper.GetBlockchainStats();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error retrieving blockchain stats via HTTP: " + ex.Message, true);
                throw;
            }
        }

        public void SetApiKey(string apiKey)
        {
            // Writes a static field, so the key changes for every HttpBlockchainRepository and any
            // other caller of HttpHelper.
            HttpHelper.API_KEY = apiKey;
        }

        public async Task<bool> ValidateScaleDataAsync(ScaleData scaleData)
        {
            try
            {
                // Accepts any input, including null, without inspecting it.
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpBlockchainRepository>.LogError("Error validating scale data via HTTP: " + ex.Message, true);
                return false;
            }
        }
    }
}
