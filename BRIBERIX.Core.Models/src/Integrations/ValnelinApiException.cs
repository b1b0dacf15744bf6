/*
 * Exception for failed Valnelin ERP API calls, carrying an optional raw response body alongside
 * the message.
 */
using System;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations
{
    /// <summary>
    /// Valnelin ERP API Exception
    /// </summary>
    public class ValnelinApiException : Exception
    {
        /// <summary>
        /// Set only by the constructor that takes responseContent; otherwise null.
        /// </summary>
        public string ResponseContent { get; }

        public ValnelinApiException(string message) : base(message)
        {
        }

        public ValnelinApiException(string message, string responseContent) : base(message)
        {
            ResponseContent = responseContent;
        }

        public ValnelinApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
