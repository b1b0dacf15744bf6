/*
 * Shapes for System.Text.Json deserialization. The JsonPropertyName attributes bind camelCase
 * keys, so a top-level "results" array fills Results with one Result per element.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace BRIBERIX.Core.Models.Finance.PayJunctionApiModels;

public class Result
{
    [JsonPropertyName("serialNumber")]
    public string SerialNumber { get; set; }

    [JsonPropertyName("smartTerminalId")] 
    public string SmartTerminalId { get; set; }

    [JsonPropertyName("nickName")] 
    public string NickName { get; set; }

    [JsonPropertyName("created")]
    public DateTime Created { get; set; }
}

public class PJSmartTerminalResponseModel
{
    [JsonPropertyName("results")]
    public List<Result> Results { get; set; }
}
