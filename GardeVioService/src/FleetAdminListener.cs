using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GardeVio.Contracts;
using Newtonsoft.Json.Linq;

namespace GardeVioService
{
    /// <summary>
    /// Admin role: the fleet port 28028. A client (FleetRegistrationService.RegisterWithAdminOnce)
    /// opens TLS 1.2 against the admin certificate (TlsCertificateProvider), writes one line encrypted
    /// with NetworkEncryption (a FleetRegistrationPayload, or the "enroll_token" wrapper around its
    /// fields) and reads one encrypted line back: blocked, removed, pending or the policy JSON.
    /// </summary>
    public class FleetAdminListener
    {
        public const int Port = 28028;

        private const string Blocked = "{\"error\":\"blocked\"}";
        private const string Removed = "{\"error\":\"removed\"}";
        private const string Pending = "{\"status\":\"pending\"}";
        private const string NotAllowed = "{\"error\":\"not_allowed\"}";
        private const string Invalid = "{\"error\":\"invalid\"}";

        private readonly FleetDatabase _fleetDb;
        private Task _listenerTask;

        public FleetAdminListener(FleetDatabase fleetDb)
        {
            _fleetDb = fleetDb;
        }

        public void Start(CancellationToken ct)
        {
            _listenerTask = Task.Run(() => RunListener(ct), ct);
        }

        public void Stop()
        {
            try { _listenerTask?.Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { Logger.Log($"[FleetAdminListener] Error stopping: {ex.Message}"); }
        }

        private async Task RunListener(CancellationToken ct)
        {
            TcpListener listener = null;
            try
            {
                var cert = TlsCertificateProvider.GetOrCreateAdminCertificate(_fleetDb);
                listener = new TcpListener(IPAddress.Any, Port);
                listener.Start();
                using (ct.Register(() => { try { listener.Stop(); } catch { } }))
                {
                    Logger.Log($"[FleetAdminListener] Fleet listener started on port {Port}.");
                    while (!ct.IsCancellationRequested)
                    {
                        TcpClient client;
                        try { client = await listener.AcceptTcpClientAsync(); }
                        catch (Exception) when (ct.IsCancellationRequested) { break; }
                        _ = Task.Run(() => HandleClient(client, cert));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetAdminListener] Fleet listener fatal: {ex.Message}");
            }
            finally
            {
                try { listener?.Stop(); } catch { }
            }
        }

        private async Task HandleClient(TcpClient client, X509Certificate2 cert)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                try
                {
                    await ssl.AuthenticateAsServerAsync(cert, false, SslProtocols.Tls12, false);
                    // The client's StreamWriter puts a UTF-8 BOM first; the reader drops it.
                    var reader = new StreamReader(ssl, Encoding.UTF8);
                    string line = await reader.ReadLineAsync();
                    if (string.IsNullOrEmpty(line)) return;
                    string request = NetworkEncryption.Decrypt(line);
                    if (string.IsNullOrEmpty(request))
                    {
                        Logger.Log("[FleetAdminListener] Message refused: not encrypted with this fleet's key.");
                        return;
                    }

                    string response = Answer(request, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                    var writer = new StreamWriter(ssl, new UTF8Encoding(false)) { AutoFlush = true };
                    await writer.WriteLineAsync(NetworkEncryption.Encrypt(response));
                }
                catch (Exception ex)
                {
                    Logger.Log($"[FleetAdminListener] Client error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Registration and heartbeat alike: a blocked or removed machine is told so; a valid
        /// enrolment token approves the machine into the token's group; an invited machine that
        /// calls in is approved, as is one whose address (reported or seen) was invited, whose invitation
        /// row then goes; a machine seen for the first time gets the RegistrationMode's status.
        /// </summary>
        private string Answer(string request, string remoteAddress)
        {
            var message = JObject.Parse(request);
            var payload = message.ToObject<FleetRegistrationPayload>();
            if (string.IsNullOrEmpty(payload?.MachineId)) return Invalid;
            string machineId = payload.MachineId;

            var existing = _fleetDb.GetMachine(machineId);
            if (existing?.Status == MachineStatus.Blocked) return Blocked;
            if (existing?.Status == MachineStatus.Removed) return Removed;

            string invited = new[] { payload.IpAddress, remoteAddress }.FirstOrDefault(a => !string.IsNullOrEmpty(a) && a != machineId
                && _fleetDb.GetMachineIpOrHostname(a) == a && _fleetDb.GetMachineStatus(a) is MachineStatus.Invited or MachineStatus.Unreachable);
            if (invited != null) _fleetDb.DeleteMachine(invited);

            MachineStatus status;
            string token = (string)message["action"] == "enroll_token" ? (string)message["enroll_token"] : null;
            var (tokenValid, tokenGroup) = string.IsNullOrEmpty(token) ? (false, null) : _fleetDb.ValidateAndConsumeToken(token, machineId);
            if (!string.IsNullOrEmpty(token))
            {
                _fleetDb.AppendAuditLog(tokenValid ? "enroll_token_accepted" : "enroll_token_refused", machineId, Environment.UserName, null);
                Logger.Log($"[FleetAdminListener] Enrolment token from {machineId} {(tokenValid ? "accepted" : "refused")}.");
            }

            if (tokenValid)
            {
                status = MachineStatus.Approved;
                payload.GroupName = tokenGroup;
            }
            else if (existing == null && invited == null)
            {
                var mode = _fleetDb.GetAdminPolicy().RegistrationMode;
                if (mode == RegistrationMode.AllowlistOnly) return NotAllowed;
                status = mode == RegistrationMode.AutoApprove ? MachineStatus.Approved : MachineStatus.Pending;
            }
            else if (invited != null || existing.Status == MachineStatus.Invited || existing.Status == MachineStatus.Unreachable)
                status = MachineStatus.Approved;
            else
                status = existing.Status;

            payload.Status = status;
            _fleetDb.UpsertMachinePayload(payload);
            if (existing?.Status != status) _fleetDb.SetMachineStatus(machineId, status);
            if (tokenValid && existing != null) _fleetDb.SetMachineGroup(machineId, tokenGroup);

            if (status == MachineStatus.Pending) return Pending;
            payload.ForwardedEvents?.ForEach(e => _fleetDb.InsertFleetEvent(JObject.FromObject(e).ToObject<GardeVio.LoginEvent>(), machineId));
            return _fleetDb.SerializePolicyForTransmission();
        }
    }
}
