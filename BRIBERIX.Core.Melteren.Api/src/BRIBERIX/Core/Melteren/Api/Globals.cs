/*
 * Globals loads its settings once, in the static constructor, from an environment-specific JSON
 * file in the application base directory. A local file can be layered on top of it. The properties
 * backed by settings read that configuration on every access, so they reflect file reloads. The
 * remaining fields are fixed endpoint and code values that callers share.
 */
using BRIBERIX.Core.Helper;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIBERIX.Core.Melteren.Api
{
    public static class Globals
    {
        /// <summary>
        /// The first use of any Globals member triggers the load. If the required file is missing,
        /// that first access fails with a type initialization error.
        /// </summary>
        private static readonly IConfigurationRoot _configuration;
        public static string V2_LAYOUT_TEST_API_KEY = "YOUR_V2_LAYOUT_TEST_API_KEY";
        public static string V1_LAYOUT_PROD_API_KEY = "YOUR_V1_LAYOUT_PROD_API_KEY";
        public static string V2_LAYOUT_PROD_API_KEY = "YOUR_V2_LAYOUT_PROD_API_KEY";

        public static string ARLINGTON_COMPANYCODE = "TT";
        public static string SOLDELIA_COMPANYCODE = "YO";

        /// <summary>
        /// use URL link inside all END require APIKey
        /// </summary>
        public static string V1_URL = "https://portal.scaling.example/Unattended/WSScaling_Unattended/WSScaling_Unattended.asmx";
        public static string V2_URL = "https://portal.scaling.example/Unattended_V2/WSScaling_Unattended/WSScaling_Unattended.asmx";
        public static string V1_TEST_URL = "https://portal.scaling.example/Unattended_test/WSScaling_Unattended/WSScaling_Unattended.asmx";
        static Globals()
        {
            // If the variable is unset, the Development settings are used.
            string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Development";
            bool useLocalSettings = Environment.GetEnvironmentVariable("USE_LOCAL_SETTINGS")?.ToLower() == "true";
            // For example, "Production" maps to "prod" and loads appsettings-prod.json. Any
            // unrecognised name, such as "Staging", falls back to the dev file.
            string configPrefix = environment.ToLower() switch
            {
                "development" or "dev" => "dev",
                "production" or "prod" => "prod",
                _ => "dev"
            };

            var builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile($"appsettings-{configPrefix}.json", optional: false, reloadOnChange: true);

            // The local file is added last, so its keys override the environment file. It is
            // optional and may be absent.
            if (useLocalSettings)
            {
                builder.AddJsonFile("appsettings-local.json", optional: true, reloadOnChange: true);
            }

            _configuration = builder.Build();
            // The service address comes from the settings file when it names one.
            V1_TEST_URL = _configuration[nameof(V1_TEST_URL)] ?? V1_TEST_URL;
        }

        public static IConfigurationRoot Configuration => _configuration;
        /// <summary>
        /// The default company code of the fetch methods, read from the "MIBETRO_COMPANYCODE"
        /// setting on every access.
        /// </summary>
        public static string MIBETRO_COMPANYCODE => Configuration[nameof(MIBETRO_COMPANYCODE)];
        /// <summary>
        /// The section is rebound on each access. An absent section yields an empty list rather
        /// than null.
        /// </summary>
        public static List<CompanyCode> CompanyCodeList => Configuration.GetSection("CompanyCodeList").Get<List<CompanyCode>>() ?? new List<CompanyCode>();
        /// <summary>
        /// A new dictionary is built on each call. ToDictionary throws if two entries share a Key
        /// or if a Key is null.
        /// </summary>
        public static Dictionary<string, string> CompanyCodeDictionary => CompanyCodeList.ToDictionary(c => c.Key, c => c.Code);
    }
}
