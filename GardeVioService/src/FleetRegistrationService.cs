/*
 * Keeps a client machine registered with an admin machine and lets the admin machine reach it. On
 * client machines, one background loop regularly sends an encrypted registration payload over TCP
 * and stores the policy the admin sends back. A TCP listener on the same machine accepts one-line
 * encrypted commands that can set or clear the admin machine, wake the loop early, or ask for a
 * reply. On admin machines, a separate loop queues alerts for machines that the fleet database
 * reports as offline. The loops share one cancellation source, one wake semaphore and a set of
 * values under a single HKLM key, where AdminMachineLocked, set after a policy is accepted,
 * decides whether enroll pings are obeyed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GardeVio;
using GardeVio.Contracts;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;
using System.IO;

namespace GardeVioService
{
    public class FleetRegistrationService
    {
        private readonly SessionManager _sessionManager;
        private readonly EventOutbox _outbox;
        private readonly AdminPolicyReader _policyReader;
        private readonly FleetDatabase _fleetDb;
        private Task _loopTask;
        private Task _enrollmentListenerTask;
        /// <summary>
        /// Start always creates a new source, while StartAdminMonitor reuses an existing one. When
        /// Start runs first, a single Cancel in Stop ends the client loops and the offline monitor
        /// together.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _offlineMonitorTask;

        /// <summary>
        /// Every registry value this class reads or writes (InstallRole, AdminMachine, GroupName,
        /// EnrollToken, AdminMachineLocked, FleetEventsForwardedUntil) sits under this key in HKLM.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\GardeVio";

        public FleetRegistrationService(SessionManager sessionManager, EventOutbox outbox, AdminPolicyReader policyReader, FleetDatabase fleetDb)
        {
            _sessionManager = sessionManager;
            _outbox = outbox;
            _policyReader = policyReader;
            _fleetDb = fleetDb;
        }

        public void Start(CancellationToken cancellationToken)
        {
            // IMPORTANT: Only Client role does outbound registration.
            if (!AdminRoleDetector.IsClientRole())
            {
                Logger.Log("[FleetRegistrationService] Not a Client Node; skipping client registration loop.");
                return;
            }

            // A missing network key is only logged; the loops below still start.
            if (!NetworkEncryption.IsConfigured())
            {
                Logger.Log("[FleetRegistrationService] WARNING: FleetNetworkKey not configured. Fleet communication will fail.");
            }

            // The source is linked to the caller's token, so either the host's token or Stop can
            // end both tasks. Passing the token to Task.Run as well keeps a task from running at
            // all if cancellation comes before it is scheduled.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _loopTask = Task.Run(() => RunLoop(_cts.Token), _cts.Token);
            _enrollmentListenerTask = Task.Run(() => RunEnrollmentListener(_cts.Token), _cts.Token);
            Logger.Log("[FleetRegistrationService] Client registration loop and enrollment listener started.");
        }

        public void StartAdminMonitor(CancellationToken cancellationToken)
        {
            // Runs only on the admin role. It reuses _cts when Start already created it, so one
            // Stop cancels the monitor along with the client loops.
            if (!AdminRoleDetector.IsAdminRole()) return;
            _cts = _cts ?? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _offlineMonitorTask = Task.Run(() => RunOfflineMonitorLoop(_cts.Token), _cts.Token);
            Logger.Log("[FleetRegistrationService] Offline monitor loop started.");
        }

        public void Stop()
        {
            try
            {
                // Cancelling comes first: it stops the listener through the callback registered in
                // RunEnrollmentListener and breaks each loop out of its delay.
                _cts?.Cancel();
                var tasks = new List<Task>();
                if (_loopTask != null) tasks.Add(_loopTask);
                if (_enrollmentListenerTask != null) tasks.Add(_enrollmentListenerTask);
                if (_offlineMonitorTask != null) tasks.Add(_offlineMonitorTask);
                // WaitAll with a timeout returns false instead of throwing after 5 seconds, so a
                // stuck task cannot hold up shutdown. Tasks that ended faulted or cancelled raise
                // an AggregateException, which the catch below only logs.
                Task.WaitAll(tasks.ToArray(), TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetRegistrationService] Error stopping: {ex.Message}");
            }
        }

        /// <summary>Called by the service before it reads the role: setup.ini may be what sets it.</summary>
        public static void ApplySetupIni()
        {
            try
            {
                // setup.ini is looked up in the folder of the running assembly, not in the working
                // directory.
                string iniPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "setup.ini");

                if (!System.IO.File.Exists(iniPath)) return;

                string[] lines = System.IO.File.ReadAllLines(iniPath);
                string role = null, adminMachine = null, groupName = null, enrollToken = null;
                foreach (var line in lines)
                {
                    // The line is split at the first '=' only. "Role = Client" gives key "role"
                    // and value "Client" after trimming, and "Key=a=b" keeps "a=b" as the value.
                    // Lines without '=' are skipped, and a repeated key keeps its last value.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    switch (kv[0].Trim().ToLower())
                    {
                        case "role": role = kv[1].Trim(); break;
                        case "adminmachine": adminMachine = kv[1].Trim(); break;
                        case "groupname": groupName = kv[1].Trim(); break;
                        case "enrolltoken": enrollToken = kv[1].Trim(); break;
                    }
                }

                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath))
                {
                    // An empty or absent setting leaves any existing registry value in place; it
                    // does not clear it.
                    if (!string.IsNullOrEmpty(role))
                        key?.SetValue("InstallRole", role, Microsoft.Win32.RegistryValueKind.String);
                    if (!string.IsNullOrEmpty(adminMachine))
                        key?.SetValue("AdminMachine", adminMachine, Microsoft.Win32.RegistryValueKind.String);
                    if (!string.IsNullOrEmpty(groupName))
                        key?.SetValue("GroupName", groupName, Microsoft.Win32.RegistryValueKind.String);
                    if (!string.IsNullOrEmpty(enrollToken))
                        key?.SetValue("EnrollToken", enrollToken, Microsoft.Win32.RegistryValueKind.String);
                }

                // The file is deleted only after the registry writes succeed. If one throws, the
                // catch skips the delete and the file is applied again on the next start.
                System.IO.File.Delete(iniPath);
                Logger.Log($"[FleetRegistrationService] Applied setup.ini: Role={role}, AdminMachine={adminMachine}, Group={groupName}.");
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetRegistrationService] setup.ini apply failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The semaphore's maximum count is 1, so Release is called only when the count is 0.
        /// Several wakes before the loop waits collapse into one pending wake, and the empty catch
        /// absorbs the SemaphoreFullException that a race between the check and Release can raise.
        /// </summary>
        public void Wake() { try { if (_wakeSignal.CurrentCount == 0) _wakeSignal.Release(); } catch { } }

        public void ClearFleetRegistry()
        {
            // Removes AdminMachine, GroupName and AdminMachineLocked, then drops the stored
            // policy. Reloading the reader afterwards keeps GetPolicy from returning the old
            // AdminMachine, which RunLoop would otherwise fall back to.
            ClearRegistryValues();
            try { _fleetDb?.ClearReceivedPolicy(); } catch { }
            // Also clear the in-memory policy cache so we don't return stale values.
            _policyReader?.LoadPolicy();
        }

        /// <summary>
        /// Only a DWORD of 1 counts as locked. A string "1", a missing key or value, or any
        /// registry error all read as unlocked.
        /// </summary>
        private static bool IsAdminMachineLocked()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath))
                {
                    var val = key?.GetValue("AdminMachineLocked");
                    return val is int i && i == 1;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Written as a DWORD so that the int check in IsAdminMachineLocked matches. It is set to
        /// true after the admin returns a policy and to false while registration is pending.
        /// </summary>
        private static void SetAdminMachineLocked(bool locked)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath))
                {
                    key?.SetValue("AdminMachineLocked", locked ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetRegistrationService] Failed to set AdminMachineLocked: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the key if it is missing. Failures are logged and swallowed, so callers carry on
        /// as if the write succeeded.
        /// </summary>
        private static void SetRegistryValue(string valueName, string value)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath))
                {
                    key?.SetValue(valueName, value, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetRegistrationService] Failed to set registry {valueName}: {ex.Message}");
            }
        }

        /// <summary>
        /// DeleteValue with false does not throw when a value is absent. EnrollToken, InstallRole
        /// and FleetEventsForwardedUntil are left in place, so a later registration still sends a
        /// stored token and forwards events only from the last accepted time.
        /// </summary>
        private static void ClearRegistryValues()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        try { key.DeleteValue("AdminMachine", false); } catch { }
                        try { key.DeleteValue("GroupName", false); } catch { }
                        try { key.DeleteValue("AdminMachineLocked", false); } catch { }
                    }
                }
                Logger.Log("[FleetRegistrationService] Cleared registry values for fleet connection.");
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetRegistrationService] Failed to clear registry values: {ex.Message}");
            }
        }

        private async Task RunEnrollmentListener(CancellationToken ct)
        {
            System.Net.Sockets.TcpListener listener = null;
            try
            {
                // Binds port 28029 on all interfaces. If Start throws, for example because the
                // port is taken, the outer catch logs it as fatal and the listener is not retried.
                listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 28029);
                listener.Start();
                // Stop ends the pending accept, so the listener task ends and the port is freed.
                ct.Register(() => { try { listener.Stop(); } catch { } });
                Logger.Log("[FleetRegistrationService] Enrollment listener started on port 28029.");

                // Each accepted connection is handled on its own task that is not awaited, so one
                // slow sender does not hold up the next accept.
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        _ = Task.Run(async () =>
                        {
                            using (client)
                            using (var stream = client.GetStream())
                            using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                            {
                                try
                                {
                                    // The protocol is one encrypted line per connection. A
                                    // connection that closes without a line, or sends an empty
                                    // one, is dropped without a reply.
                                    string encryptedPayload = await reader.ReadLineAsync();
                                    if (!string.IsNullOrEmpty(encryptedPayload))
                                    {
                                    var payload = JsonConvert.DeserializeObject<dynamic>(NetworkEncryption.Decrypt(encryptedPayload));
                                    string msgType = payload?.action?.ToString() ?? "";
                                    string adminMachine = payload?.adminMachine?.ToString() ?? "";
                                    // Missing fields become empty strings, except group, which
                                    // falls back to "Default".
                                    string group = payload?.group?.ToString() ?? "Default";

                                    // An enroll message with no adminMachine matches none of the
                                    // branches and does nothing.
                                    if (msgType == "enroll" && !string.IsNullOrEmpty(adminMachine))
                                    {
                                        // After a policy has been accepted, AdminMachineLocked is
                                        // 1, so enroll pings cannot point the machine at another
                                        // admin until a disconnect or a rejection clears the lock.
                                        if (!IsAdminMachineLocked())
                                        {
                                            SetRegistryValue("AdminMachine", adminMachine);
                                            SetRegistryValue("GroupName", group);
                                            Logger.Log($"[FleetRegistrationService] Enrollment ping: Admin={adminMachine}, Group={group}. Waking.");
                                            // Wake makes RunLoop register with the new admin at
                                            // once, without waiting out the rest of its delay.
                                            Wake();
                                        }
                                        else { Logger.Log("[FleetRegistrationService] Enrollment ping ignored — AdminMachine is locked."); }
                                    }
                                    else if (msgType == "policy_refresh")
                                    {
                                        Logger.Log("[FleetRegistrationService] Policy push received — waking immediately.");
                                        Wake();
                                    }
                                    else if (msgType == "disconnect")
                                    {
                                        Logger.Log("[FleetRegistrationService] Disconnect ping received. Clearing connection.");
                                        // These are the same three steps as ClearFleetRegistry,
                                        // but here the database call is not guarded. A failure
                                        // there skips the policy reload and is logged by the
                                        // handler's catch.
                                        ClearRegistryValues();
                                        _fleetDb.ClearReceivedPolicy();
                                        _policyReader?.LoadPolicy();
                                    }
                                    else if (msgType == "remote_cmd")
                                    {
                                        // Commands other than the three below are only logged and
                                        // get no reply.
                                        string cmd = payload?.cmd?.ToString();
                                        Logger.Log($"[FleetRegistrationService] Remote command received: {cmd}");
                                        if (cmd == "force_sync") 
                                        { 
                                            Wake(); 
                                            // Each reply is one encrypted JSON line on the same
                                            // connection. Disposing the writer also closes the
                                            // underlying network stream, which ends the exchange.
                                            using (var respWriter = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true }) 
                                                await respWriter.WriteLineAsync(NetworkEncryption.Encrypt("{\"status\":\"ok\"}")); 
                                        }
                                        else if (cmd == "restart_service") 
                                        { 
                                            using (var respWriter = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true }) 
                                                await respWriter.WriteLineAsync(NetworkEncryption.Encrypt("{\"status\":\"restarting\"}")); 
                                            // The reply is written and flushed first. The process
                                            // then exits with code 0 after one second on a
                                            // separate task, so this handler can finish.
                                            _ = Task.Run(() => { System.Threading.Thread.Sleep(1000); Environment.Exit(0); }); 
                                        }
                                        else if (cmd == "collect_logs")
                                        {
                                            // Passes 100 to Logger.GetRecentLogs and sends
                                            // whatever it returns as the logs field.
                                            var logs = Logger.GetRecentLogs(100);
                                            var respPayload = JsonConvert.SerializeObject(new { status = "ok", logs = logs });
                                            using (var respWriter = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                                                await respWriter.WriteLineAsync(NetworkEncryption.Encrypt(respPayload));
                                        }
                                    }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log($"[FleetRegistrationService] Enrollment handler error: {ex.Message}");
                                }
                            }
                        });
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other accept errors are logged and retried after 2 seconds. A
                        // cancellation during that wait throws out of the loop into the outer
                        // catch.
                        if (!ct.IsCancellationRequested)
                        {
                            Logger.Log($"[FleetRegistrationService] Enrollment listener error: {ex.Message}");
                            await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[FleetRegistrationService] RunEnrollmentListener fatal: {ex.Message}");
            }
            finally
            {
                // Stop is repeated here because the loop can also end through an error, without
                // the cancellation callback having run.
                try { listener?.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Starts at 0 with a maximum of 1. A Release from Wake is held as a single token until the
        /// next wait in DelayOrWakeAsync takes it.
        /// </summary>
        private readonly SemaphoreSlim _wakeSignal = new SemaphoreSlim(0, 1);

        // Smart delay: waits for the timeout duration OR until Wake() is called by a trigger.
        private async Task DelayOrWakeAsync(TimeSpan timeout, CancellationToken ct)
        {
            try 
            {
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    var delayTask = Task.Delay(timeout, linkedCts.Token);
                    var wakeTask = _wakeSignal.WaitAsync(linkedCts.Token);
                    // WhenAny does not throw when the task it returns was cancelled. So an outer
                    // cancellation makes this method return normally, and the callers' while
                    // conditions then end their loops.
                    var completed = await Task.WhenAny(delayTask, wakeTask);
                    // Cancelling the loser matters for the wake task: a WaitAsync left pending
                    // would later take the next Release and use up a wake that nobody is waiting
                    // for.
                    linkedCts.Cancel(); // Cancel the rest
                    if (completed == wakeTask)
                    {
                        Logger.Log("[FleetRegistrationService] Woken up by trigger.");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) 
            {
                throw; // Re-throw to let caller handle cancellation
            }
            catch { }
        }

        private async Task RunLoop(CancellationToken ct)
        {
            // The first attempt waits 15 seconds after start. A cancellation during that wait ends
            // the loop before any connection is made.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch (OperationCanceledException) { return; }

            while (!ct.IsCancellationRequested)
            {
                // The admin name comes from AdminRoleDetector first and otherwise from the cached
                // policy. A machine whose registry value was cleared still reports to the admin
                // named in its last policy until that policy is cleared too.
                string adminMachine = AdminRoleDetector.GetAdminMachine();
                if (string.IsNullOrEmpty(adminMachine))
                {
                    // Fallback: check policy database directly
                    var cachedPolicy = _policyReader.GetPolicy();
                    if (cachedPolicy != null && !string.IsNullOrEmpty(cachedPolicy.AdminMachine))
                    {
                        adminMachine = cachedPolicy.AdminMachine;
                    }
                }
                if (string.IsNullOrEmpty(adminMachine))
                {
                    Logger.Log("[FleetRegistrationService] No AdminMachine configured. Retrying in 5 minutes.");
                    // Wake cuts this 5-minute wait short, so after an enroll ping the next pass
                    // picks up the new AdminMachine at once.
                    try { await DelayOrWakeAsync(TimeSpan.FromMinutes(5), ct); } catch (OperationCanceledException) { break; }
                    continue;
                }

                // The name is compared with the local machine name, ignoring case, so a client
                // never connects to itself.
                if (string.Equals(adminMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("[FleetRegistrationService] AdminMachine is local machine but role is Client. Skipping.");
                    try { await DelayOrWakeAsync(TimeSpan.FromMinutes(5), ct); } catch (OperationCanceledException) { break; }
                    continue;
                }

                // RegisterWithAdminOnce catches its own errors, so a failed attempt still falls
                // through to the heartbeat delay, which then serves as the retry interval.
                await RegisterWithAdminOnce(adminMachine);

                // The interval is read after the attempt, so a policy received just now already
                // sets this delay. It falls back to 5 minutes when there is no reader or no
                // policy.
                var heartbeatMins = _policyReader?.GetPolicy()?.HeartbeatIntervalMinutes ?? 5;
                try { await DelayOrWakeAsync(TimeSpan.FromMinutes(heartbeatMins), ct); } catch (OperationCanceledException) { break; }
            }
        }

        private async Task RunOfflineMonitorLoop(CancellationToken ct)
        {
            // Starts 60 seconds after launch and then polls every 5 minutes, whatever the
            // heartbeat interval used for the offline test.
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); } catch (OperationCanceledException) { return; }
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The heartbeat interval is handed to GetOfflineMachines to decide which
                    // machines count as offline. It falls back to 5 when there is no database.
                    int heartbeatMins = _fleetDb?.GetHeartbeatInterval() ?? 5;
                    var offline = _fleetDb?.GetOfflineMachines(heartbeatMins) ?? new List<string>();
                    foreach (var machine in offline)
                    {
                        // A recent offline_alert audit entry (HasRecentAuditAction is given 60)
                        // suppresses repeats. A machine that stays offline is reported once per
                        // window, not on every 5-minute poll.
                        if (_fleetDb != null && !_fleetDb.HasRecentAuditAction(machine, "offline_alert", 60))
                        {
                            var adminMachine = _policyReader?.GetPolicy()?.AdminMachine;
                            if (!string.IsNullOrEmpty(adminMachine))
                            {
                                // The offline machine's name goes in Username, with an anomaly
                                // score of 0 and an ISO 8601 UTC timestamp.
                                var evt = new LoginEvent { EventType = "FleetMachineOffline", Username = machine, Timestamp = DateTime.UtcNow.ToString("o"), AnomalyScore = 0 };
                                _outbox?.TryWrite(evt, adminMachine, canRetry: false, isFleetSafeEvent: true);
                            }
                            // The audit entry is written even when no AdminMachine was known and
                            // nothing was queued, so the suppression window starts either way.
                            _fleetDb.AppendAuditLog("offline_alert", machine, Environment.UserName, null);
                            Logger.Log($"[FleetMonitor] Machine {machine} offline alert queued.");
                        }
                    }
                }
                catch (Exception ex) { Logger.Log($"[FleetMonitor] Error in offline monitor: {ex.Message}"); }
                try { await Task.Delay(TimeSpan.FromMinutes(5), ct); } catch (OperationCanceledException) { break; }
            }
        }

        private async Task RegisterWithAdminOnce(string adminMachine)
        {
            try
            {
                Logger.Log($"[FleetRegistrationService] Connecting to Admin TCP on {adminMachine}:{FleetAdminListener.Port}");

                // Gather active users
                var activeUsers = new List<string>();
                if (_sessionManager != null)
                {
                    // Enumerates under a lock on the dictionary itself. Only LoggedIn entries
                    // count, and their keys are sent as ActiveUsers.
                    lock (_sessionManager.UserSessionStates)
                    {
                        foreach (var kvp in _sessionManager.UserSessionStates)
                        {
                            if (kvp.Value == SessionState.LoggedIn)
                                activeUsers.Add(kvp.Key);
                        }
                    }
                }

                int pendingCount = 0;
                // A failure while reading the outbox leaves the count at 0; the registration still
                // goes ahead.
                if (_outbox != null) { try { pendingCount = _outbox.GetPendingRows().Count; } catch { } }

                string group = "Default";
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath)) group = k?.GetValue("GroupName") as string ?? "Default"; } catch { }

                // The events queued since the last registration the admin accepted go with this one.
                string forwardUntil = DateTime.UtcNow.ToString("o"), forwardedUntil = null;
                // FleetEventsForwardedUntil is stored only when the admin returns a policy. For
                // example, if the last accepted run stored time T0 and the next two runs fail, the
                // third run sends everything queued from T0 up to its own start time. With no
                // stored value, the lower bound is an empty string.
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath)) forwardedUntil = k?.GetValue("FleetEventsForwardedUntil") as string; } catch { }

                string ip = "";
                // Uses the first address DNS returns for the host name, which may be IPv4 or IPv6.
                // Any failure sends an empty string.
                try { ip = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString(); } catch { }

                var payload = new FleetRegistrationPayload
                {
                    MachineId = Environment.MachineName,
                    ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    Os = Environment.OSVersion.ToString(),
                    IpAddress = ip,
                    GroupName = group,
                    ActiveUsers = activeUsers,
                    PendingEvents = pendingCount,
                    ForwardedEvents = _outbox?.GetEventsQueuedBetween(forwardedUntil ?? "", forwardUntil).Cast<object>().ToList()
                };

                string enrollToken = null;
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath)) enrollToken = k?.GetValue("EnrollToken") as string; } catch { }

                // Wrap payload with enrollToken if present
                object sendPayload = payload;
                // With a stored EnrollToken, the same fields go out as an anonymous object with
                // camelCase names plus action "enroll_token", instead of as the
                // FleetRegistrationPayload itself.
                if (!string.IsNullOrEmpty(enrollToken))
                {
                    sendPayload = new { action = "enroll_token", enroll_token = enrollToken, machineId = payload.MachineId, serviceVersion = payload.ServiceVersion, os = payload.Os, ipAddress = payload.IpAddress, groupName = payload.GroupName, activeUsers = payload.ActiveUsers, pendingEvents = payload.PendingEvents, forwardedEvents = payload.ForwardedEvents };
                }

                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var connectTask = client.ConnectAsync(adminMachine, FleetAdminListener.Port);
                    // The connect is raced against 5 seconds. On timeout, the exception reaches
                    // the outer catch and is logged, and the using block disposes the client,
                    // abandoning the pending connect.
                    if (await Task.WhenAny(connectTask, Task.Delay(5000)) != connectTask)
                        throw new TimeoutException("Connection to Admin Node TCP port timed out.");

                    if (client.Connected)
                    {
                        System.IO.Stream stream;
                        System.Net.Security.SslStream sslStream = null;
                        try
                        {
                            // Try TLS first
                            string pinnedFp = _policyReader?.GetPolicy()?.AdminCertFingerprint;
                            sslStream = new System.Net.Security.SslStream(
                                client.GetStream(),
                                false,
                                (sender, cert, chain, errors) =>
                                {
                                    // Self-signed admin certificate: pin by fingerprint when configured, otherwise accept.
                                    if (!string.IsNullOrEmpty(pinnedFp))
                                        return TlsCertificateProvider.ValidateFingerprint(cert, pinnedFp);
                                    return true;
                                });
                            await sslStream.AuthenticateAsClientAsync(
                                adminMachine,
                                null,
                                System.Security.Authentication.SslProtocols.Tls12,
                                false);
                            stream = sslStream;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"[FleetRegistrationService] TLS failed: {ex.Message}. Using plaintext.");
                            sslStream?.Dispose();
                            stream = client.GetStream();
                        }

                        // One encrypted JSON line goes out and one encrypted line is read back.
                        // The payload is encrypted by NetworkEncryption whichever stream carries
                        // it.
                        using (var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                        {
                            string jsonPayload = JsonConvert.SerializeObject(sendPayload);
                            await writer.WriteLineAsync(NetworkEncryption.Encrypt(jsonPayload));

                            using (var reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                string encryptedResponse = await reader.ReadLineAsync();
                                if (!string.IsNullOrEmpty(encryptedResponse))
                                {
                                    string responseText = NetworkEncryption.Decrypt(encryptedResponse);
                                    // Matching is on exact text. Blocked and removed clear the
                                    // fleet settings and policy, and pending only unlocks. Any
                                    // other text not starting with {"error": is taken as a policy,
                                    // and all other error text is ignored.
                                    if (responseText == "{\"error\":\"blocked\"}" || responseText == "{\"error\":\"removed\"}")
                                    {
                                        Logger.Log($"[FleetRegistrationService] Admin rejected this machine ({responseText}). Clearing.");
                                        ClearRegistryValues();
                                        _fleetDb.ClearReceivedPolicy();
                                        _policyReader?.LoadPolicy();
                                    }
                                    else if (responseText == "{\"status\":\"pending\"}")
                                    {
                                        Logger.Log($"[FleetRegistrationService] Registration pending admin approval.");
                                        // Unlocking while pending lets a new enroll ping still
                                        // redirect the machine before any policy arrives.
                                        SetAdminMachineLocked(false);
                                    }
                                    else if (!string.IsNullOrEmpty(responseText) && !responseText.StartsWith("{\"error\":"))
                                    {
                                        // Saving the policy, locking, recording forwardUntil and
                                        // dropping the token happen only here. So forwarded events
                                        // count as delivered only once a policy has come back.
                                        _fleetDb.SaveReceivedPolicy(responseText);
                                        Logger.Log($"[FleetRegistrationService] Policy received and saved to fleet.db. Setting AdminMachineLocked = 1.");
                                        SetAdminMachineLocked(true);
                                        SetRegistryValue("FleetEventsForwardedUntil", forwardUntil);
                                        // Clear enrollToken from registry after successful enrollment
                                        if (!string.IsNullOrEmpty(enrollToken))
                                        {
                                            // The token is used for one successful enrollment
                                            // only; later registrations send the plain payload.
                                            try { using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath)) k?.DeleteValue("EnrollToken", false); } catch { }
                                        }
                                        // Reloading lets RunLoop's heartbeat read and its fallback
                                        // AdminMachine see the new policy.
                                        _policyReader?.LoadPolicy();
                                    }
                                }
                            }
                        }

                        // Disposed here because the SslStream is not in a using block. Dispose
                        // tolerates a second call, which happens when the handshake failed and the
                        // catch has already disposed it.
                        sslStream?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the connect timeout, is only logged; RunLoop's next
                // pass is the retry.
                Logger.Log($"[FleetRegistrationService] Registration failed for '{adminMachine}': {ex.Message}");
            }
        }

    }
}
