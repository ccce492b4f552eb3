/*
 * Describes one option inside a modifier group, linked by GroupId, with its price adjustment,
 * default flag and sort position.
 */
using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("modifier_options")]
    public class ModifierOption
    {
        public string Id { get; set; } = Ids.New();
        public string GroupId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A decimal with no sign check here, so negative adjustments are representable.
        /// </summary>
        public decimal PriceAdjustment { get; set; }
        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
    }
}
