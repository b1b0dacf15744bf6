/*
 * Resolves company and site ids to names through two in-memory maps built from HttpHelper's full
 * company and site lists. Each lookup first calls EnsureCache, which reloads both maps when stale
 * or empty and swaps them in under the lock.
 */
using BRIBERIX.Core.Helper;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.MELTEREN
{
    public static class CompanySiteNameCache
    {
        private static Dictionary<int, string> _companyNames = new();
        private static Dictionary<int, string> _siteNames = new();
        private static DateTime _lastRefresh = DateTime.MinValue;
        private static readonly object _lock = new();
        public static async Task<string?> GetCompanyName(int? companyId)
        {
            // A missing id returns null without triggering any fetch.
            if (!companyId.HasValue) return null;
            await EnsureCache();
            return _companyNames.TryGetValue(companyId.Value, out var name) ? name : null;
        }
        public static async Task<string?> GetSiteName(int? siteId)
        {
            if (!siteId.HasValue) return null;
            await EnsureCache();
            return _siteNames.TryGetValue(siteId.Value, out var name) ? name : null;
        }
        private static async Task EnsureCache()
        {
            lock (_lock)
            {
                // Refreshed at 12:00, a call at 12:09 reuses the maps; at 12:10, or whenever
                // either map is empty, both are reloaded.
                if ((DateTime.UtcNow - _lastRefresh).TotalMinutes < 10 && _companyNames.Count > 0 && _siteNames.Count > 0)
                    return;
            }
            // Fetched outside the lock because await cannot appear inside a lock statement.
            var companies = await HttpHelper.GetAllCompanies();
            var sites = await HttpHelper.GetAllSites();
            lock (_lock)
            {
                // A null list yields an empty map, forcing a refetch next call; a duplicate Id
                // makes ToDictionary throw before either map is replaced.
                _companyNames = companies?.ToDictionary(c => c.Id, c => c.Name) ?? new();
                _siteNames = sites?.ToDictionary(s => s.Id, s => s.Name) ?? new();
                _lastRefresh = DateTime.UtcNow;
            }
        }
    }
}
