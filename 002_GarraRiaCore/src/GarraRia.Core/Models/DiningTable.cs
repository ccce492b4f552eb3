using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    /// <summary>
    /// A dining table on the floor plan. Named DiningTable (not Table) to avoid clashing with the
    /// [Table] mapping attribute.
    /// </summary>
    [Table("tables")]
    public class DiningTable
    {
        public string Id { get; set; } = Ids.New();
        public string MerchantId { get; set; }
        /// <summary>The table number shown to staff.</summary>
        public string TableNumber { get; set; }
        /// <summary>Optional friendly name shown instead of the number (e.g. "Window A").</summary>
        public string DisplayName { get; set; }
        public int Capacity { get; set; } = 4;
        /// <summary>A TableShape constant — how the plan draws this table.</summary>
        public string TableShape { get; set; } = GarraRia.Core.Models.TableShape.Square;
        /// <summary>Soft-delete flag.</summary>
        public bool IsActive { get; set; } = true;
        /// <summary>Floor status, AVAILABLE by default.</summary>
        public string Status { get; set; } = "AVAILABLE";
        public string QrCodeToken { get; set; }
        /// <summary>Area of the floor this table belongs to.</summary>
        public string Local { get; set; }
        /// <summary>Position on the floor plan; null until the table is placed.</summary>
        public int? PositionX { get; set; }
        /// <summary>Position on the floor plan; null until the table is placed.</summary>
        public int? PositionY { get; set; }
        /// <summary>Id of the TableSession currently holding this table, if any.</summary>
        public string CurrentSessionId { get; set; }
        public DateTime? LockedAt { get; set; }
        /// <summary>Who holds the table.</summary>
        public string LockedBy { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }

        // Session details shown on the floor-plan card.
        [NotMapped] public DateTime? SessionStartedAt { get; set; }   // when the current session started
        [NotMapped] public decimal OpenAmount { get; set; }           // running total of the open order
        [NotMapped] public string OpenOrderId { get; set; }           // the unpaid order on this table

        [NotMapped] public string Name { get { return string.IsNullOrWhiteSpace(DisplayName) ? TableNumber : DisplayName; } }
    }
}
