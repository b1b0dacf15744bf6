/*
 * Deserialization target for a JSON body whose isActive field maps to IsActive.
 */
using System.Text.Json.Serialization;

namespace BRIBERIX.Core.Helper.Http
{
    public class ApiKeyValidationResponse
    {
        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; }
    }
}
