/*
 * Holds one logged table operation: the operator, the status before and after, and the session
 * involved.
 */
using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    /// <summary>One floor operation on a table, logged for audit.</summary>
    [Table("table_operations_log")]
    public class TableOperation
    {
        public string Id { get; set; } = Ids.New();
        public string TableId { get; set; }
        public string MerchantId { get; set; }
        public string OperatorId { get; set; }
        public string OperationType { get; set; }
        /// <summary>
        /// PreviousStatus and NewStatus together record the transition; both are free text, not
        /// checked against any list.
        /// </summary>
        public string PreviousStatus { get; set; }
        public string NewStatus { get; set; }
        public string SessionId { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
    }
}
