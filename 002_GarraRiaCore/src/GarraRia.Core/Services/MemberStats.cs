namespace GarraRia.Core.Services
{
    /// <summary>The figures at the top of the members page.</summary>
    public class MemberStats
    {
        /// <summary>Active members.</summary>
        public int Count { get; set; }
        /// <summary>Points held by active members.</summary>
        public long Points { get; set; }
        /// <summary>Members who visited in the last 30 days.</summary>
        public int ActiveLast30Days { get; set; }
        /// <summary>Members who joined in the last 30 days.</summary>
        public int NewLast30Days { get; set; }
    }
}
