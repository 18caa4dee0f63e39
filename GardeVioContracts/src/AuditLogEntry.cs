namespace GardeVio.Contracts
{
    public class AuditLogEntry
    {
        /// <summary>
        /// Id identifies the entry; Details is free text.
        /// </summary>
        public int Id { get; set; }
        public string Action { get; set; }
        public string MachineId { get; set; }
        public string PerformedBy { get; set; }
        public string PerformedAt { get; set; }
        public string Details { get; set; }
    }
}
