namespace GardeVio.Contracts
{
    public class GroupPolicyRecord
    {
        public string GroupName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Overrides stored as serialized JSON text of a ChannelControls, not as a typed object.
        /// </summary>
        public string ChannelOverridesJson { get; set; }
    }
}
