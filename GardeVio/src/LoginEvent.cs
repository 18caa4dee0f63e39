using System;
using System.Globalization;
using Newtonsoft.Json;
using GardeVio.Contracts;

namespace GardeVio
{
    /// <summary>
    /// One sign-in event as serialized with Newtonsoft.Json. Timestamp fields are kept as strings,
    /// so parsing happens on read through TimestampDateTime.
    /// </summary>
    public class LoginEvent
    {
        public string EventType { get; set; }
        public string Username { get; set; }
        public string Timestamp { get; set; }
        public string SentTimestamp { get; set; }
        public string LogonType { get; set; }

        /// <summary>
        /// Human-readable explanation of why a logon attempt was rejected or failed.
        /// Examples: "Wrong password", "Account locked out", "Access denied".
        /// </summary>
        public string FailureReason { get; set; }

        /// <summary>The client IP address of the caller (for RDP, WinRM, or SSH events).</summary>
        public string IpAddress { get; set; }
        
        /// <summary>
        /// Raw anomaly score (0.0 to 1.0). Higher score means higher likelihood of a security threat.
        /// </summary>
        public float AnomalyScore { get; set; }
        
        /// <summary>
        /// Human-readable risk level evaluated by Local Threat Intelligence (Normal/Low/Medium/High).
        /// </summary>
        public string RiskLevel { get; set; }
        
        /// <summary>
        /// Detailed list of conditions and features that triggered the AnomalyScore.
        /// </summary>
        public string Reasons { get; set; }

        /// <summary>Returns the Timestamp parsed as a local DateTime, or null if unparseable.</summary>
        [JsonIgnore]
        public DateTime? TimestampDateTime
        {
            get
            {
                DateTime dt;
                // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts from the
                // stated zone. A null or malformed Timestamp makes TryParse fail and yields null
                // instead of throwing.
                if (DateTime.TryParse(Timestamp, null, DateTimeStyles.RoundtripKind, out dt))
                    return dt.ToLocalTime();
                return null;
            }
        }

        /// <summary>Country from IP geolocation captured by service plugins. Empty if unavailable.</summary>
        [JsonProperty("GeoCountry")]
        public string GeoCountry { get; set; } = string.Empty;

        /// <summary>City from IP geolocation captured by service plugins. Empty if unavailable.</summary>
        [JsonProperty("GeoCity")]
        public string GeoCity { get; set; } = string.Empty;
    }
}
