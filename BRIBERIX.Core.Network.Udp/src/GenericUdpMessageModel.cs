/*
 * Plain data object with three settable strings: an action, an agent hash and message text.
 */
using System.Text.Json.Serialization;

namespace BRIBERIX.Core.Network.Udp
{
    public class GenericUdpMessageModel
    {
        public string Action { get; set; }

        public string AgentHash { get; set; }

        public string Message { get; set; }

    }


}
