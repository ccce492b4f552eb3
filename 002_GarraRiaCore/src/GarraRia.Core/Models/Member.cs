using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    /// <summary>
    /// A row from the members table: a guest behind a membership card, with lifetime
    /// totals (spend, visits, points).
    /// </summary>
    [Table("members")]
    public class Member
    {
        /// <summary>Stable primary key (a generated id).</summary>
        public string Id { get; set; } = Ids.New();
        /// <summary>Owning merchant.</summary>
        public string MerchantId { get; set; }
        /// <summary>Human-readable card number; optional.</summary>
        public string MemberNo { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>Free-form birthday text.</summary>
        public string Birthday { get; set; }
        /// <summary>Loyalty tier number.</summary>
        public int Level { get; set; }
        /// <summary>Current spendable loyalty balance, in points.</summary>
        public int Points { get; set; }
        /// <summary>Lifetime amount spent across all their orders.</summary>
        public decimal TotalSpent { get; set; }
        /// <summary>Lifetime number of visits.</summary>
        public int VisitCount { get; set; }
        /// <summary>Timestamp of the most recent visit; null until the first one.</summary>
        public DateTime? LastVisitAt { get; set; }
        public string Notes { get; set; }
        /// <summary>Soft-delete flag.</summary>
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
    }
}
