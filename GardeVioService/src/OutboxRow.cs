using System.Data.SQLite;

namespace GardeVioService
{
    /// <summary>
    /// Mirrors the outbox SQLite table. Carries everything needed to dispatch — including
    /// the full serialized event JSON, so the rich email/whatsapp/push payload can be
    /// reconstructed from the row.
    /// </summary>
    public class OutboxRow
    {
        /// <summary>
        /// Each channel keeps its own enabled flag, status, attempt count and next-retry value, so
        /// one channel can fail and retry without affecting the others.
        /// </summary>
        public string Id { get; set; }
        public string Username { get; set; }
        public string EventJson { get; set; }
        /// <summary>
        /// Premium state is stored as a snapshot on the row, so a retry uses the value held when
        /// the row was written.
        /// </summary>
        public bool IsPremiumSnapshot { get; set; }
        public string CaptureStatus { get; set; }
        public string CapturePath { get; set; }
        public bool EmailEnabled { get; set; }
        public string EmailStatus { get; set; }
        public int EmailAttempts { get; set; }
        public string EmailNextRetry { get; set; }
        public bool PushEnabled { get; set; }
        public string PushStatus { get; set; }
        public int PushAttempts { get; set; }
        public string PushNextRetry { get; set; }
        public bool WhatsAppEnabled { get; set; }
        public string WhatsAppStatus { get; set; }
        public int WhatsAppAttempts { get; set; }
        public string WhatsAppNextRetry { get; set; }
        public string ToastStatus { get; set; }
        public bool PipeDelivered { get; set; }
        public string FollowupEmailStatus { get; set; }
        public string FollowupPushStatus { get; set; }
        public string FollowupWhatsAppStatus { get; set; }
        public string EmailBody { get; set; }
    }
}
