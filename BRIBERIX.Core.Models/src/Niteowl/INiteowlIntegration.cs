namespace BRIBERIX.Core.Models.Niteowl;

/// <summary>
/// Every apiKey and url parameter is optional and defaults to null.
/// </summary>
public interface INiteowlIntegration
{
    Task<INiteowlCustomerResult> GetCustomers(string apiKey = null, string url = null);
    Task<INiteowlOriginCodeResult> GetOriginCodes(string apiKey = null, string url = null);
    Task<INiteowlContractDetailsResult> GetContractDetails(int contractId, string apiKey = null, string url = null);
    Task<INiteowlContractResult> GetContracts(string apiKey = null, string url = null);
    Task<INiteowlContainerResult> GetContainers(string apiKey = null, string url = null);
    Task<INiteowlFacilityCodeResult> GetFacilityCodes(string apiKey = null, string url = null);
    Task<INiteowlVehicleResults> GetVehicles(string apiKey = null, string url = null);
    Task<INiteowlWasteGeneratorCodeResults> GetWasteGeneratorCodes(string apiKey = null, string url = null);

    /// <summary>
    /// Sends one ticket for a company code; every ticket field is optional, so callers pass only
    /// the fields they have, by name.
    /// </summary>
    Task ImportTicket(string companyCode, string apiKey = null, string url = null, string numb = null,
        DateTime? datein = null, DateTime? timein = null, DateTime? timeout = null, int? customer = null,
        string truck = null, decimal? gross = null, decimal? tare = null, decimal? net = null,
        string vtype = null, string origin = null, string material = null, long? per = null,
        string blad = null, string facility = null, string rateId = null, string workorder = null,
        string scaleUOM = null, string containerId = null, decimal? trackingQty = null, string trackingUOM = null,
        string routeNum = null,
        string reference = null);
}
