/*
 * Holds one dining session at a table with its status, participants, PIN, leader and lifecycle
 * timestamps. Status starts as "ACTIVE" and ParticipantCount at 1.
 */
using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("table_sessions")]
    public class TableSession
    {
        public string Id { get; set; } = Ids.New();
        public string MerchantId { get; set; }
        public string TableId { get; set; }
        /// <summary>
        /// Stored alongside TableId, so the session keeps the number it was opened with.
        /// </summary>
        public string TableNumber { get; set; }
        /// <summary>ACTIVE by default.</summary>
        public string Status { get; set; } = "ACTIVE";
        public int ParticipantCount { get; set; } = 1;
        public string PinCode { get; set; }
        public string LeaderUserId { get; set; }
        /// <summary>
        /// Nullable, yet defaults to Clock.Now, so it is only null if a caller or loader clears it.
        /// </summary>
        public DateTime? StartedAt { get; set; } = Clock.Now;
        public DateTime? LockedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string KitchenNotes { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
    }
}
