using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Drawing;
using QRCoder;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Configuration;

namespace GardeVio.Services
{
    public class QrLinkingService
    {
        private const string DefaultServiceUrl = "https://api.notify-backend.example/service-app-push-notification.php";

        // The notify backend's address: the appSettings key "NotifyBackendUrl" of the app's
        // .exe.config, else the backend's own.
        private static readonly string ServiceUrl = string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["NotifyBackendUrl"])
            ? DefaultServiceUrl : ConfigurationManager.AppSettings["NotifyBackendUrl"].Trim();

        public class QrSessionResult
        {
            public bool Success { get; set; }
            public string SessionId { get; set; }
            public string Message { get; set; }
            public bool LimitReached { get; set; }
        }

        public class LinkedDevice
        {
            [JsonProperty("device_name")]
            public string DeviceName { get; set; }
            [JsonProperty("created_at")]
            public string CreatedAt { get; set; }
            [JsonProperty("fcm_token")]
            public string FcmToken { get; set; }
            [JsonProperty("device_type")]
            public string DeviceType { get; set; }
        }

        private readonly HttpClient _httpClient;

        public QrLinkingService()
        {
            // One HttpClient is kept for the service's lifetime and reused for every call instead
            // of being created per request.
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Each call produces a new random 256-bit key, Base64 encoded (44 characters), meant to
        /// travel inside the QR payload.
        /// </summary>
        public string GenerateAesKey()
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateKey();
                return Convert.ToBase64String(aes.Key);
            }
        }

        public async Task<QrSessionResult> InitSessionAsync(string email, string deviceId)
        {
            try
            {
                var payload = new { email, device_id = deviceId };
                var content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(
                    ServiceUrl + "?action=init_qr_session", content);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Log($"InitSessionAsync failed: {response.StatusCode} - {body}");
                    return new QrSessionResult { Success = false, Message = "Server error" };
                }

                dynamic json = JsonConvert.DeserializeObject(body);
                if (json.status == "success")
                {
                    return new QrSessionResult
                    {
                        Success = true,
                        SessionId = json.session_id
                    };
                }
                // A limit_reached reply is flagged separately so the caller can tell a full device
                // quota apart from a server or network failure.
                if (json.status == "limit_reached")
                {
                    return new QrSessionResult
                    {
                        Success = false,
                        LimitReached = true,
                        Message = json.message
                    };
                }
                Logger.Log($"InitSessionAsync error: {json.message}");
                return new QrSessionResult { Success = false, Message = (string)json.message };
            }
            catch (Exception ex)
            {
                Logger.Log($"InitSessionAsync exception: {ex.Message}");
                return new QrSessionResult { Success = false, Message = ex.Message };
            }
        }

        public async Task<List<LinkedDevice>> GetLinkedDevicesAsync(string email, string serialKey)
        {
            try
            {
                // Null email or serial key becomes an empty query value rather than throwing,
                // unlike GetLinkedDeviceCountAsync, whose email escape throws on null and drops to
                // the list fallback.
                var url = $"{ServiceUrl}?action=get_license_info&email={Uri.EscapeDataString(email ?? string.Empty)}&serial_key={Uri.EscapeDataString(serialKey ?? string.Empty)}";
                var response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(body);

                    // Any reply other than success with a device list falls through to an empty
                    // list, so callers cannot tell "no devices" from a failed request.
                    if (json.status == "success" && json.linked_devices != null)
                    {
                        // Round-tripping the dynamic token through JSON lets the JsonProperty
                        // names on LinkedDevice map the snake_case fields onto typed objects.
                        return JsonConvert.DeserializeObject<List<LinkedDevice>>(
                            JsonConvert.SerializeObject(json.linked_devices));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetLinkedDevicesAsync error: " + ex.Message);
            }

            return new List<LinkedDevice>();
        }

        public async Task<(int count, int max)> GetLinkedDeviceCountAsync(string email, string serialKey)
        {
            try
            {
                string sk = serialKey ?? string.Empty;
                var url = $"{ServiceUrl}?action=get_license_info&email={Uri.EscapeDataString(email)}&serial_key={Uri.EscapeDataString(sk)}";
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(body);
                    if (json != null && (string)json.status == "success")
                    {
                        // A missing linked_device_count counts as 0 and a missing
                        // max_linked_devices defaults to 5, so a partial success reply still
                        // yields a usable pair.
                        int count = (int)(json.linked_device_count ?? 0);
                        int max = (int)(json.max_linked_devices ?? 5);
                        return (count, max);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[QrLinking] GetLinkedDeviceCountAsync: {ex.Message}");
            }

            // Fallback: parse from linked_devices list
            var list = await GetLinkedDevicesAsync(email, serialKey ?? string.Empty);
            // This fallback runs on any failure above, including a non-success status; the real
            // limit is unknown here, so 5 is assumed to match the default above.
            return (list.Count, 5);
        }

        public async Task<bool> DelinkDeviceAsync(string email, string fcmToken)
        {
            try
            {
                var payload = new { email = email, fcm_token = fcmToken };
                var content = new StringContent(JsonConvert.SerializeObject(payload),
                                                Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(ServiceUrl + "?action=delink_token", content);
                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(body);
                    // Only a 2xx reply whose status is "success" counts as unlinked; every other
                    // outcome, including exceptions, returns false.
                    return json.status == "success";
                }
            }
            catch (Exception ex)
            {
                Logger.Log("DelinkDeviceAsync error: " + ex.Message);
            }
            return false;
        }

        public async Task<(string status, string deviceName)> CheckSessionStatusAsync(string sessionId)
        {
            try
            {
                // The session id is inserted without URL escaping, so it must already be safe as a
                // query value.
                string url = $"{ServiceUrl}?action=check_qr_status&session_id={sessionId}";
                var response = await _httpClient.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // A non-success HTTP status returns "error" before the body is parsed, so
                    // server error pages never reach the JSON reader.
                    return ("error", null);
                }

                dynamic json = JsonConvert.DeserializeObject(body);
                string status = (string)json.status;
                string deviceName = (string)json.device_name;

                return (status, deviceName);
            }
            catch
            {
                // Any exception, including a malformed body, is reported as "error" so a polling
                // caller sees one failure value and never has to catch.
                return ("error", null);
            }
        }

        public Bitmap GenerateQrCode(string email, string aesKey, string sessionId)
        {
            // The phone receives the key, session, machine name and serial key in one JSON object;
            // a null serial key is sent as an empty string so the field is always present.
            var payload = new
            {
                email = email,
                aes_key = aesKey,
                session_id = sessionId,
                device_name = Environment.MachineName,
                serial_key = LicenseManager.GetSerialKey() ?? ""
            };

            string jsonPayload = JsonConvert.SerializeObject(payload);

            // Error correction level Q tolerates roughly a quarter of the code being damaged or
            // obscured, at the cost of a denser symbol.
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(jsonPayload, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData))
            {
                // Each module is drawn 20 pixels wide, so the bitmap size grows with the payload
                // length; the caller owns and must dispose the returned Bitmap.
                return qrCode.GetGraphic(20);
            }
        }
    }
}
