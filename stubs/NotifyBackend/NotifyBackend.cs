// Stand-in for the push notify backend the app reaches through QrLinkingService (appSetting
// NotifyBackendUrl), listening on 127.0.0.1. It keeps, in memory, the QR linking sessions the app
// opens and the phones linked to each account email, and answers from them:
//   POST ?action=init_qr_session {email, device_id}    -> {status:"success", session_id} or {status:"limit_reached", message}
//   GET  ?action=check_qr_status&session_id=           -> {status:"pending"|"linked", device_name} or {status:"not_found"}
//   GET  ?action=get_license_info&email=&serial_key=   -> {status:"success", linked_devices[], linked_device_count, max_linked_devices}
//   POST ?action=delink_token {email, fcm_token}        -> {status:"success"} or {status:"not_found", message}
// and, for the phone that scanned the code (the QR payload's session_id):
//   POST ?action=link_qr_session {session_id, device_name, device_type, fcm_token} -> {status:"success"}
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;

namespace NotifyBackendStandIn
{
    public sealed class NotifyBackend : IDisposable
    {
        public const int MaxLinkedDevices = 5;

        private sealed class Session
        {
            public string Id, Email, DeviceId, LinkedDeviceName;
        }

        private sealed class Device
        {
            [JsonProperty("device_name")] public string DeviceName;
            [JsonProperty("created_at")] public string CreatedAt;
            [JsonProperty("fcm_token")] public string FcmToken;
            [JsonProperty("device_type")] public string DeviceType;
        }

        private readonly LoopbackHttpServer _http;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, List<Device>> _devices = new Dictionary<string, List<Device>>(StringComparer.OrdinalIgnoreCase);

        public NotifyBackend(int port)
        {
            _http = new LoopbackHttpServer(port, "notify stand-in", Handle);
        }

        public string BaseUrl => _http.BaseUrl;

        /// <summary>The address the app's NotifyBackendUrl setting names.</summary>
        public string ServiceUrl => BaseUrl + "service-app-push-notification.php";

        /// <summary>The session ids opened so far, oldest first.</summary>
        public IReadOnlyList<string> SessionIds
        {
            get { lock (_lock) return _sessions.Keys.ToList(); }
        }

        public void Start() => _http.Start();

        public void Dispose() => _http.Dispose();

        private void Handle(HttpListenerContext ctx)
        {
            NameValueCollection query = ctx.Request.QueryString;
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JObject json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

            switch (query["action"])
            {
                case "init_qr_session": Reply(ctx, InitSession((string)json["email"], (string)json["device_id"])); break;
                case "check_qr_status": Reply(ctx, CheckStatus(query["session_id"])); break;
                case "get_license_info": Reply(ctx, LicenseInfo(query["email"])); break;
                case "delink_token": Reply(ctx, Delink((string)json["email"], (string)json["fcm_token"])); break;
                case "link_qr_session":
                    Reply(ctx, Link((string)json["session_id"], (string)json["device_name"], (string)json["device_type"], (string)json["fcm_token"]));
                    break;
                default:
                    Reply(ctx, new { status = "error", message = "Unknown action" }, 404);
                    break;
            }
        }

        private object InitSession(string email, string deviceId)
        {
            if (string.IsNullOrWhiteSpace(email))
                return new { status = "error", message = "An account email is required." };
            lock (_lock)
            {
                if (DevicesOf(email).Count >= MaxLinkedDevices)
                    return new { status = "limit_reached", message = $"This account already has {MaxLinkedDevices} linked devices. Unlink one to add another." };
                var session = new Session { Id = Guid.NewGuid().ToString("N"), Email = email, DeviceId = deviceId };
                _sessions[session.Id] = session;
                Console.WriteLine($"[notify stand-in] QR session {session.Id} opened for {email} ({deviceId})");
                return new { status = "success", session_id = session.Id };
            }
        }

        private object CheckStatus(string sessionId)
        {
            lock (_lock)
            {
                if (sessionId == null || !_sessions.TryGetValue(sessionId, out var session))
                    return new { status = "not_found", message = "Unknown session." };
                return session.LinkedDeviceName == null
                    ? (object)new { status = "pending" }
                    : new { status = "linked", device_name = session.LinkedDeviceName };
            }
        }

        private object LicenseInfo(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return new { status = "error", message = "An account email is required." };
            lock (_lock)
            {
                var list = DevicesOf(email);
                return new { status = "success", linked_devices = list.ToList(), linked_device_count = list.Count, max_linked_devices = MaxLinkedDevices };
            }
        }

        private object Delink(string email, string fcmToken)
        {
            lock (_lock)
            {
                int removed = string.IsNullOrEmpty(email) ? 0 : DevicesOf(email).RemoveAll(d => d.FcmToken == fcmToken);
                if (removed == 0)
                    return new { status = "not_found", message = "No such device is linked to this account." };
                Console.WriteLine($"[notify stand-in] device unlinked from {email}");
                return new { status = "success" };
            }
        }

        private object Link(string sessionId, string deviceName, string deviceType, string fcmToken)
        {
            lock (_lock)
            {
                if (sessionId == null || !_sessions.TryGetValue(sessionId, out var session))
                    return new { status = "not_found", message = "Unknown session." };
                if (session.LinkedDeviceName != null)
                    return new { status = "error", message = "This code was already used." };
                var list = DevicesOf(session.Email);
                if (list.Count >= MaxLinkedDevices)
                    return new { status = "limit_reached", message = "Device limit reached." };
                session.LinkedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Phone" : deviceName;
                list.Add(new Device
                {
                    DeviceName = session.LinkedDeviceName,
                    DeviceType = deviceType ?? "android",
                    FcmToken = string.IsNullOrEmpty(fcmToken) ? Guid.NewGuid().ToString("N") : fcmToken,
                    CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
                Console.WriteLine($"[notify stand-in] {session.LinkedDeviceName} linked to {session.Email}");
                return new { status = "success" };
            }
        }

        private List<Device> DevicesOf(string email)
        {
            if (!_devices.TryGetValue(email, out var list))
                _devices[email] = list = new List<Device>();
            return list;
        }

        private static void Reply(HttpListenerContext ctx, object body, int status = 200)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
