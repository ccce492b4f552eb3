using System;

namespace GarraRia.Core.Services
{
    /// <summary>What <see cref="OrderService.Search"/> looks for.</summary>
    public class OrderFilter
    {
        /// <summary>ALL (also when null), LIVE (neither completed nor cancelled), or one status.</summary>
        public string Status { get; set; }
        /// <summary>created_at window, From inclusive, To exclusive.</summary>
        public DateTime? From { get; set; }
        /// <summary>
        /// To is exclusive: From Monday 00:00 and To Tuesday 00:00 cover exactly Monday.
        /// </summary>
        public DateTime? To { get; set; }
        /// <summary>With a window: also the live orders of any date.</summary>
        public bool IncludeOpen { get; set; }
        public string TableId { get; set; }
        /// <summary>Part of the order or table number, customer name or phone.</summary>
        public string Search { get; set; }
        /// <summary>
        /// Results stop at this many rows unless a caller sets another limit.
        /// </summary>
        public int Limit { get; set; } = 500;
    }
}
