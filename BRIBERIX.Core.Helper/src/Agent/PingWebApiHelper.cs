using BRIBERIX.Core.Helper.Api;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Agent;

public class PingWebApiHelper : IPing
{
   /// <summary>
   /// Key for the portal; when not set, the process-wide HttpHelper.API_KEY that the agent's start sets is used.
   /// </summary>
   public static string API_KEY { get; set; }

   /// <summary>
   /// Each call gets its own client with a 60-second timeout. Only a null API_KEY falls back to
   /// HttpHelper.API_KEY; an empty one is sent as is.
   /// </summary>
   private static HttpClient CreateHttpClient() {
      var httpClient = new HttpClient {
         Timeout = TimeSpan.FromSeconds(60)
      };
      httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", API_KEY ?? BRIBERIX.Core.Helper.Http.HttpHelper.API_KEY);
      return httpClient;
   }

   public async Task PingMotherShip(PingRequest request) {
      try {
         using var httpClient = CreateHttpClient();

         var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
         var response = await httpClient.PostAsync(ApiHelper.BaseAddress + "/Ping/pingmothership", content).ConfigureAwait(false);
         // A non-success status throws HttpRequestException, which leads into the fallbacks below.
         response.EnsureSuccessStatusCode();
      }
      catch (HttpRequestException ex) when (ex.Message.Contains("401") || ex.Message.Contains("Unauthorized")) {
         // If authentication fails, fallback to unregistered endpoint so hub can record this device
         await PingMotherShipUnregistered(request);
      }
      catch (Exception) {
         // Network or other errors - try unregistered endpoint as fallback
         try {
            // Any other failure, including a timeout, also falls back. If the fallback throws, its
            // exception reaches the caller instead of the original.
            await PingMotherShipUnregistered(request);
         }
         catch {
            // Re-throw if the fallback also fails
            throw;
         }
      }
   }

    /// <summary>
    /// Send API ping to unregistered endpoint for devices that don't have authentication
    /// </summary>
    private async Task PingMotherShipUnregistered(PingRequest request)
    {
        // Create HttpClient without authentication
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        // This post carries no Authorization header.
        var response = await httpClient.PostAsync(ApiHelper.BaseAddress + "/Ping/registeredhub", content).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Leaving has no fallback, so any HTTP or network failure reaches the caller.
    /// </summary>
    public async Task TellMotherShipWeAreLeaving(PingRequest request) {
      using var httpClient = CreateHttpClient();

      var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
      var response = await httpClient.PostAsync(ApiHelper.BaseAddress + "/Ping/tellmothershipweareleaving", content).ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
   }
}
