/*
 * Fetches the saved payment vaults for one customer from the PayJunction API and maps each JSON
 * results entry into a PaymentVault. The request runs inside Execute, which is given the
 * configured default media type. The lambda fills a local list that is returned once Execute
 * finishes, and any exception in the try block yields an empty collection instead of propagating.
 */
using BRIBERIX.Core.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Finance;

public partial class PayJunctionPaymentProvider : IDRTPaymentProvider
{
    public async Task<IEnumerable<PaymentVault>> GetCustomerVaultsAsync(string customerId)
    {
        try
        {
            List<PaymentVault> vaults = [];
            string result = string.Empty;

            await Execute(async (pjapi) =>
            {
                var response = await pjapi.GetAsync(APIURL + "/customers/" + customerId + "/vaults").ConfigureAwait(false);
                result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A non-success status or an empty body leaves the list empty, which looks the
                // same to the caller as a customer with no vaults.
                if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(result))
                {
                    dynamic dynamicResponse = JsonConvert.DeserializeObject<dynamic>(result);

                    // A missing or null results property skips the mapping and still returns the
                    // empty list.
                    if (dynamicResponse?.results != null)
                    {
                        foreach (var vault in dynamicResponse.results)
                        {
                            // IsDefault is true only when isDefault stringifies to "true" in any
                            // letter case: JSON true becomes "True" and matches, while a missing
                            // value gives false. The raw dynamic entry is kept under
                            // payJunctionVault.
                            var item = new PaymentVault()
                            {
                                VaultId = vault!.vaultId?.ToString(),
                                CustomerId = customerId,
                                CardNumber = vault!.cardNumber?.ToString(),
                                ExpiryMonth = vault!.cardExpMonth?.ToString(),
                                ExpiryYear = vault!.cardExpYear?.ToString(),
                                CardType = vault!.cardType?.ToString(),
                                LastFour = vault!.lastFour?.ToString(),
                                IsDefault = string.Equals((string?)vault!.isDefault?.ToString(), "true", StringComparison.OrdinalIgnoreCase),
                                ProviderSpecificData = new Dictionary<string, object?>()
                                {
                                    ["payJunctionVault"] = vault
                                }
                            };

                            vaults.Add(item);
                        }
                    }
                }
            }, _config["application:defaultMediaType"]).ConfigureAwait(false);

            return vaults;
        }
        catch (Exception)
        {
            return [];
        }
    }

}
