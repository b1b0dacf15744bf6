/*
 * Wraps a SOAP scaling service behind the INiteowlIntegration methods. Each fetch method builds
 * its own binding and client for one call, sends credentials and a company code, reads the XML
 * inside the reply, turns it into a result model with XmlSerializer, and closes the client in a
 * finally block. The short overloads pass null for the company code, and the full overloads
 * replace that null with Globals.MIBETRO_COMPANYCODE. ImportTicket puts one row into a DataTable
 * whose columns come from getTableSchema, sends it through ImportTicketsAsync and keeps the reply
 * in LastResponse. A null url or apiKey is replaced by a value from Globals.
 */
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models.Niteowl;
using BRIBERIX.Core.Melteren.Models;
using WELRANO.V1.PROD;
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Melteren.Api
{
    /// <summary>
    /// Keeps no client or connection between calls; every method creates and closes its own WCF
    /// client, so the only state that outlives a call is LastResponse.
    /// </summary>
    public class TalleZa : INiteowlIntegration
    {
        /// <summary>
        /// Set only by ImportTicket, after ImportTicketsAsync returns. A call that throws leaves
        /// the previous value in place. When several imports run at once on one instance, it holds
        /// the reply of whichever one finished last.
        /// </summary>
        public ImportTicketsResponse LastResponse { get; private set; } = null;

        /// <summary>
        /// Only writes a log entry; no client, binding or other state is created here.
        /// </summary>
        public TalleZa()
        {
           LoggingHelper<TalleZa>.LogInformation("TalleZa instance created successfully");
        }

        /// <summary>
        /// Always queries Globals.MIBETRO_COMPANYCODE; this method has no company-code overload.
        /// Returns an empty ContainerResult, not null, when the service sends no XML.
        /// </summary>
        public async Task<INiteowlContainerResult> GetContainers(string apiKey = null, string url = null)
        {
            // The log shows whether an apiKey was passed, not its value. An empty string counts as
            // "not provided" here, yet it is still sent as-is below, because ?? only replaces
            // null.
            LoggingHelper<TalleZa>.LogInformation($"GetContainers called - URL: {url ?? Globals.V1_TEST_URL}, API Key provided: {!string.IsNullOrEmpty(apiKey)}");

            // Transport security expects an https address. Unlike CreateBinding, this binding does
            // not look at the URL's scheme.
            var binding = new BasicHttpBinding();
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            // int.MaxValue lets replies of any size through, since the whole list comes back in
            // one message.
            binding.MaxReceivedMessageSize = int.MaxValue;
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            // The client is created before the try, so an exception thrown while building it skips
            // the catch logging and the finally cleanup.
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetContainersAsync WCF service");

                // When apiKey is null, the V1 production key from Globals is used.
                // ConfigureAwait(false) lets the rest of the method run on a thread-pool thread,
                // since nothing after the await needs the caller's context.
                var result = await client.GetContainersAsync(new Credentials() { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY }, Globals.MIBETRO_COMPANYCODE).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetContainersAsync WCF service call completed successfully");

                // The payload comes back as an XML element inside the SOAP result, and its inner
                // XML is the serialized ContainerResult. If GetContainersResult or Any1 is null,
                // the NullReferenceException is caught, logged and rethrown below.
                var xml = result.GetContainersResult.Any1.InnerXml;

                // Both a null and an empty string skip deserialization and lead to the empty
                // ContainerResult at the end.
                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing container data - XML length: {xml.Length}");

                    // A new XmlSerializer is built on every call. The inner XML's root element
                    // must match what ContainerResult expects, or Deserialize throws.
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ContainerResult));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // Malformed XML or an unexpected root makes Deserialize throw
                        // InvalidOperationException, which the catch logs and rethrows.
                        var containerResult = (ContainerResult)serializer.Deserialize(reader);

                        // The ?. operators keep the count log from throwing when Containers is
                        // null, which logs 0.
                        LoggingHelper<TalleZa>.LogInformation($"Container data deserialized successfully - Container count: {containerResult?.Containers?.Count ?? 0}");

                        // Returning inside using and try disposes the reader and runs the finally
                        // block, which closes the client, before the caller receives the result.
                        return containerResult;
                    }
                }
                else
                {
                    LoggingHelper<TalleZa>.LogWarning("GetContainersAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the exception itself then goes to the
                // caller.
                LoggingHelper<TalleZa>.LogError($"Error in GetContainers: {ex.Message}");
                throw ex;
            }
            finally
            {
                // Close is called only for an Opened client, because Close on a faulted channel
                // throws. A client still in Created or already Closed gets no call at all, and a
                // faulted one is only logged.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }

            // Reached only when the XML was empty, because every caught exception is rethrown.
            LoggingHelper<TalleZa>.LogWarning("GetContainers returning empty ContainerResult due to no data or error");

            return new ContainerResult();
        }

        /// <summary>
        /// Fetches the details of one contract by contractId under Globals.MIBETRO_COMPANYCODE. It
        /// follows the same path as GetContainers but writes no log entries. With empty XML it
        /// returns an empty ContractDetailsResult instead of null.
        /// </summary>
        public async Task<INiteowlContractDetailsResult> GetContractDetails(int contractId, string apiKey = null, string url = null)
        {
            var binding = new BasicHttpBinding();
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.MaxReceivedMessageSize = int.MaxValue;
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                // contractId is passed through without any check, so zero or a negative value
                // reaches the service unchanged.
                var result = await client.GetContractDetailsAsync(new Credentials() { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY }, Globals.MIBETRO_COMPANYCODE, contractId).ConfigureAwait(false);
                // A null result wrapper or Any1 throws NullReferenceException, which the catch
                // below passes on.
                var xml = result.GetContractDetailsResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ContractDetailsResult));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // The finally block runs after this return and closes the client if it was
                        // opened.
                        return (ContractDetailsResult)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown without logging, so the caller sees the same exception
                // type.
                throw ex;
            }
            finally
            {
                // Nothing is logged here, and a faulted client gets no call.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                }
            }

            // Reached only when the XML was null or empty.
            return new ContractDetailsResult();
        }

        /// <summary>Interface-compliant overload.</summary>
        public async Task<INiteowlContractResult> GetContracts(string apiKey = null, string url = null)
        {
            // Passes null for both companyCode and customerNumber, so the contracts come
            // unfiltered for the default company.
            return await GetContracts(apiKey, url, null, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Full overload. Callers that omit companyCode and customerNumber
        /// get Globals.MIBETRO_COMPANYCODE and no customer filter.
        /// </summary>
        public async Task<INiteowlContractResult> GetContracts(
           string apiKey = null,
           string url = null,
           string companyCode = null,
           string customerNumber = null)
        {
            // customerNumber is shown as NONE when null. A whitespace-only value is logged as
            // given, even though it does not enable the filter below.
            LoggingHelper<TalleZa>.LogInformation(
                $"GetContracts called - URL: {url ?? Globals.V1_TEST_URL}, " +
                $"Company: {companyCode ?? Globals.MIBETRO_COMPANYCODE}, " +
                $"API Key provided: {!string.IsNullOrEmpty(apiKey)}, " +
                $"Customer filter: {customerNumber ?? "NONE"}");

            // Same settings as the step-by-step bindings elsewhere, written as an object
            // initializer; transport security is fixed whatever the URL scheme.
            var binding = new BasicHttpBinding { Security = { Mode = BasicHttpSecurityMode.Transport }, MaxReceivedMessageSize = int.MaxValue };
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetContractsAsync WCF service");

                // The service is asked only for a company's contracts. The customer filter is
                // applied to the reply here, not on the server, so the full list is always
                // downloaded.
                var result = await client.GetContractsAsync(
                    new Credentials { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY },
                    companyCode ?? Globals.MIBETRO_COMPANYCODE
                ).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetContractsAsync WCF service call completed successfully");

                // A missing GetContractsResult or Any1 raises NullReferenceException, which is
                // logged and rethrown.
                var xml = result.GetContractsResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing contracts data - XML length: {xml.Length}");

                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ContractResult));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // The deserialized object is changed in place by the filter below before
                        // it is returned.
                        var contractResult = (ContractResult)serializer.Deserialize(reader);
                        // totalCount is taken before filtering, so it counts every contract the
                        // service sent.
                        var totalCount = contractResult?.Contracts?.Count ?? 0;

                        LoggingHelper<TalleZa>.LogInformation(
                            $"Contracts data deserialized successfully - Contract count: {totalCount}");

                        // Optional customer filter.
                        // LF10HCUST is compared via ToString() rather than ==.
                        if (!string.IsNullOrWhiteSpace(customerNumber) && contractResult?.Contracts != null)
                        {
                            // An exact, case-sensitive string match on LF10HCUST's ToString form.
                            // Contracts whose LF10HCUST is null never match. With customerNumber
                            // "1042", only contracts whose LF10HCUST value prints exactly as
                            // "1042" are kept.
                            var filtered = contractResult.Contracts
                                .Where(c => c.LF10HCUST?.ToString() == customerNumber)
                                .ToList();
                            // The log records before and after counts, for example 3 of 10 when
                            // three of ten contracts match.
                            LoggingHelper<TalleZa>.LogInformation(
                                $"Filtered contracts by customer {customerNumber}: {filtered.Count} of {contractResult.Contracts.Count} remain.");
                            // A filter that matches nothing leaves an empty list, not null, so
                            // callers can still loop over Contracts.
                            contractResult.Contracts = filtered;
                        }

                        return contractResult;
                    }
                }
                else
                {
                    // Leads to the empty ContractResult after the finally block. With no data, no
                    // filtering takes place.
                    LoggingHelper<TalleZa>.LogWarning("GetContractsAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in GetContracts: {ex.Message}");
                // A plain throw passes on the original exception unchanged.
                throw;
            }
            finally
            {
                // Same cleanup as GetContainers: Close only when Opened, and a faulted client is
                // only logged.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }

            // Reached only on empty XML, since the catch always rethrows.
            LoggingHelper<TalleZa>.LogWarning("GetContracts returning empty ContractResult due to no data or error");

            return new ContractResult();
        }

        /// <summary>Interface-compliant overload.</summary>
        public async Task<INiteowlCustomerResult> GetCustomers(string apiKey = null, string url = null)
        {
            // A null companyCode resolves to Globals.MIBETRO_COMPANYCODE in the full overload.
            return await GetCustomers(apiKey, url, null).ConfigureAwait(false);
        }

        /// <summary>Full overload that accepts a tenant-scoped company code.</summary>
        public async Task<INiteowlCustomerResult> GetCustomers(
            string apiKey = null,
            string url = null,
            string companyCode = null)
        {
            // Resolved once so that the log and the service call use the same company code. Only
            // null is replaced, so an empty companyCode is sent as empty.
            var resolvedCompany = companyCode ?? Globals.MIBETRO_COMPANYCODE;

            LoggingHelper<TalleZa>.LogInformation(
                $"GetCustomers called - URL: {url ?? Globals.V1_TEST_URL}, " +
                $"Company: {resolvedCompany}, " +
                $"API Key provided: {!string.IsNullOrEmpty(apiKey)}");

            var binding = new BasicHttpBinding { Security = { Mode = BasicHttpSecurityMode.Transport }, MaxReceivedMessageSize = int.MaxValue };
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetCustomersAsync WCF service");

                // The two arguments after the company code are always null here; this method
                // offers no way to set them.
                var result = await client.GetCustomersAsync(
                    new Credentials { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY },
                    resolvedCompany,
                    null, null
                ).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetCustomersAsync WCF service call completed successfully");

                // The customers payload is read from the inner XML of Any1, as in the other fetch
                // methods.
                var xml = result.GetCustomersResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing customers data - XML length: {xml.Length}");

                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(CustomerResult));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // Deserialize throws on XML that does not fit CustomerResult, and the
                        // catch logs and rethrows it.
                        var customerResult = (CustomerResult)serializer.Deserialize(reader);

                        // A null Customers list is logged as a count of 0 rather than throwing.
                        LoggingHelper<TalleZa>.LogInformation($"Customers data deserialized successfully - Customer count: {customerResult?.Customers?.Count ?? 0}");

                        return customerResult;
                    }
                }
                else
                {
                    LoggingHelper<TalleZa>.LogWarning("GetCustomersAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in GetCustomers: {ex.Message}");
                throw;
            }
            finally
            {
                // A faulted client is neither closed nor aborted here, only logged.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }

            // Reached only when the service returned no XML.
            LoggingHelper<TalleZa>.LogWarning("GetCustomers returning empty CustomerResult due to no data or error");

            return new CustomerResult();
        }

        /// <summary>
        /// Like GetContainers, this is fixed to Globals.MIBETRO_COMPANYCODE, with no company-code
        /// overload.
        /// </summary>
        public async Task<INiteowlFacilityCodeResult> GetFacilityCodes(string apiKey = null, string url = null)
        {
            // The company code is not logged, because it is always the Globals constant.
            LoggingHelper<TalleZa>.LogInformation($"GetFacilityCodes called - URL: {url ?? Globals.V1_TEST_URL}, API Key provided: {!string.IsNullOrEmpty(apiKey)}");

            var binding = new BasicHttpBinding();
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.MaxReceivedMessageSize = int.MaxValue;
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetFacilityCodesAsync WCF service");

                // No company-code parameter exists, so every call requests
                // Globals.MIBETRO_COMPANYCODE with the given or default key.
                var result = await client.GetFacilityCodesAsync(new Credentials() { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY }, Globals.MIBETRO_COMPANYCODE).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetFacilityCodesAsync WCF service call completed successfully");

                // A null GetFacilityCodesResult or Any1 ends in the catch below.
                var xml = result.GetFacilityCodesResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing facility codes data - XML length: {xml.Length}");

                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FacilityCodeResult));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // The result is cast to FacilityCodeResult. If the root element does not
                        // match, Deserialize throws before the cast.
                        var facilityCodeResult = (FacilityCodeResult)serializer.Deserialize(reader);

                        // The ?. chain keeps a missing FacilityCodes list from breaking the log
                        // line.
                        LoggingHelper<TalleZa>.LogInformation($"Facility codes data deserialized successfully - Facility code count: {facilityCodeResult?.FacilityCodes?.Count ?? 0}");

                        return facilityCodeResult;
                    }
                }
                else
                {
                    LoggingHelper<TalleZa>.LogWarning("GetFacilityCodesAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in GetFacilityCodes: {ex.Message}");
                // The exception is logged by message and then rethrown to the caller.
                throw ex;
            }
            finally
            {
                // Same rule as GetContainers: Close only an Opened client.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }

            LoggingHelper<TalleZa>.LogWarning("GetFacilityCodes returning empty FacilityCodeResult due to no data or error");

            // Returned only when the XML was null or empty.
            return new FacilityCodeResult();
        }

        /// <summary>Interface-compliant overload.</summary>
        public async Task<INiteowlOriginCodeResult> GetOriginCodes(string apiKey = null, string url = null)
        {
            // A null companyCode resolves to Globals.MIBETRO_COMPANYCODE in the full overload.
            return await GetOriginCodes(apiKey, url, null).ConfigureAwait(false);
        }

        /// <summary>Full overload that accepts a tenant-scoped company code.</summary>
        public async Task<INiteowlOriginCodeResult> GetOriginCodes(
            string apiKey = null,
            string url = null,
            string companyCode = null)
        {
            // Only a null companyCode falls back to the install-wide constant; any other string,
            // empty included, is sent unchanged.
            var resolvedCompany = companyCode ?? Globals.MIBETRO_COMPANYCODE;

            LoggingHelper<TalleZa>.LogInformation(
                $"GetOriginCodes called - URL: {url ?? Globals.V1_TEST_URL}, " +
                $"Company: {resolvedCompany}, " +
                $"API Key provided: {!string.IsNullOrEmpty(apiKey)}");

            var binding = new BasicHttpBinding { Security = { Mode = BasicHttpSecurityMode.Transport }, MaxReceivedMessageSize = int.MaxValue };
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetOriginCodesAsync WCF service");

                // Credentials and the resolved company code are the only inputs; origin codes
                // cannot be filtered further here.
                var result = await client.GetOriginCodesAsync(
                    new Credentials { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY },
                    resolvedCompany
                ).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetOriginCodesAsync WCF service call completed successfully");

                // The origin code XML sits in the inner XML of Any1. A missing element raises
                // NullReferenceException, which is logged and rethrown.
                var xml = result.GetOriginCodesResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing origin codes data - XML length: {xml.Length}");

                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(OriginCodeResult));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // Malformed XML throws InvalidOperationException, which the catch passes
                        // on after logging.
                        var originCodeResult = (OriginCodeResult)serializer.Deserialize(reader);

                        LoggingHelper<TalleZa>.LogInformation(
                            $"Origin codes data deserialized successfully - Origin code count: {originCodeResult?.OriginCodes?.Count ?? 0}");

                        return originCodeResult;
                    }
                }
                else
                {
                    LoggingHelper<TalleZa>.LogWarning("GetOriginCodesAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in GetOriginCodes: {ex.Message}");
                throw;
            }
            finally
            {
                // Closes only an Opened client and logs a faulted one.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }

            LoggingHelper<TalleZa>.LogWarning("GetOriginCodes returning empty OriginCodeResult due to no data or error");

            // Reached only when no XML came back.
            return new OriginCodeResult();
        }

        /// <summary>Interface-compliant overload.</summary>
        public async Task<INiteowlVehicleResults> GetVehicles(string apiKey = null, string url = null)
        {
            // A null companyCode resolves to Globals.MIBETRO_COMPANYCODE in the full overload.
            return await GetVehicles(apiKey, url, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Full overload that accepts a tenant-scoped company code.
        /// Callers that omit companyCode get Globals.MIBETRO_COMPANYCODE.
        /// </summary>
        public async Task<INiteowlVehicleResults> GetVehicles(
            string apiKey = null, string url = null, string companyCode = null)
        {
            // The log applies the same null fallback as effectiveCompanyCode below, so it shows
            // the company actually sent.
            LoggingHelper<TalleZa>.LogInformation(
                $"GetVehicles called - URL: {url ?? Globals.V1_TEST_URL}, " +
                $"API Key provided: {!string.IsNullOrEmpty(apiKey)}, " +
                $"CompanyCode: {companyCode ?? Globals.MIBETRO_COMPANYCODE}");

            // Transport security is fixed here, so the URL given must use https.
            var binding = new BasicHttpBinding { Security = { Mode = BasicHttpSecurityMode.Transport }, MaxReceivedMessageSize = int.MaxValue };
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetVehiclesAsync WCF service");

                // Use the explicit company code if supplied, otherwise the install-wide constant.
                string effectiveCompanyCode = companyCode ?? Globals.MIBETRO_COMPANYCODE;

                var result = await client.GetVehiclesAsync(
                    new Credentials() { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY },
                    effectiveCompanyCode).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetVehiclesAsync WCF service call completed successfully");

                // The vehicles payload is read the same way as in the other fetch methods.
                var xml = result.GetVehiclesResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing vehicles data - XML length: {xml.Length}");

                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(VehicleResults));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // The result is cast to VehicleResults; a root element that does not match
                        // makes Deserialize throw first.
                        var vehicleResults = (VehicleResults)serializer.Deserialize(reader);

                        LoggingHelper<TalleZa>.LogInformation(
                            $"Vehicles data deserialized successfully - Vehicle count: {vehicleResults?.Vehicles?.Count ?? 0}");

                        return vehicleResults;
                    }
                }
                else
                {
                    LoggingHelper<TalleZa>.LogWarning("GetVehiclesAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in GetVehicles: {ex.Message}");
                throw;
            }
            finally
            {
                // The faulted state is checked first and the client is aborted, because Close on a
                // faulted channel would throw from inside finally and hide the original exception.
                // Abort releases the channel without that risk.
                if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    client.Abort();
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state and was aborted");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
            }

            LoggingHelper<TalleZa>.LogWarning("GetVehicles returning empty VehicleResults due to no data or error");

            // Reached only on null or empty XML, since exceptions are rethrown.
            return new VehicleResults();
        }

        /// <summary>
        /// Fixed to Globals.MIBETRO_COMPANYCODE, with the same empty-result behaviour as the other
        /// fetch methods.
        /// </summary>
        public async Task<INiteowlWasteGeneratorCodeResults> GetWasteGeneratorCodes(string apiKey = null, string url = null)
        {
            // Only the URL and whether a key was passed are logged.
            LoggingHelper<TalleZa>.LogInformation($"GetWasteGeneratorCodes called - URL: {url ?? Globals.V1_TEST_URL}, API Key provided: {!string.IsNullOrEmpty(apiKey)}");

            var binding = new BasicHttpBinding();
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.MaxReceivedMessageSize = int.MaxValue;
            var endpointAddress = new EndpointAddress(url ?? Globals.V1_TEST_URL);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Calling GetWasteGeneratorCodesAsync WCF service");

                // The company code is always the Globals constant; only apiKey and url can change
                // the request.
                var result = await client.GetWasteGeneratorCodesAsync(new Credentials() { publicAuthKey = apiKey ?? Globals.V1_LAYOUT_PROD_API_KEY }, Globals.MIBETRO_COMPANYCODE).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("GetWasteGeneratorCodesAsync WCF service call completed successfully");

                // A missing GetWasteGeneratorCodesResult or Any1 leads to a NullReferenceException
                // that is logged and rethrown.
                var xml = result.GetWasteGeneratorCodesResult.Any1.InnerXml;

                if (!string.IsNullOrEmpty(xml))
                {
                    LoggingHelper<TalleZa>.LogInformation($"Deserializing waste generator codes data - XML length: {xml.Length}");

                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(WasteGeneratorCodeResults));

                    using (var reader = new System.IO.StringReader(xml))
                    {
                        // The XML is deserialized into WasteGeneratorCodeResults. Data that does
                        // not fit makes Deserialize throw, and the catch below handles it.
                        var wasteGeneratorCodeResults = (WasteGeneratorCodeResults)serializer.Deserialize(reader);

                        // A null WasteGeneratorCodes list is logged as 0.
                        LoggingHelper<TalleZa>.LogInformation($"Waste generator codes data deserialized successfully - Waste generator code count: {wasteGeneratorCodeResults?.WasteGeneratorCodes?.Count ?? 0}");

                        return wasteGeneratorCodeResults;
                    }
                }
                else
                {
                    LoggingHelper<TalleZa>.LogWarning("GetWasteGeneratorCodesAsync returned empty XML result");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in GetWasteGeneratorCodes: {ex.Message}");
                throw ex;
            }
            finally
            {
                // The cleanup matches GetContainers, with a faulted client only logged.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }

            LoggingHelper<TalleZa>.LogWarning("GetWasteGeneratorCodes returning empty WasteGeneratorCodeResults due to no data or error");

            // Returned only when the service sent no XML.
            return new WasteGeneratorCodeResults();
        }

        /// <summary>
        /// Sends one ticket. companyCode has no fallback and is sent as given. Every other field is
        /// optional, and a null becomes DBNull in the row, except the three date and time values,
        /// which become empty strings. The method returns nothing; the service reply is read from
        /// LastResponse afterwards.
        /// </summary>
        public async Task ImportTicket(
            string companyCode,
            string apiKey = null,
            string url = null,
            string numb = null,
            DateTime? datein = null,
            DateTime? timein = null,
            DateTime? timeout = null,
            int? customer = null,
            string truck = null,
            decimal? gross = null,
            decimal? tare = null,
            decimal? net = null,
            string vtype = null,
            string origin = null,
            string material = null,
            long? per = null,
            string blad = null,
            string facility = null,
            string rateId = null,
            string workorder = null,
            string scaleUOM = null,
            string containerId = null,
            decimal? trackingQty = null,
            string trackingUOM = null,
            string routeNum = null,
            string reference = null)
        {
            // The ticket number is logged so that the matching error entry in the catch can be
            // linked to it.
            LoggingHelper<TalleZa>.LogInformation($"ImportTicket called - Company Code: {companyCode}, Ticket Number: {numb}, URL: {url ?? Globals.V1_TEST_URL}, API Key provided: {!string.IsNullOrEmpty(apiKey)}");

            // The URL is resolved once so that the binding and the endpoint are built from the
            // same address.
            var serviceUrl = url ?? Globals.V1_TEST_URL;
            // CreateBinding chooses the security mode from the scheme, so unlike the fetch methods
            // an http URL works here. It throws UriFormatException on a malformed URL before the
            // try, so that error is not logged by the catch.
            var binding = CreateBinding(serviceUrl);
            var endpointAddress = new EndpointAddress(serviceUrl);
            var client = new WSScaling_UnattendedSoapClient(binding, endpointAddress);

            try
            {
                LoggingHelper<TalleZa>.LogInformation("Creating ticket data table schema");
                // A fresh table is built on every call, so the row added below is the only row
                // sent.
                var dt = getTableSchema();

                // Invariant culture makes the "/" and ":" separators appear literally, whatever
                // the server's culture. Seconds are cut off, not rounded: 14:07:59 becomes
                // "14:07". A missing value becomes an empty string, not DBNull.
                var formattedDatein = datein.HasValue ? datein.Value.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture) : "";
                var formattedTimein = timein.HasValue ? timein.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "";
                var formattedTimeout = timeout.HasValue ? timeout.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "";

                LoggingHelper<TalleZa>.LogInformation($"Adding ticket data row - Number: {numb}, Date: {formattedDatein}, Customer: {customer}, Truck: {truck}, Gross: {gross}, Net: {net}");

                // Values are matched to columns by position, so this list must follow
                // getTableSchema's 23 columns in the same order. Extra values throw
                // ArgumentException. The nullable numbers box to their value type or become
                // DBNull.Value, so the typed columns for customer, gross, tare, net, per and
                // TrackingQty accept them.
                dt.Rows.Add(
                    numb ?? (object)DBNull.Value,
                    formattedDatein,
                    formattedTimein,
                    formattedTimeout,
                    customer ?? (object)DBNull.Value,
                    truck ?? (object)DBNull.Value,
                    gross ?? (object)DBNull.Value,
                    tare ?? (object)DBNull.Value,
                    net ?? (object)DBNull.Value,
                    vtype ?? (object)DBNull.Value,
                    origin ?? (object)DBNull.Value,
                    material ?? (object)DBNull.Value,
                    per ?? (object)DBNull.Value,
                    blad ?? (object)DBNull.Value,
                    facility ?? (object)DBNull.Value,
                    rateId ?? (object)DBNull.Value,
                    workorder ?? (object)DBNull.Value,
                    scaleUOM ?? (object)DBNull.Value,
                    containerId ?? (object)DBNull.Value,
                    trackingQty ?? (object)DBNull.Value,
                    trackingUOM ?? (object)DBNull.Value,
                    routeNum ?? (object)DBNull.Value,
                    reference ?? (object)DBNull.Value
                );

                LoggingHelper<TalleZa>.LogInformation("Converting DataTable to XmlElement array");
                // The filled table is turned into an XmlElement array by an extension helper; that
                // array is the ticket payload sent below.
                var temp = Extensions.WelviNorExtensions.ToXmlElementArray(dt);

                LoggingHelper<TalleZa>.LogInformation($"Calling ImportTicketsAsync WCF service with {temp.Length} XML elements");

                // When apiKey is null, this call falls back to Globals.V2_LAYOUT_TEST_API_KEY, not
                // the V1 production key the fetch methods use. The elements are wrapped in
                // ImportTicketsTickets.Any.
                var response = await client.ImportTicketsAsync(new Credentials() { publicAuthKey = apiKey ?? Globals.V2_LAYOUT_TEST_API_KEY }, companyCode, new ImportTicketsTickets() { Any = temp }).ConfigureAwait(false);

                LoggingHelper<TalleZa>.LogInformation("ImportTicketsAsync WCF service call completed successfully");
                // Set only after the service call returns, so an exception leaves the previous
                // reply in place.
                LastResponse = response;
                LoggingHelper<TalleZa>.LogInformation($"Ticket import completed successfully - Response received for ticket number: {numb}");
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZa>.LogError($"Error in ImportTicket for ticket number {numb}: {ex.Message}");
                // The error log includes the ticket number before the exception is rethrown.
                throw ex;
            }
            finally
            {
                // Same cleanup as the fetch methods: Close only when Opened, and a faulted client
                // is only logged.
                if (client.State == System.ServiceModel.CommunicationState.Opened)
                {
                    client.Close();
                    LoggingHelper<TalleZa>.LogInformation("WCF client closed successfully");
                }
                else if (client.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    LoggingHelper<TalleZa>.LogWarning("WCF client was in faulted state during cleanup");
                }
            }
        }

        /// <summary>
        /// Builds the binding used by ImportTicket. Unlike the fixed bindings in the fetch methods,
        /// it sets buffer and quota limits, timeouts and proxy use, and picks the security mode
        /// from the URL's scheme.
        /// </summary>
        private static BasicHttpBinding CreateBinding(string serviceUrl)
        {
            LoggingHelper<TalleZa>.LogInformation($"Creating WCF binding for service URL: {serviceUrl}");

            // A relative or malformed URL makes the Uri constructor throw, and the exception
            // reaches the caller.
            var uri = new Uri(serviceUrl);
            // MaxBufferSize matches MaxReceivedMessageSize, which WCF requires for buffered
            // transfer. The reader quotas are raised so that long strings and arrays in the reply
            // are not cut off. The pool size is 524288 bytes, that is 512 × 1024.
            var binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = 524288,
                ReaderQuotas =
                {
                    MaxArrayLength = int.MaxValue,
                    MaxStringContentLength = int.MaxValue
                },
                UseDefaultWebProxy = true,
                OpenTimeout = TimeSpan.FromSeconds(30),
                SendTimeout = TimeSpan.FromSeconds(60),
                ReceiveTimeout = TimeSpan.FromMinutes(2)
            };

            // The scheme is compared without regard to case, so "HTTPS" also selects transport
            // security. Any other scheme, http included, gets no security.
            binding.Security.Mode = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? BasicHttpSecurityMode.Transport
                : BasicHttpSecurityMode.None;

            LoggingHelper<TalleZa>.LogInformation($"WCF binding created successfully - Security Mode: {binding.Security.Mode}, Scheme: {uri.Scheme}");

            return binding;
        }

        /// <summary>
        /// Defines the 23 typed columns of the import row. The column order is what ImportTicket's
        /// positional Rows.Add depends on.
        /// </summary>
        private DataTable getTableSchema()
        {
            LoggingHelper<TalleZa>.LogInformation("Creating DataTable schema for ticket import");

            // The table name is part of the data passed to the XML conversion, so renaming it may
            // change what is sent.
            var dt = new DataTable("import");

            dt.Columns.Add("numb", typeof(string));
            dt.Columns.Add("datein", typeof(string));
            dt.Columns.Add("timein", typeof(string));
            dt.Columns.Add("timeout", typeof(string));
            // Typed columns such as int, decimal and long make the DataTable convert or reject
            // values when the row is added; a value that cannot be converted throws there.
            dt.Columns.Add("customer", typeof(int));
            dt.Columns.Add("truck", typeof(string));
            dt.Columns.Add("gross", typeof(decimal));
            dt.Columns.Add("tare", typeof(decimal));
            dt.Columns.Add("net", typeof(decimal));
            dt.Columns.Add("vtype", typeof(string));
            dt.Columns.Add("origin", typeof(string));
            dt.Columns.Add("material", typeof(string));
            // per is a long column, matching ImportTicket's long? parameter.
            dt.Columns.Add("per", typeof(long));
            dt.Columns.Add("blad", typeof(string));
            dt.Columns.Add("facility", typeof(string));
            dt.Columns.Add("rateId", typeof(string));
            dt.Columns.Add("workorder", typeof(string));
            dt.Columns.Add("scaleUOM", typeof(string));
            dt.Columns.Add("containerId", typeof(string));
            // The last four columns are spelled with a capital first letter, unlike the rest. Any
            // change to a name or its position here must also be made in ImportTicket's Rows.Add
            // call.
            dt.Columns.Add("TrackingQty", typeof(decimal));
            dt.Columns.Add("TrackingUOM", typeof(string));
            dt.Columns.Add("RouteNum", typeof(string));
            dt.Columns.Add("Reference", typeof(string));

            // The count logged here should read 23, one column for each value that ImportTicket
            // adds.
            LoggingHelper<TalleZa>.LogInformation($"DataTable schema created successfully with {dt.Columns.Count} columns");

            return dt;
        }
    }
}
