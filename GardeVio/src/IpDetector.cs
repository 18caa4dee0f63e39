/*
 * Works out which address to report for an event and roughly where that address is.
 * GetPublicIpAsync uses a valid, non-loopback address supplied by the caller if there is one.
 * Otherwise it asks each lookup service in turn for a plain-text address. If none answers, it
 * picks a local IPv4 address by interface ranking in GetPrivateIp, and returns "Unknown" when that
 * only yields loopback. GetGeoDetailsAsync puts the address into each geo template in turn and
 * returns the first answer that carries a two-letter country code. Both share one static
 * HttpClient and the IsValidIp and IsLocalhostIp checks, and the synchronous wrappers block on the
 * async versions.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GardeVio
{
    /// <summary>
    /// Resolves the address to report for a sign-in and its rough location, trying a list of online
    /// services in order (appSettings PublicIpLookupUrls and GeoLookupUrls) and falling back to local interface data.
    /// </summary>
    public class IpDetector
    {
        /// <summary>
        /// Shared by every instance and every request; its 5-second Timeout is an outer cap above
        /// the 3-second per-request cancellation used in the lookups.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private static readonly Regex _ipRegex;

        static IpDetector()
        {
            _ipRegex = new Regex(@"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$|^([0-9a-fA-F]{1,4}:){7}[0-9a-fA-F]{1,4}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "GardeVio/1.0");
        }

        /// <summary>
        /// Read once per instance, at construction. The setting is split on commas and spaces with
        /// empty pieces dropped, so "a, b" gives two URLs, while a setting that is present but
        /// blank gives an empty list and no service is queried.
        /// </summary>
        private readonly string[] _ipUrls = ConfigurationManager.AppSettings["PublicIpLookupUrls"]?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) ?? new[]
        {
            "https://api.ipify.org",
            "https://ipinfo.io/ip",
            "https://checkip.amazonaws.com",
            "https://icanhazip.com",
            "https://wtfismyip.com/text"
        };

        /// <summary>
        /// Each entry is a composite format string whose {0} is replaced by the address being
        /// looked up; the same splitting rules as the address list apply.
        /// </summary>
        private readonly string[] _geoUrls = ConfigurationManager.AppSettings["GeoLookupUrls"]?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) ?? new[]
        {
            "https://ipinfo.io/{0}/json",
            "http://ip-api.com/json/{0}",
            "https://ipwhois.app/json/{0}",
            "https://api.ipbase.com/v1/json/{0}",
            "https://ipapi.co/{0}/json/"
        };

        /// <summary>
        /// Each service's exception is logged and the next service tried; if the caller's token is
        /// already cancelled, every remaining request fails at once and the method still falls
        /// through to the local-interface step.
        /// </summary>
        public async Task<string> GetPublicIpAsync(string eventSuppliedIp = null, CancellationToken cancellationToken = default)
        {
            // Priority 1: Use event-supplied IP if valid and not localhost
            if (!string.IsNullOrEmpty(eventSuppliedIp) && IsValidIp(eventSuppliedIp) && !IsLocalhostIp(eventSuppliedIp))
            {
                Logger.Log($"Using event-supplied IP: {eventSuppliedIp}");
                return eventSuppliedIp;
            }

            // Priority 2: Query public IP services
            foreach (string url in _ipUrls)
            {
                try
                {
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // Links a 3-second limit to the caller's token so one slow service cannot
                        // use up the whole 5-second client timeout before the loop moves on;
                        // disposing the source after each iteration releases its timer.
                        cts.CancelAfter(TimeSpan.FromSeconds(3));
                        using (var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            // Trimmed so a trailing newline or spaces in the response body do not
                            // end up in the returned address.
                            string text = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                            // A service that answers with a loopback or malformed body is logged
                            // and skipped rather than ending the loop.
                            if (IsValidIp(text) && !IsLocalhostIp(text))
                            {
                                Logger.Log($"Retrieved public IP from {url}: {text}");
                                return text;
                            }
                            Logger.Log($"Invalid IP format received from {url}: {text}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"Public IP request to {url} failed: {ex.Message}");
                }
            }

            // Priority 3: Fallback to local private IP (only if not localhost)
            string privateIp = GetPrivateIp();
            if (!IsLocalhostIp(privateIp))
            {
                Logger.Log($"All public fallbacks failed; using private IP: {privateIp}");
                return privateIp;
            }

            Logger.Log("All public and private IP detections failed; returning Unknown");
            return "Unknown";
        }

        /// <summary>
        /// Returns ("Unknown", "Unknown", 0, 0) without any request for an invalid or loopback
        /// address, and the same tuple when no service yields a two-letter country code.
        /// </summary>
        public async Task<(string countryCode, string countryName, float lat, float lon)> GetGeoDetailsAsync(string ip, CancellationToken cancellationToken = default)
        {
            if (!IsValidIp(ip) || IsLocalhostIp(ip))
            {
                return ("Unknown", "Unknown", 0f, 0f);
            }

            foreach (string urlTemplate in _geoUrls)
            {
                string url = string.Format(urlTemplate, ip);
                try
                {
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        cts.CancelAfter(TimeSpan.FromSeconds(3));
                        using (var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            string payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A body that is not JSON throws here and is handled like a failed
                            // request: it is logged and the next template is tried.
                            JObject obj = JObject.Parse(payload);

                            // Fields absent from a service's response keep these defaults; a code
                            // that never becomes exactly two characters long sends the loop on to
                            // the next service.
                            string countryCode = "Unknown";
                            string countryName = "Unknown";
                            float lat = 0f;
                            float lon = 0f;

                            // Parse country code (e.g. country_code, countryCode, country)
                            if (obj.TryGetValue("country_code", out var codeToken) && codeToken.ToString().Length == 2)
                            {
                                countryCode = codeToken.ToString();
                            }
                            else if (obj.TryGetValue("countryCode", out var codeToken2) && codeToken2.ToString().Length == 2)
                            {
                                countryCode = codeToken2.ToString();
                            }
                            else if (obj.TryGetValue("country", out var codeToken3) && codeToken3.ToString().Length == 2)
                            {
                                // A value in "country" counts as a code only when it is exactly
                                // two characters; a longer value is read below as the country name
                                // instead.
                                countryCode = codeToken3.ToString();
                            }

                            // Parse country name (e.g. country_name, countryName, country)
                            if (obj.TryGetValue("country_name", out var nameToken))
                            {
                                countryName = nameToken.ToString();
                            }
                            else if (obj.TryGetValue("country", out var nameToken2) && nameToken2.ToString().Length > 2)
                            {
                                countryName = nameToken2.ToString();
                            }

                            // Parse Latitude (e.g. latitude, lat, loc)
                            if (obj.TryGetValue("latitude", out var latToken) && latToken.Type != JTokenType.String)
                            {
                                // Only non-string tokens are read here, so a latitude sent as a
                                // JSON string moves on to the next key; a failed parse leaves lat
                                // at 0.
                                float.TryParse(latToken.ToString(), out lat);
                            }
                            else if (obj.TryGetValue("lat", out var latToken2) && latToken2.Type != JTokenType.String)
                            {
                                float.TryParse(latToken2.ToString(), out lat);
                            }
                            else if (obj.TryGetValue("loc", out var locToken))
                            {
                                // Handles a combined "lat,lon" string such as "37.4,-122.1":
                                // parts[0] gives 37.4 here and parts[1] gives -122.1 in the
                                // longitude block, both parsed with the invariant culture so the
                                // dot is the decimal separator.
                                string[] parts = locToken.ToString().Split(',');
                                if (parts.Length == 2)
                                {
                                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat);
                                }
                            }

                            // Parse Longitude (e.g. longitude, lon, loc)
                            if (obj.TryGetValue("longitude", out var lonToken) && lonToken.Type != JTokenType.String)
                            {
                                float.TryParse(lonToken.ToString(), out lon);
                            }
                            else if (obj.TryGetValue("lon", out var lonToken2) && lonToken2.Type != JTokenType.String)
                            {
                                float.TryParse(lonToken2.ToString(), out lon);
                            }
                            else if (obj.TryGetValue("loc", out var locToken))
                            {
                                string[] parts = locToken.ToString().Split(',');
                                if (parts.Length == 2)
                                {
                                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon);
                                }
                            }

                            // Service status checks for ip-api.com
                            if (urlTemplate.Contains("ip-api.com"))
                            {
                                // A response whose status field, once lowercased, is anything but
                                // "success" is discarded by resetting all four values, which sends
                                // the loop to the next service; a response with no status field is
                                // kept.
                                if (obj.TryGetValue("status", out var statusToken) && statusToken.ToString().ToLower() != "success")
                                {
                                    countryCode = "Unknown";
                                    countryName = "Unknown";
                                    lat = 0f;
                                    lon = 0f;
                                }
                            }

                            // For a body {"country":"US","loc":"37.4,-122.1"}, the code is US and
                            // no name key matches because "US" is not longer than two characters,
                            // so the name becomes US too and the result is (US, US, 37.4, -122.1).
                            if (countryCode.Length == 2)
                            {
                                if (countryName == "Unknown" || countryName.Length == 2)
                                {
                                    countryName = countryCode;
                                }

                                Logger.Log($"Geo details for {ip} retrieved from {urlTemplate}: {countryCode} / {countryName} ({lat:F4}, {lon:F4})");
                                return (countryCode, countryName, lat, lon);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"Geo fallback {urlTemplate} failed for {ip}: {ex.Message}");
                }
            }

            Logger.Log($"Geo lookup failed for {ip}: All services exhausted.");
            return ("Unknown", "Unknown", 0f, 0f);
        }

        public static bool IsLocalhostIp(string ip)
        {
            return ip == "127.0.0.1" || ip == "::1";
        }

        public static bool IsValidIp(string ip)
        {
            // A string with a colon passes when it parses as an address, so compressed IPv6 is
            // accepted without regex validation.
            return !string.IsNullOrWhiteSpace(ip) && (_ipRegex.IsMatch(ip) || ip.Contains(":") && IPAddress.TryParse(ip, out _));
        }

        private static string GetPrivateIp()
        {
            try
            {
                var candidates = new System.Collections.Generic.List<(string ip, int priority)>();
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        string desc = (ni.Description ?? "").ToLowerInvariant();
                        string name = (ni.Name ?? "").ToLowerInvariant();

                        // These are substring tests on the lowercased name and description, so any
                        // interface whose text contains "tap" anywhere, for example, counts as
                        // virtual.
                        bool isVirtual = desc.Contains("virtual") || name.Contains("virtual") ||
                                         desc.Contains("wsl") || name.Contains("wsl") ||
                                         desc.Contains("vpn") || name.Contains("vpn") ||
                                         desc.Contains("hyper-v") || name.Contains("hyper-v") ||
                                         desc.Contains("vethernet") || name.Contains("vethernet") ||
                                         desc.Contains("virtualbox") || name.Contains("virtualbox") ||
                                         desc.Contains("vmware") || name.Contains("vmware") ||
                                         desc.Contains("tap") || name.Contains("tap") ||
                                         desc.Contains("tunnel") || name.Contains("tunnel") ||
                                         desc.Contains("pseudo") || name.Contains("pseudo");

                        bool isPhysical = ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                                          ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211;

                        // Physical and not virtual ranks 4, physical but virtual ranks 3, other
                        // non-virtual types rank 2 and the rest rank 1; a wired adapter whose name
                        // contains vethernet ranks 3 and loses to a plain Wi-Fi adapter at 4.
                        int priority = 0;
                        if (isPhysical && !isVirtual) priority = 4;
                        else if (isPhysical && isVirtual) priority = 3;
                        else if (!isPhysical && !isVirtual) priority = 2;
                        else priority = 1;

                        foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                        {
                            // Only IPv4 unicast addresses are collected, so an interface with only
                            // IPv6 addresses adds nothing.
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                !System.Net.IPAddress.IsLoopback(ip.Address))
                            {
                                candidates.Add((ip.Address.ToString(), priority));
                            }
                        }
                    }
                }

                if (candidates.Count > 0)
                {
                    // OrderByDescending is a stable sort, so among equal priorities the address
                    // enumerated first wins.
                    return candidates.OrderByDescending(c => c.priority).First().ip;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error getting private IP: " + ex.Message);
            }
            return "127.0.0.1";
        }

        public string GetPublicIp(string eventSuppliedIp = null)
        {
            try
            {
                return Task.Run(() => GetPublicIpAsync(eventSuppliedIp)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in GetPublicIp: " + ex.Message);
                try
                {
                    return GetPrivateIp();
                }
                catch
                {
                    return "127.0.0.1";
                }
            }
        }

        /// <summary>
        /// Blocks the same way as GetPublicIp and turns any exception into the all-Unknown tuple.
        /// </summary>
        public (string countryCode, string countryName, float lat, float lon) GetGeoDetails(string ip)
        {
            try
            {
                return Task.Run(() => GetGeoDetailsAsync(ip)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in GetGeoDetails: " + ex.Message);
                return ("Unknown", "Unknown", 0f, 0f);
            }
        }
    }
}
