using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Models;
using static BRIBERIX.Core.Models.AgentTypesEnum;
using System.Runtime.InteropServices;

namespace BRIBERIX.Core.Agent.Runtime
{
    public class QueryDeviceItems
    {
        public QueryDeviceItems(string agentHash) => AgentHash = agentHash;

        public string AgentHash { get; }

        public async Task QueryAndSaveInformation()
        {
            var agentExtInformation = new AgentInfoExt
            {
                AgentHash = AgentHash,
            };
            agentExtInformation.SetType(AgentTypes.Client);
            // Client is set first, then the detected type. On platforms other than Windows and
            // Linux the detected type is Client as well.
            agentExtInformation.SetType(QueryOperatingSystem());

            await HttpHelper.SaveAgentInfoEx(agentExtInformation);
        }

        #region Private Methods
        private AgentTypes QueryOperatingSystem()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return AgentTypes.Windows;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Android is only probed on the Linux branch.
                if (IsAndroid())
                    return AgentTypes.Android;

                return AgentTypes.Linux;
            }

            return AgentTypes.Client;
        }

        private bool IsAndroid()
        {
            try
            {
                // Check for common Android environment variables
                var androidRoot = Environment.GetEnvironmentVariable("ANDROID_ROOT");
                var androidData = Environment.GetEnvironmentVariable("ANDROID_DATA");

                // Cheapest checks run first: environment variables, then directories, then
                // build.prop. Any single match counts.
                if (!string.IsNullOrEmpty(androidRoot) || !string.IsNullOrEmpty(androidData))
                {
                    return true;
                }

                // Check for Android-specific directory structure
                if (Directory.Exists("/system/bin") && Directory.Exists("/data"))
                {
                    return true;
                }

                // Check for Android's build.prop file
                if (File.Exists("/system/build.prop"))
                {
                    return true;
                }

                return false;
            }
            catch
            {
                // A failing probe, such as denied file access, counts as not Android.
                return false;
            }
        }
        #endregion
    }
}
