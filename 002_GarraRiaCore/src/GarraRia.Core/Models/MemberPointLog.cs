/*
 * Records one change to a member's loyalty points: its type, the order involved, who made it and
 * the resulting balance.
 */
using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("member_point_log")]
    public class MemberPointLog
    {
        /// <summary>
        /// The three values meant for LogType; nothing in this class checks that LogType holds one
        /// of them.
        /// </summary>
        public const string Earn = "EARN", Redeem = "REDEEM", Adjust = "ADJUST";
        public string Id { get; set; } = Ids.New();
        public string MemberId { get; set; }
        public string OrderId { get; set; }
        public string LogType { get; set; }
        /// <summary>Signed balance change.</summary>
        public int Points { get; set; }
        public int Balance { get; set; }
        public string Note { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
    }
}
