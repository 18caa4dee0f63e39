using System;
using System.Configuration;
using System.Net.Http;

namespace GardeVio
{
    /// <summary>
    /// One shared HttpClient for the licence server and the network checks. Its base address is
    /// the licence server, read from the appSettings key "LicenseServerBaseUrl" of the app's
    /// .exe.config; relative request paths (license-activator.php, ...) resolve against it.
    /// </summary>
    public static class LicenseHttpClient
    {
        private const string DefaultLicenseServerBaseUrl = "https://services.licensing.example/";

        public static HttpClient Instance { get; } = new HttpClient
        {
            BaseAddress = new Uri(ReadBaseUrl()),
            Timeout = TimeSpan.FromSeconds(30)
        };

        private static string ReadBaseUrl()
        {
            string url = ConfigurationManager.AppSettings["LicenseServerBaseUrl"];
            if (string.IsNullOrWhiteSpace(url)) url = DefaultLicenseServerBaseUrl;
            return url.EndsWith("/") ? url : url + "/";
        }
    }
}
