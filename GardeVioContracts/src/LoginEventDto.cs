namespace GardeVio.Contracts
{
    public sealed class LoginEventDto
    {
        public string EventType { get; set; }
        public string Username { get; set; }
        public string MachineName { get; set; }
        public System.DateTime Timestamp { get; set; }
        public string LogonType { get; set; }
        public string IpAddress { get; set; }
        public string GeoCountry { get; set; }
        /// <summary>
        /// AnomalyScore, RiskLevel and Reasons carry the risk assessment for this event.
        /// </summary>
        public float AnomalyScore { get; set; }
        public string RiskLevel { get; set; }
        public string Reasons { get; set; }
        public string FailureReason { get; set; }
        public string AuthenticationPackage { get; set; }

        // ── Optional captured media (set by the host when the active plugin's
        //    WantsMedia flags request it). Null when not requested or capture failed.
        //    Plugins are responsible for encoding these to their preferred format. ──
        public byte[] WebcamPhoto { get; set; }
        /// <summary>
        /// Each array stays null unless the matching MediaRequirements flag was requested and
        /// capture succeeded.
        /// </summary>
        public byte[] Screenshot { get; set; }
        public byte[] AudioRecording { get; set; }
        /// <summary>
        /// Free text describing the capture.
        /// </summary>
        public string CaptureNote { get; set; }
    }
}
