/*
 * Newtonsoft.Json types for the JSON bodies of a remote API: a generic success envelope whose data
 * payload is typed by T, optional paging metadata, and a separate error body. Each property binds
 * to a snake_case JSON key through JsonProperty, so renaming a C# property leaves the wire format
 * unchanged.
 */
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations
{
    public class ValnelinApiResponse<T>
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Starts as an empty list, so it stays non-null when the payload omits "errors".
        /// </summary>
        [JsonProperty("errors")]
        public List<string> Errors { get; set; } = new List<string>();

        [JsonProperty("pagination")]
        public ValnelinPagination Pagination { get; set; }
    }

    public class ValnelinPagination
    {
        [JsonProperty("current_page")]
        public int CurrentPage { get; set; }

        [JsonProperty("per_page")]
        public int PerPage { get; set; }

        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("total_pages")]
        public int TotalPages { get; set; }

        [JsonProperty("has_next")]
        public bool HasNext { get; set; }

        [JsonProperty("has_previous")]
        public bool HasPrevious { get; set; }
    }

    public class ValnelinErrorResponse
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("details")]
        public Dictionary<string, object> Details { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }
    }
}
