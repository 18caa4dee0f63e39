namespace GardeVio.Contracts
{
    public class EnrollmentToken
    {
        /// <summary>
        /// GroupName is the group a machine joins when it enrolls with this token.
        /// </summary>
        public string Token { get; set; }
        public string GroupName { get; set; }
        public string CreatedAt { get; set; }
        public string ExpiresAt { get; set; }
        /// <summary>
        /// Used and UsedBy are set together when a machine spends the token.
        /// </summary>
        public bool Used { get; set; }
        public string UsedBy { get; set; }
    }
}
