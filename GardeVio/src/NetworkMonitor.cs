/*
 * Decides whether the machine can reach the internet, and builds a text report of its network
 * interfaces and public location. Connectivity is checked in layers: a network interface must be
 * available, then a ping to the configured target must succeed. Only if the ping fails is an HTTP
 * GET sent to the configured test URL through the shared LicenseHttpClient instance.
 * IsNetworkAvailable runs that check synchronously, IsNetworkAvailableWithRetry repeats it on a
 * fixed interval, and GetNetworkInfo uses it to decide whether to call the location lookup. Each
 * path catches and logs its exceptions, returning false or a fallback string instead of throwing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GardeVio.Contracts;

namespace GardeVio
{
    public class NetworkMonitor
    {
        // Addresses checked and called, from the .exe.config appSettings (defaults: the public ones).
        private static readonly string PingTarget = ConfigurationManager.AppSettings["PingTarget"] ?? "8.8.8.8";
        private static readonly string ConnectivityTestUrl = ConfigurationManager.AppSettings["ConnectivityTestUrl"] ?? "https://www.msftconnecttest.com/connecttest.txt";
        private static readonly string LocationLookupUrl = ConfigurationManager.AppSettings["LocationLookupUrl"] ?? "https://ip-api.com/json";

        /// <summary>
        /// Returns true as soon as the ping succeeds; the HTTP request is tried only after a failed
        /// or throwing ping, and it counts as success only with a 2xx status. timeoutMs cancels
        /// only the HTTP request. The ping uses its own fixed 2000 ms timeout and blocks the
        /// calling thread because it uses the synchronous Send.
        /// </summary>
        private static async Task<bool> CheckInternetAsync(string testUrl = "https://www.msftconnecttest.com/connecttest.txt", int timeoutMs = 4000)
        {
            Logger.Log("Checking internet connectivity...");

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Log("No network interfaces available");
                return false;
            }

            try
            {
                using (var ping = new Ping())
                {
                    // A ping that throws is caught below and treated like a failed reply, so the
                    // HTTP check still runs.
                    var reply = ping.Send(PingTarget, 2000);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        Logger.Log($"Ping to {PingTarget} successful");
                        return true;
                    }
                    else
                    {
                        Logger.Log($"Ping to {PingTarget} failed: {reply?.Status}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Ping failed: " + ex.Message);
            }

            try
            {
                Logger.Log("Attempting HTTP connectivity check to " + testUrl + "...");
                // The token source cancels after timeoutMs; a cancelled or failed request lands in
                // the catch below and yields false.
                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    var response = await LicenseHttpClient.Instance.GetAsync(testUrl, cts.Token).ConfigureAwait(false);
                    bool success = response.IsSuccessStatusCode;
                    Logger.Log(success
                        ? "HTTP connectivity check successful"
                        : $"HTTP connectivity check failed with status: {response.StatusCode}");
                    return success;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("HTTP connectivity check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Blocks the caller until CheckInternetAsync finishes, which can take about the 2000 ms
        /// ping plus the 4000 ms HTTP timeout, and turns any exception from it into false.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            Logger.Log("Checking network and internet connectivity...");
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Log("No network interfaces available");
                return false;
            }
            bool internet;
            try
            {
                internet = CheckInternetAsync(ConnectivityTestUrl, 4000).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Log("Internet check threw: " + ex.Message);
                internet = false;
            }
            Logger.Log(internet
                ? "Network and internet connectivity confirmed"
                : "Internet connectivity not available");
            return internet;
        }

        /// <summary>
        /// Checks once, then sleeps 5000 ms and checks again while the summed sleep time is below
        /// timeoutMs. Only sleeps are counted, not time spent inside each check, so the total wait
        /// can overshoot. With timeoutMs 12000, retries come after 5000, 10000 and 15000 ms of
        /// sleep, three in all. A timeoutMs of zero or less gives only the first check.
        /// </summary>
        public bool IsNetworkAvailableWithRetry(int timeoutMs)
        {
            Logger.Log("Checking network and internet availability with retry...");
            if (IsNetworkAvailable()) { Logger.Log("Network and internet available on first try"); return true; }

            const int intervalMs = 5000;
            int elapsed = 0;
            while (elapsed < timeoutMs)
            {
                Logger.Log($"Retrying network check... Elapsed: {elapsed}ms");
                System.Threading.Thread.Sleep(intervalMs);
                elapsed += intervalMs;
                if (IsNetworkAvailable()) { Logger.Log("Network and internet available after retry"); return true; }
            }

            Logger.Log("Network or internet unavailable after all retries");
            return false;
        }

        /// <summary>
        /// Lists only interfaces whose status is Up, with every unicast address they carry, IPv4
        /// and IPv6 alike; an Up interface with no unicast addresses prints "IP: None".
        /// </summary>
        public string GetNetworkInfo()
        {
            try
            {
                Logger.Log("Collecting network information...");
                var sb = new StringBuilder();
                sb.AppendLine("Network Interfaces:");
                sb.AppendLine("------------------");
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (interfaces == null || interfaces.Length == 0)
                {
                    sb.AppendLine("No network interfaces found");
                }
                else
                {
                    foreach (var ni in interfaces)
                    {
                        if (ni.OperationalStatus == OperationalStatus.Up)
                        {
                            sb.AppendLine($"Interface: {ni.Name}");
                            var ipProps = ni.GetIPProperties();
                            var uniAddrs = ipProps.UnicastAddresses;
                            if (uniAddrs == null || uniAddrs.Count == 0)
                            {
                                sb.AppendLine("  IP: None");
                            }
                            else
                            {
                                foreach (var ip in uniAddrs)
                                {
                                    if (ip.Address != null)
                                    {
                                        sb.AppendLine($"  IP: {ip.Address}");
                                    }
                                }
                            }
                        }
                    }
                }

                sb.AppendLine();
                sb.AppendLine("Location Information:");
                sb.AppendLine("--------------------");

                // The location request is made only after a fresh connectivity check, which adds
                // its own ping and possibly HTTP delay before the lookup.
                if (IsNetworkAvailable())
                {
                    try
                    {
                        Logger.Log($"Fetching location data from {LocationLookupUrl}...");
                        string locationJson = LicenseHttpClient.Instance
                            .GetStringAsync(LocationLookupUrl)
                            .GetAwaiter().GetResult();
                        var locationData = JObject.Parse(locationJson);
                        // The response must carry status "success"; any other value, or no status
                        // field, takes the unavailable branch.
                        if (locationData["status"]?.ToString() == "success")
                        {
                            // A field absent from the JSON indexes to null, which the ?? operator
                            // replaces with "Unknown".
                            sb.AppendLine($"Public IP: {locationData["query"] ?? "Unknown"}");
                            sb.AppendLine($"Country:   {locationData["country"] ?? "Unknown"}");
                            sb.AppendLine($"Region:    {locationData["regionName"] ?? "Unknown"}");
                            sb.AppendLine($"City:      {locationData["city"] ?? "Unknown"}");
                            sb.AppendLine($"ZIP:       {locationData["zip"] ?? "Unknown"}");
                            sb.AppendLine($"ISP:       {locationData["isp"] ?? "Unknown"}");
                            sb.AppendLine($"Timezone:  {locationData["timezone"] ?? "Unknown"}");
                        }
                        else
                        {
                            Logger.Log("Location API returned non-success status");
                            sb.AppendLine("Location data unavailable");
                        }
                    }
                    catch (Exception locEx)
                    {
                        Logger.Log("Failed to fetch/parse location data: " + locEx.Message);
                        sb.AppendLine("Location data unavailable");
                    }
                }
                else
                {
                    Logger.Log("Skipped location data fetch: no network or internet");
                    sb.AppendLine("Location data unavailable – no network or internet");
                }

                Logger.Log("Network information collected.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any failure outside the location block, such as while reading interfaces,
                // discards the partial report and returns this fixed text.
                Logger.Log("Network info failed: " + ex.Message);
                return "Network Information: Unavailable";
            }
        }
    }
}
