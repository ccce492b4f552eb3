/*
 * Holds one category row for a merchant, which items point to through their CategoryId. Each new
 * instance gets a fresh Ids.New key, is active, and has CreatedAt set to Clock.Now.
 */
using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("categories")]
    public class Category
    {
        public string Id { get; set; } = Ids.New();
        public string MerchantId { get; set; }
        public string Code { get; set; }
        public string DefaultName { get; set; }
        public string DefaultDescription { get; set; }
        public string ImageUrl { get; set; }
        public string IconName { get; set; }
        public string IconBackgroundColor { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Not stored; nothing in this class fills it, so it stays 0 until a caller sets it.
        /// </summary>
        [NotMapped] public int ItemCount { get; set; }
        /// <summary>
        /// Read-only alias of DefaultName, so it is null whenever DefaultName is null.
        /// </summary>
        [NotMapped] public string Name { get { return DefaultName; } }
    }
}
