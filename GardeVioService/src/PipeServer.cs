using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GardeVioService
{
    /// <summary>
    /// The named pipes the app talks to: GardeVioLatestEventPipe (events and ACKs) and one
    /// GardeVioPipe_&lt;user&gt; per user with a settings file. One request line, one reply line.
    /// </summary>
    public class PipeServer
    {
        public const string LatestEventPipeName = "GardeVioLatestEventPipe";
        private const int RecentEventCount = 50;

        private readonly EventOutbox _outbox;
        private readonly HashSet<string> _userPipes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<NamedPipeServerStream> _waiting = new List<NamedPipeServerStream>();
        private CancellationToken _ct;

        public PipeServer(EventOutbox outbox)
        {
            _outbox = outbox;
        }

        /// <summary>The user part of a pipe name, made as the app makes it.</summary>
        public static string UserPipeName(string username) =>
            "GardeVioPipe_" + Regex.Replace(username, @"[^\w-]", "_");

        public void Start(CancellationToken ct)
        {
            _ct = ct;
            StartPipe(LatestEventPipeName, HandleLatestEventRequest);
            // Users set up later get their pipe on the next scan.
            Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    foreach (var user in SettingsReader.GetUsersWithSettings())
                    {
                        lock (_userPipes)
                            if (!_userPipes.Add(UserPipeName(user))) continue;
                        StartPipe(UserPipeName(user), line => HandleUserRequest(user, line));
                    }
                    try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { break; }
                }
            });
        }

        public void Stop()
        {
            lock (_waiting)
            {
                foreach (var server in _waiting) try { server.Dispose(); } catch { }
                _waiting.Clear();
            }
        }

        private void StartPipe(string pipeName, Func<string, string> handler)
        {
            Logger.Log($"[PipeServer] Serving pipe {pipeName}.");
            Task.Run(async () =>
            {
                while (!_ct.IsCancellationRequested)
                {
                    NamedPipeServerStream server = null;
                    try
                    {
                        // Byte mode and no PipeSecurity: both work on Mono as well as on Windows.
                        server = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        lock (_waiting) _waiting.Add(server);
                        await server.WaitForConnectionAsync(_ct);
                        lock (_waiting) _waiting.Remove(server);
                        var connected = server;
                        server = null;
                        _ = Task.Run(() => Serve(connected, pipeName, handler));
                    }
                    catch (Exception ex)
                    {
                        if (server != null) { lock (_waiting) _waiting.Remove(server); server.Dispose(); }
                        if (_ct.IsCancellationRequested) break;
                        Logger.Log($"[PipeServer] {pipeName}: {ex.Message}");
                        try { await Task.Delay(1000, _ct); } catch (OperationCanceledException) { break; }
                    }
                }
            });
        }

        private static void Serve(NamedPipeServerStream pipe, string pipeName, Func<string, string> handler)
        {
            using (pipe)
            {
                try
                {
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    string request = reader.ReadLine();
                    if (request == null) return;
                    string reply = handler(request.Trim());
                    if (reply != null) writer.WriteLine(reply);
                    try { pipe.WaitForPipeDrain(); } catch { }
                }
                catch (Exception ex)
                {
                    Logger.Log($"[PipeServer] {pipeName} request failed: {ex.Message}");
                }
            }
        }

        private static readonly Regex AckPattern = new Regex(
            @"^ACK:(?<ts>.*):(?<utc>\d{4}-\d{2}-\d{2}T[\d:.]+(Z|[+-]\d{2}:\d{2})?):channels=(?<ch>.*)$");

        /// <summary>REQUEST_LATEST_EVENTS, or ACK:&lt;event ts&gt;:&lt;utc now&gt;:channels=&lt;a,b&gt;.</summary>
        private string HandleLatestEventRequest(string request)
        {
            if (request == "REQUEST_LATEST_EVENTS")
                return JsonConvert.SerializeObject(_outbox.GetRecentEvents(RecentEventCount), Formatting.None);

            var ack = AckPattern.Match(request);
            if (ack.Success)
            {
                var channels = ack.Groups["ch"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int rows = _outbox.Acknowledge(ack.Groups["ts"].Value, channels);
                Logger.Log($"[PipeServer] ACK for {ack.Groups["ts"].Value} on [{string.Join(",", channels)}] matched {rows} row(s).");
                return rows > 0 ? "ACK_OK" : "ACK_UNKNOWN_EVENT";
            }
            Logger.Log($"[PipeServer] Unknown request on {LatestEventPipeName}: {request}");
            return "UNKNOWN_COMMAND";
        }

        private string HandleUserRequest(string user, string request)
        {
            int colon = request.IndexOf(':');
            string command = colon < 0 ? request : request.Substring(0, colon);
            string argument = colon < 0 ? null : request.Substring(colon + 1);
            switch (command)
            {
                case "GET_LAST_SHUTDOWN":
                    return ChannelUsage.GetUserValue(user, "LastShutdown") ?? "NONE";
                case "RECORD_SHUTDOWN":
                    ChannelUsage.SetUserValue(user, "LastShutdown", argument);
                    return null;
                case "SETTINGS_UPDATED":
                    SettingsReader.InvalidateCache(user);
                    return null;
                case "RESET_ALL":
                    try
                    {
                        int removed = _outbox.ResetUser(user);
                        ChannelUsage.SetUserValue(user, "LastShutdown", null);
                        SettingsReader.InvalidateCache(user);
                        Logger.Log($"[PipeServer] RESET_ALL for {user}: {removed} pending row(s) cleared.");
                        return "RESET_ALL_DONE";
                    }
                    catch (Exception ex)
                    {
                        return "RESET_ALL_FAILED:" + ex.Message;
                    }
                case "COMMIT_SYNCED_DELTAS":
                    foreach (var delta in JsonConvert.DeserializeObject<Dictionary<string, int>>(argument) ?? new Dictionary<string, int>())
                        ChannelUsage.AddUnsynced(user, delta.Key, -delta.Value);
                    return "COMMIT_OK";
                case "SET_CHANNEL_QUOTAS":
                    foreach (var quota in JsonConvert.DeserializeObject<Dictionary<string, int>>(argument) ?? new Dictionary<string, int>())
                        ChannelUsage.SetQuota(user, quota.Key, quota.Value);
                    return "QUOTAS_SET";
                default:
                    Logger.Log($"[PipeServer] Unknown request for {user}: {request}");
                    return "UNKNOWN_COMMAND";
            }
        }
    }
}
