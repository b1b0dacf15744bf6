using BRIBERIX.Core.Models;
using System.Text.Json;

namespace BRIBERIX.Core.Helper.Http;

/// <summary>
/// Portal calls for tenant configuration entries.
/// </summary>
public class ConfigurationHttpHelper
{
    /// <summary>
    /// The configuration entries of one company and site (GET /TenantConfiguration/GetConfigurations).
    /// Any failure is logged by HttpHelper and gives an empty list.
    /// </summary>
    public static async Task<List<TenantConfigurationModel>> GetConfigurations(int companyId, int siteId)
    {
        var content = await HttpHelper.GetAsync($"TenantConfiguration/GetConfigurations?companyId={companyId}&siteId={siteId}").ConfigureAwait(false);
        if (string.IsNullOrEmpty(content)) return new List<TenantConfigurationModel>();
        return JsonSerializer.Deserialize<List<TenantConfigurationModel>>(content, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? new List<TenantConfigurationModel>();
    }
}
