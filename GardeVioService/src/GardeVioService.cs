using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace GardeVioService
{
    /// <summary>
    /// The Windows service "GardeVioService". Under the service host it runs through
    /// ServiceBase; started interactively (or under Mono) it runs in the console until Ctrl+C.
    /// </summary>
    public class GardeVioService : ServiceBase
    {
        private CancellationTokenSource _cts;
        private FleetDatabase _fleetDb;
        private AdminPolicyReader _policyReader;
        private SessionManager _sessionManager;
        private EventOutbox _outbox;
        private FleetRegistrationService _fleetService;
        private LoginMonitor _loginMonitor;
        private PipeServer _pipeServer;
        private OutboxEmailSender _emailSender;
        private FleetAdminListener _adminListener;

        public GardeVioService()
        {
            ServiceName = "GardeVioService";
        }

        public static string StateDir =>
            Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData", "GardeVio");

        public static void Main(string[] args)
        {
            var service = new GardeVioService();
            // Mono reports every process as non-interactive; it runs in the console there.
            if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null)
            {
                Run(service);
                return;
            }

            using (var stopped = new ManualResetEventSlim(false))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
                service.OnStart(args);
                Console.WriteLine($"GardeVioService running (log: {Logger.LogFilePath}). Press Ctrl+C to stop.");
                stopped.Wait();
                service.OnStop();
            }
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(StateDir);
            FleetRegistrationService.ApplySetupIni();
            bool isAdmin = AdminRoleDetector.IsAdminRole();
            string role = isAdmin ? "Admin" : AdminRoleDetector.IsClientRole() ? "Client" : "Standalone";
            Logger.Log($"[GardeVioService] Starting (role: {role}, state: {StateDir}).");

            _cts = new CancellationTokenSource();
            _fleetDb = new FleetDatabase(StateDir, isAdmin);
            _policyReader = new AdminPolicyReader(_fleetDb);
            _sessionManager = new SessionManager(StateDir);
            _outbox = new EventOutbox(StateDir, _policyReader);
            _fleetService = new FleetRegistrationService(_sessionManager, _outbox, _policyReader, _fleetDb);
            _pipeServer = new PipeServer(_outbox);
            _loginMonitor = new LoginMonitor(_sessionManager, _outbox);
            _emailSender = new OutboxEmailSender(_outbox, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15));

            _pipeServer.Start(_cts.Token);
            _loginMonitor.Start();
            _emailSender.Start(_cts.Token);

            _fleetService.Start(_cts.Token);
            _fleetService.StartAdminMonitor(_cts.Token);
            if (isAdmin)
            {
                _adminListener = new FleetAdminListener(_fleetDb);
                _adminListener.Start(_cts.Token);
            }

            Logger.Log($"[GardeVioService] Started in {role} role.");
        }

        protected override void OnStop()
        {
            Logger.Log("[GardeVioService] Stopping.");
            _cts?.Cancel();
            _loginMonitor?.Stop();
            _pipeServer?.Stop();
            _fleetService?.Stop();
            _adminListener?.Stop();
            Logger.Log("[GardeVioService] Stopped.");
        }
    }
}
