/*
 * Defines one group of modifier options for a merchant: whether one or several can be chosen,
 * whether a choice is required, and how many. Its Options list is not stored and must be loaded by
 * callers.
 */
using System;
using System.Collections.Generic;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("modifier_groups")]
    public class ModifierGroup
    {
        public string Id { get; set; } = Ids.New();
        public string MerchantId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SelectionType { get; set; } = "SINGLE"; // SINGLE | MULTIPLE
        public bool IsRequired { get; set; }
        public int MinSelections { get; set; }
        /// <summary>
        /// Null means no upper limit is recorded, as opposed to a number.
        /// </summary>
        public int? MaxSelections { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Case-sensitive exact match, so "multiple", null or any other text counts as not
        /// multiple.
        /// </summary>
        [NotMapped] public bool IsMultiple { get { return SelectionType == "MULTIPLE"; } }
        [NotMapped] public List<ModifierOption> Options { get; set; } = new List<ModifierOption>();
    }
}
