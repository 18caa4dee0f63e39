/*
 * Plain property bag with no logic, holding one entry's plugin id, delivery status, attempt count,
 * retry time, event JSON and user fields.
 */
using System.Data.SQLite;

namespace GardeVioService
{
    /// <summary>One row of the plugin_outbox table.</summary>
    public class PluginOutboxRow
    {
        public string OutboxId { get; set; }
        public string PluginId { get; set; }
        public string Status { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// Kept as text; this class does no date parsing or checking.
        /// </summary>
        public string NextRetry { get; set; }
        public string EventJson { get; set; }
        public string Username { get; set; }
        public bool IsPremiumSnapshot { get; set; }
    }
}
